using System;
using System.IO.Ports;

namespace Evmevik.Application.UploadBadgeOffline.Extensions;

/// <summary>
/// Close and dispose for finally blocks: what they throw is swallowed.
/// </summary>
public static class DisposableExtensions
{
    public static void SafeClose(this SerialPort serialPort)
    {
        try
        {
            serialPort?.Close();
        }
        catch
        {
            // ignored
        }
    }

    public static void SafeDispose(this IDisposable disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch
        {
            // ignored
        }
    }
}
