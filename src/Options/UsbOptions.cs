namespace Evmevik.Application.UploadBadgeOffline.Options;

/// <summary>
/// Bound from the "Usb" section.
/// </summary>
public class UsbOptions
{
    /// <summary>
    /// The folder on a badge drive that holds the recordings; "" searches the whole drive.
    /// </summary>
    public string UsbBasePath { get; set; } = string.Empty;
}
