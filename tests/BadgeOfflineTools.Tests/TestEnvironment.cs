using System.Runtime.CompilerServices;
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BadgeOfflineTools.Tests;

/// <summary>
/// LiteDbUtils fixes its database under the current directory at first use and UpgradeViewModel
/// works in "next" below it, so one temporary current directory is set before any test runs.
/// </summary>
internal static class TestEnvironment
{
    public const string DeviceNo = "BADGE0000000000001";
    public const long TenantId = 42;
    public static string DataDir => Path.Combine(Environment.CurrentDirectory, "server-data");
    public static string UpdatePackage => Path.Combine(Environment.CurrentDirectory, "package.zip");

    private static WebApplication _server;

    [ModuleInitializer]
    internal static void SetCurrentDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), "badge-offline-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.CurrentDirectory = dir;
    }

    /// <summary>
    /// The options the "Default" settings row is seeded from, by whichever test reads it first.
    /// </summary>
    public static CommonSettingsOptions SeedSettings()
    {
        var options = new CommonSettingsOptions { UploadType = "http", AutoUpload = true };
        options.HttpConfig.UploadEndpoint = "http://seed.example/files/";
        LiteDbUtils.GetDefaultServerConfig(options);
        return options;
    }

    /// <summary>
    /// The badge-offline server stand-in, started once in this process on a free port.
    /// </summary>
    public static string ServerUrl()
    {
        if (_server == null)
        {
            _server = BadgeOfflineServer.Build([
                "--urls", "http://127.0.0.1:0", $"--DataDir={DataDir}", $"--UpdatePackage={UpdatePackage}",
                $"--Devices:{DeviceNo}={TenantId}", "--CommonInfo:Version=9.9.9.9", "--Logging:LogLevel:Default=Warning"
            ]);
            _server.StartAsync().GetAwaiter().GetResult();
        }

        return _server.Urls.First();
    }

    public static IHttpClientFactory HttpClientFactory { get; } =
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    /// <summary>
    /// A file in the current directory; names hold the device number or the file is empty, so no
    /// audio length is read.
    /// </summary>
    public static string CreateFile(string name, int length = 0)
    {
        var path = Path.Combine(Environment.CurrentDirectory, name);
        File.WriteAllBytes(path, new byte[length]);
        return path;
    }
}
