/*
 * Holds the single HTTP endpoint setting used for uploads.
 */
namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class HttpConfigDto
{
    public string UploadEndpoint { get; set; }
}
