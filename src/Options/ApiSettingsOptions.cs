namespace Evmevik.Application.UploadBadgeOffline.Options;

/// <summary>
/// Bound from the "ApiSettings" section; no member of it is read yet.
/// </summary>
public class ApiSettingsOptions
{
}
