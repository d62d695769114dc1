/*
 * MD5 helpers that return hashes as 32 uppercase hex characters, for a string, a whole file, or
 * the first endIndex bytes of a file. The prefix variants read in 1 MiB chunks through
 * TransformBlock. The internal overload also feeds every chunk to a second MD5 that it hands back
 * without a final block. Every file variant catches all exceptions and returns a new GUID in "N"
 * form instead of a hash. That value is 32 lowercase hex characters, so only its case sets it
 * apart from a real hash.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Evmevik.Application.UploadBadgeOffline.Utils;

/// <summary>
/// MD5工具类
/// </summary>
public static class Md5Utils
{
    /// <summary>
    /// 创建MD5
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    public static string CreateMd5(string input)
    {
        using var md5 = MD5.Create();
        //将字符串转换成字节数组
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        //调用加密方法
        byte[] hashBytes = md5.ComputeHash(inputBytes);
        //将加密结果转换为字符串
        return hashBytes.ToHexString();
    }

    /// <summary>
    /// Each byte becomes two uppercase hex digits, e.g. {0x0A, 0xFF} gives "0AFF", so a 16-byte MD5
    /// gives 32 characters.
    /// </summary>
    public static string ToHexString(this byte[] bytes)
    {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (byte b in bytes)
        {
            //加密结果"x2"结果为32位,"x3"结果为48位,"x4"结果为64位
            stringBuilder.Append(b.ToString("X2"));
        }

        return stringBuilder.ToString();
    }
        
    /// <summary>
    /// The caller owns newMd5 and must dispose it; it is never null on return, even after a
    /// failure.
    /// </summary>
    internal static string GetMd5FromFile(string filePath, long? endIndex, out MD5 newMd5)
    {
        newMd5 = null;
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var oldMd5 = MD5.Create();
            newMd5 = MD5.Create();

            var buffer = new byte[1048576];
            var bufferNew = new byte[1048576];
            // When endIndex is null, the lifted comparison is false, so each read asks for a full
            // buffer until end of file. With endIndex = 1572864, the reads ask for 1048576, then
            // 524288, then 0, which ends the loop. With endIndex = 0, the loop never runs and the
            // empty-input hash is returned.
            var length = fs.Read(buffer, 0, (int)(endIndex <= buffer.Length ? endIndex : buffer.Length));
            long readSize = 0;
            while (length > 0)
            {
                // bufferNew only receives TransformBlock's copy of the input and is never read.
                oldMd5.TransformBlock(buffer, 0, length, bufferNew, 0);
                // newMd5 gets exactly the same bytes but is left unfinalized, so more data can
                // still be added to it.
                newMd5.TransformBlock(buffer, 0, length, bufferNew, 0);
                readSize += length;
                length = fs.Read(buffer, 0,
                    (int)(endIndex - readSize <= buffer.Length ? endIndex - readSize : buffer.Length));
            }

            //防止string.empty产生byte[0]的值导致得到错误的hash值
            oldMd5.TransformFinalBlock(buffer, 0, 0);

            // Hash is only readable after the TransformFinalBlock call above.
            return oldMd5.Hash.ToHexString();
        }
        catch (Exception)
        {
            // A partly fed hash is dropped and replaced by a fresh one, so the out value still
            // starts from empty input.
            newMd5?.Dispose();
            newMd5 = new MD5CryptoServiceProvider();
            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// 计算文件的MD5
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <param name="endIndex">读取长度，null读取全部</param>
    /// <returns></returns>
    public static string GetMd5FromFile(string filePath, long? endIndex)
    {
        // Same chunked read as the internal overload, with only one hash.
        try
        {
            //当文件小于endIndex 取文件大小
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var oldMd5 = MD5.Create();
            var buffer = new byte[1048576];
            var bufferNew = new byte[1048576];
            var length = fs.Read(buffer, 0, (int)(endIndex <= buffer.Length ? endIndex : buffer.Length));
            long readSize = 0;
            while (length > 0)
            {
                oldMd5.TransformBlock(buffer, 0, length, bufferNew, 0);
                readSize += length;
                length = fs.Read(buffer, 0,
                    (int)(endIndex - readSize <= buffer.Length ? endIndex - readSize : buffer.Length));
            }

            //防止string.empty产生byte[0]的值导致得到错误的hash值
            oldMd5.TransformFinalBlock(buffer, 0, 0);

            return oldMd5.Hash.ToHexString();
        }
        catch (Exception)
        {
            return Guid.NewGuid().ToString("N");
        }
    }


    /// <summary>
    /// Hashes the whole file in one ComputeHash call and has no length limit.
    /// </summary>
    public static string GetHashCodeFromFile(string filePath)
    {
        try
        {
            // Read access only, shared with other writers, so read-only and open files hash too.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var oldMd5 = MD5.Create();

            //计算指定Stream 对象的哈希值
            var buffer = oldMd5.ComputeHash(fs);

            return buffer.ToHexString();
        }
        catch (Exception)
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
