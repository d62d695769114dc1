// Stand-in for the BirdMessenger tus client library: the error it throws or reports.
namespace BirdMessenger.Infrastructure;

/// <summary>A failed tus request; keeps the request and response when there were any.</summary>
public class TusException : Exception
{
    public TusException(string message, HttpRequestMessage? originRequest, HttpResponseMessage? originResponse)
        : base(message)
    {
        OriginRequestMessage = originRequest;
        OriginResponseMessage = originResponse;
    }

    public HttpRequestMessage? OriginRequestMessage { get; }
    public HttpResponseMessage? OriginResponseMessage { get; }
}
