// Stand-in for the BirdMessenger tus client library: request options and the creation response.
using BirdMessenger.Collections;
using BirdMessenger.Delegates;

namespace BirdMessenger;

/// <summary>What TusCreateAsync sends: POST Endpoint with Upload-Length and Upload-Metadata.</summary>
public class TusCreateRequestOption
{
    public Uri Endpoint { get; set; }
    public MetadataCollection Metadata { get; set; }
    public long UploadLength { get; set; }
}

/// <summary>The created upload: FileLocation is the absolute Location.</summary>
public class TusCreateResponse
{
    public Uri FileLocation { get; init; }
}

/// <summary>What TusPatchAsync sends: Stream (position 0 = first byte of the upload) to FileLocation.</summary>
public class TusPatchRequestOption
{
    public Uri FileLocation { get; set; }
    public Stream Stream { get; set; }
    public Func<UploadProgressEvent, Task>? OnProgressAsync { get; set; }
    public Func<UploadCompletedEvent, Task>? OnCompletedAsync { get; set; }
    public Func<UploadExceptionEvent, Task>? OnFailedAsync { get; set; }
}
