// Stand-in for the BirdMessenger tus client library: arguments of the upload callbacks.
namespace BirdMessenger.Delegates;

/// <summary>Given after each PATCH; UploadedSize is the upload's new absolute offset.</summary>
public class UploadProgressEvent
{
    public long UploadedSize { get; init; }
}

/// <summary>Given when the upload has all its bytes.</summary>
public class UploadCompletedEvent
{
    public Uri FileLocation { get; init; }
}

/// <summary>Given when the server answers an error status or the transport fails.</summary>
public class UploadExceptionEvent
{
    public HttpResponseMessage? OriginResponseMessage { get; init; }
    public Exception Exception { get; init; }
}
