/*
 * Checks the MD5 helpers against the platform's MD5. The cases are a whole-file hash and a prefix
 * hash whose hasher resumes to the whole-file hash. It also checks text hashed as UTF-8, and that
 * a missing file gives hashes which match nothing, not even each other.
 */
using System.Security.Cryptography;
using System.Text;
using Evmevik.Application.UploadBadgeOffline.Utils;
using Xunit;

namespace BadgeOfflineTools.Tests;

public class Md5UtilsTests
{
    [Fact]
    public void GetMd5FromFile_HandsBackAPrefixHashThatResumesToTheWholeFile()
    {
        // The data is 3 MB plus 17 bytes from a fixed seed, and the 1 MB + 5 prefix is not a
        // multiple of MD5's 64-byte block.
        var bytes = new byte[3 * 1024 * 1024 + 17];
        new Random(7).NextBytes(bytes);
        var path = TestEnvironment.CreateFile("md5-source.bin");
        File.WriteAllBytes(path, bytes);
        const int prefix = 1024 * 1024 + 5;

        var prefixHash = Md5Utils.GetMd5FromFile(path, prefix, out var md5);
        Assert.Equal(Convert.ToHexString(MD5.HashData(bytes.AsSpan(0, prefix))), prefixHash);

        // The md5 out value has absorbed the prefix but is not finalized, so feeding it the rest
        // of the bytes yields the whole-file hash.
        md5.TransformFinalBlock(bytes, prefix, bytes.Length - prefix);
        Assert.Equal(Md5Utils.GetHashCodeFromFile(path), Md5Utils.ToHexString(md5.Hash));
        Assert.Equal(Convert.ToHexString(MD5.HashData(bytes)), Md5Utils.GetHashCodeFromFile(path));
    }

    [Fact]
    public void CreateMd5_HashesTheUtf8TextSoPathsDifferingInChineseDiffer()
    {
        const string path = @"C:\工牌工具\BadgeOfflineTools.exe";
        Assert.Equal(Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(path))), Md5Utils.CreateMd5(path));
        Assert.NotEqual(Md5Utils.CreateMd5(path), Md5Utils.CreateMd5(@"C:\录音工具\BadgeOfflineTools.exe"));
    }

    [Fact]
    public void MissingFile_GivesAHashThatMatchesNothing()
    {
        var missing = Path.Combine(Environment.CurrentDirectory, "no-such-file.bin");
        Assert.NotEqual(Md5Utils.GetHashCodeFromFile(missing), Md5Utils.GetHashCodeFromFile(missing));
        Assert.NotEqual(Md5Utils.GetMd5FromFile(missing, 10, out _), Md5Utils.GetHashCodeFromFile(missing));
    }
}
