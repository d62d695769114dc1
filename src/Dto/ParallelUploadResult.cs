/*
 * Carries the resulting file URL and the renewal URL of an upload.
 */
namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class ParallelUploadResult
{
    public string FileUrl { get; set; }
    public string RenewalUrl { get; set; }
}
