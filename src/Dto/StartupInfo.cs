/*
 * Holds startup argument strings as an array.
 */
namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class StartupInfo
{
    public string[] Args { get; set; }
}
