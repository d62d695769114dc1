/*
 * Holds FTP upload settings: host, port defaulting to 21, credentials, target directory, an
 * encryption switch and an upload rate limit.
 */
namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class FtpConfigDto
{
    public int FtpPort { get; set; } = 21;
    public string FtpHost { get; set; }
    public string FtpUser { get; set; }
    public uint UploadRateLinmt { get; set; }
    public string FtpPass { get; set; }
    public string FtpDir { get; set; }
    public bool FtpEncryption { get; set; }
}
