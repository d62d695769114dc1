using System;

namespace Evmevik.Application.UploadBadgeOffline.Extensions;

public static class DateTimeExtensions
{
    /// <summary>
    /// Unix seconds of the given time, read in its own kind (a local time is converted from the
    /// local offset).
    /// </summary>
    public static long GetUnixTimeSeconds(this DateTime dateTime)
    {
        return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
    }
}
