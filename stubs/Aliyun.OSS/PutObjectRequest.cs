// Stand-in for the Aliyun OSS SDK: the upload request, its progress event and the upload result.
using System.Net;

namespace Aliyun.OSS;

public class StreamTransferProgressArgs : EventArgs
{
    public StreamTransferProgressArgs(long transferredBytes, long totalBytes)
    {
        TransferredBytes = transferredBytes;
        TotalBytes = totalBytes;
    }

    public long TransferredBytes { get; }

    public long TotalBytes { get; }
}

public class PutObjectRequest
{
    public PutObjectRequest(string bucketName, string key, Stream content)
    {
        BucketName = bucketName;
        Key = key;
        Content = content;
    }

    public string BucketName { get; }

    public string Key { get; }

    public Stream Content { get; }

    /// <summary>Raised after each chunk of the body is sent.</summary>
    public event EventHandler<StreamTransferProgressArgs>? StreamTransferProgress;

    internal void OnProgress(long transferred, long total) =>
        StreamTransferProgress?.Invoke(this, new StreamTransferProgressArgs(transferred, total));
}

public class PutObjectResult
{
    public PutObjectResult(string eTag, HttpStatusCode httpStatusCode)
    {
        ETag = eTag;
        HttpStatusCode = httpStatusCode;
    }

    public string ETag { get; }

    public HttpStatusCode HttpStatusCode { get; }
}
