// Stand-in for the Aliyun OSS SDK: the exception thrown when the OSS service answers with an error.
namespace Aliyun.OSS.Common;

public class OssException : Exception
{
    public OssException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    /// <summary>The service's error code (the &lt;Code&gt; of its XML answer) or the HTTP status name.</summary>
    public string ErrorCode { get; }
}
