/*
 * Wraps a serial port with its name, a retry counter and a wait time in seconds. Increments go
 * through Interlocked so concurrent callers do not lose counts, while a reset is a plain write of
 * zero.
 */
using System.IO.Ports;
using System.Threading;

namespace Evmevik.Application.UploadBadgeOffline.Dto;

public class SerialPortInfo(int retryCount, SerialPort serialPort)
{
    private int _retryCount = retryCount;

    public int RetryCount => _retryCount;

    public string PortName { get; } = serialPort.PortName;

    public SerialPort SerialPort { get; } = serialPort;

    internal long WaitTimeSeconds;

    internal void IncrementRetryCount()
    {
        Interlocked.Increment(ref _retryCount);
    }

    internal void ResetRetryCount()
    {
        _retryCount = 0;
    }
}
