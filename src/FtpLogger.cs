/*
 * Routes FluentFTP log entries into the Microsoft logging pipeline, mapping FTP trace levels to
 * log levels; AppStartup registers it as the transient IFtpLogger.
 */
using FluentFTP;
using Microsoft.Extensions.Logging;

namespace Evmevik.Application.UploadBadgeOffline;

public class FtpLogger : IFtpLogger
{
    private readonly ILogger<FtpLogger> _logger;

    public FtpLogger(ILogger<FtpLogger> logger)
    {
        _logger = logger;
    }

    public void Log(FtpLogEntry entry)
    {
        switch (entry.Severity)
        {
            // Verbose FTP traces are lowered to Debug.
            case FtpTraceLevel.Verbose:
                _logger.LogDebug(entry.Message);
                break;
            case FtpTraceLevel.Info:
                _logger.LogInformation(entry.Message);
                break;
            case FtpTraceLevel.Warn:
                _logger.LogWarning(entry.Message);
                break;
            case FtpTraceLevel.Error:
                // Only errors carry the exception; a severity outside these four cases writes
                // nothing.
                _logger.LogError(entry.Exception, entry.Message);
                break;
        }
        
    }
}
