/*
 * Reads the playing length of an audio file with NAudio. Files with the extension .mp3 (compared
 * case-insensitively) use Mp3FileReader, and all other files use AudioFileReader. The logger is
 * resolved once, in the static constructor, from the application's service provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NAudio.Wave;
using System;
using System.IO;

namespace Evmevik.Application.UploadBadgeOffline.Utils
{
    public class AudioUtils
    {
        static ILogger<AudioUtils> _logger;
        static AudioUtils()
        {
            _logger = AppStartup.App.GetRequiredService<ILogger<AudioUtils>>();
        }


        /// <summary>
        /// 读取音频文件时长
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static TimeSpan GetAudioLength(string filePath)
        {
            try
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".mp3")
                {
                    using var reader = new Mp3FileReader(filePath);
                    return reader.TotalTime;
                }
                else
                {
                    using var reader = new AudioFileReader(filePath);
                    return reader.TotalTime;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("获取音频时长失败：{msg},file:{filePath}", ex.Message, filePath);
                // Zero is also the failure value, so an unreadable file looks the same to callers
                // as one with no length.
                return TimeSpan.Zero;
            }
        }
    }
}
