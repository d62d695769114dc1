/*
 * Checks how UpgradeViewModel handles updates in the "next" folder under the current directory. It
 * downloads the package from the ServerUrl server and unpacks it there, and finds the running
 * program's file in that folder. It also unpacks a staged update.zip. Each case builds its own
 * one-entry text zip with CreateZip.
 */
using System.IO.Compression;
using Evmevik.Application.UploadBadgeOffline;
using Evmevik.Application.UploadBadgeOffline.Service;
using Evmevik.Application.UploadBadgeOffline.ViewModel;
using Microsoft.Extensions.Logging.Abstractions;
using Refit;
using Xunit;
using static BadgeOfflineTools.Tests.TestEnvironment;

namespace BadgeOfflineTools.Tests;

public class UpgradeViewModelTests
{
    /// <summary>
    /// This is read once when the class loads, after the module initializer has already moved the
    /// current directory.
    /// </summary>
    private static readonly string NextDir = Path.Combine(Environment.CurrentDirectory, "next");

    private static void CreateZip(string path, string entryName)
    {
        // Create mode needs a file that does not exist yet, so deleting first lets a path be
        // reused.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
        writer.Write("content of " + entryName);
    }

    [Fact]
    public async Task DownloadUpdate_LeavesThePackageFilesInNext()
    {
        // With no package on disk, the first download fails whatever an earlier run left behind.
        File.Delete(UpdatePackage);
        var api = RestService.For<IToolHttpApi>(new HttpClient { BaseAddress = new Uri(ServerUrl()) });
        var model = new UpgradeViewModel(NullLogger<UpgradeViewModel>.Instance, api, new CommonSettingsOptions());
        // The server has no package: the failed download says so, and nothing waits to restart.
        Assert.False(await model.DownloadUpdateAsync());

        CreateZip(UpdatePackage, "BadgeOfflineTools.txt");
        // The version reported here comes from the server's CommonInfo command-line setting.
        Assert.Equal("9.9.9.9", (await api.GetCommonInfo()).Data.Version);
        Assert.True(await model.DownloadUpdateAsync());

        Assert.Equal("content of BadgeOfflineTools.txt", File.ReadAllText(Path.Combine(NextDir, "BadgeOfflineTools.txt")));
        Assert.False(File.Exists(Path.Combine(Environment.CurrentDirectory, "update.zip")));
    }

    [Fact]
    public void GetNextProgram_NamesTheRunningProgramFileInNext()
    {
        Directory.CreateDirectory(NextDir);
        // GetNextProgram should give the next folder joined with the running executable's file
        // name, so a file by that name is created first.
        var program = Path.Combine(NextDir, Path.GetFileName(Environment.ProcessPath));
        File.WriteAllText(program, "");
        var model = new UpgradeViewModel(NullLogger<UpgradeViewModel>.Instance, null, new CommonSettingsOptions());

        Assert.Equal(program, model.GetNextProgram());
    }

    [Fact]
    public void UnZipUpdate_ExtractsAnUpdateZipIntoNextAndDeletesIt()
    {
        var updateZip = Path.Combine(Environment.CurrentDirectory, "update.zip");
        CreateZip(updateZip, "staged.txt");
        // A backup folder left over from an earlier failed run does not stop the unpacking.
        Directory.CreateDirectory(NextDir);
        Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "next_bak"));
        var model = new UpgradeViewModel(NullLogger<UpgradeViewModel>.Instance, null, new CommonSettingsOptions());

        model.UnZipUpdate();

        Assert.True(File.Exists(Path.Combine(NextDir, "staged.txt")));
        Assert.False(File.Exists(updateZip));
    }
}
