/*
 * Checks LiteDbUtils' per-file upload record. Add keys a record by file name and can be repeated,
 * and IsUpload reads back the upload-state setters with or without a device number. A record stays
 * in the unreported list until SetUploadLog is called. ParseStartTime takes the start time from
 * the name, or else from the creation time.
 */
using Evmevik.Application.UploadBadgeOffline.Utils;
using Xunit;
using static BadgeOfflineTools.Tests.TestEnvironment;

namespace BadgeOfflineTools.Tests;

public class UploadRecordTests
{
    [Fact]
    public void Add_RecordsOnceAndTracksTheUploadUntilItsReport()
    {
        var path = CreateFile($"{DeviceNo}_20240315093000.wav", 16);

        var identity = LiteDbUtils.Add(path, DeviceNo);
        Assert.Equal(Path.GetFileName(path), identity);
        // A second Add of the same file returns the same identity rather than creating a new
        // record.
        Assert.Equal(identity, LiteDbUtils.Add(path, DeviceNo));
        Assert.False(LiteDbUtils.IsUpload(path, DeviceNo).UploadFile);

        LiteDbUtils.SetRenewalUrl(identity, "http://host/files/a");
        LiteDbUtils.SetPartialJson(identity, "[]");
        var status = LiteDbUtils.IsUpload(path);
        Assert.Equal(identity, status.FileName);
        Assert.Equal("http://host/files/a", status.RenewalUrl);
        Assert.Equal("[]", status.PartialJson);

        LiteDbUtils.SetUploadCompleted(identity, "http://host/files/b");
        status = LiteDbUtils.IsUpload(path, DeviceNo);
        Assert.True(status.UploadFile);
        Assert.False(status.UploadLog);
        Assert.Equal("http://host/files/b", status.FileUrl);
        Assert.Contains(LiteDbUtils.GetNoUploadLogFileInfos(), t => t.Filename == identity);

        LiteDbUtils.SetUploadLog(identity);
        Assert.True(LiteDbUtils.IsUpload(path).UploadLog);
        Assert.DoesNotContain(LiteDbUtils.GetNoUploadLogFileInfos(), t => t.Filename == identity);
    }

    [Fact]
    public void Add_OfAMissingUnrecordedFile_Throws()
    {
        var path = Path.Combine(Environment.CurrentDirectory, $"{DeviceNo}_missing.wav");
        Assert.Throws<FileNotFoundException>(() => LiteDbUtils.Add(path, DeviceNo));
        Assert.False(LiteDbUtils.IsUpload(path).UploadFile);
    }

    [Fact]
    public void ParseStartTime_ReadsTheNameElseTheCreationTime()
    {
        // The digits are read as yyyyMMddHHmmss, either alone or directly after the device number.
        // These files need not exist. A name without such digits falls back to the file's creation
        // time, which needs a real file.
        Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 0),
            LiteDbUtils.ParseStartTime(new FileInfo("20240315093000.wav"), DeviceNo));
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5),
            LiteDbUtils.ParseStartTime(new FileInfo($"{DeviceNo}20240102030405.mp3"), DeviceNo));

        var file = new FileInfo(CreateFile($"{DeviceNo}_rec.wav"));
        Assert.Equal(file.CreationTime, LiteDbUtils.ParseStartTime(file, DeviceNo));
    }
}
