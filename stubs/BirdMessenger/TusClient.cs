// Stand-in for the BirdMessenger tus client library: the tus 1.0.0 client (creation, HEAD, PATCH).
using System.Net.Http.Headers;
using BirdMessenger.Delegates;
using BirdMessenger.Infrastructure;

namespace BirdMessenger;

public interface ITusClient
{
    Task<TusCreateResponse> TusCreateAsync(TusCreateRequestOption option, CancellationToken cancellationToken = default);

    Task TusPatchAsync(TusPatchRequestOption option, CancellationToken cancellationToken = default);
}

public class TusClient : ITusClient
{
    private const int ChunkSize = 1024 * 1024;
    private readonly HttpClient _httpClient;

    public TusClient(HttpClient httpClient) => _httpClient = httpClient;

    public async Task<TusCreateResponse> TusCreateAsync(TusCreateRequestOption option, CancellationToken cancellationToken = default)
    {
        var request = NewRequest(HttpMethod.Post, option.Endpoint);
        request.Headers.TryAddWithoutValidation("Upload-Length", option.UploadLength.ToString());
        if (option.Metadata is { Count: > 0 })
            request.Headers.TryAddWithoutValidation("Upload-Metadata", option.Metadata.Serialize());
        using var response = await _httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new TusException($"tus creation failed: {(int)response.StatusCode} {response.StatusCode}", request, response);
        if (response.Headers.Location is not { } location)
            throw new TusException("tus creation answered without a Location header", request, response);
        var fileLocation = location.IsAbsoluteUri ? location : new Uri(option.Endpoint, location);
        return new TusCreateResponse { FileLocation = fileLocation };
    }

    public async Task TusPatchAsync(TusPatchRequestOption option, CancellationToken cancellationToken = default)
    {
        var head = await SendAsync(NewRequest(HttpMethod.Head, option.FileLocation), option, cancellationToken);
        if (head == null)
            return;
        long offset, length;
        using (head)
        {
            offset = ReadLong(head, "Upload-Offset") ?? 0;
            length = ReadLong(head, "Upload-Length") ?? option.Stream.Length;
        }

        var buffer = new byte[ChunkSize];
        while (offset < length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            option.Stream.Position = offset;
            var count = await ReadChunkAsync(option.Stream, buffer, (int)Math.Min(ChunkSize, length - offset), cancellationToken);
            if (count == 0)
            {
                await FailAsync(option, null, new TusException($"the stream ended at {offset} of {length} bytes", null, null));
                return;
            }

            var request = NewRequest(HttpMethod.Patch, option.FileLocation);
            request.Headers.TryAddWithoutValidation("Upload-Offset", offset.ToString());
            request.Content = new ByteArrayContent(buffer, 0, count);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/offset+octet-stream");
            var response = await SendAsync(request, option, cancellationToken);
            if (response == null)
                return;
            using (response)
                offset = ReadLong(response, "Upload-Offset") ?? offset + count;
            if (option.OnProgressAsync != null)
                await option.OnProgressAsync(new UploadProgressEvent { UploadedSize = offset });
        }

        if (option.OnCompletedAsync != null)
            await option.OnCompletedAsync(new UploadCompletedEvent { FileLocation = option.FileLocation });
    }

    private static HttpRequestMessage NewRequest(HttpMethod method, Uri uri)
    {
        var request = new HttpRequestMessage(method, uri);
        request.Headers.TryAddWithoutValidation("Tus-Resumable", "1.0.0");
        return request;
    }

    /// <summary>Sends the request; on an error status or transport failure reports it and gives null.</summary>
    private async Task<HttpResponseMessage?> SendAsync(HttpRequestMessage request, TusPatchRequestOption option, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        catch (Exception e) when (e is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            await FailAsync(option, null, e);
            return null;
        }

        if (response.IsSuccessStatusCode)
            return response;
        using (response)
        {
            var message = $"tus {request.Method} {request.RequestUri} failed: {(int)response.StatusCode} {response.StatusCode}";
            await FailAsync(option, response, new TusException(message, request, response));
        }
        return null;
    }

    private static Task FailAsync(TusPatchRequestOption option, HttpResponseMessage? response, Exception exception) =>
        option.OnFailedAsync?.Invoke(new UploadExceptionEvent { OriginResponseMessage = response, Exception = exception })
        ?? Task.CompletedTask;

    private static long? ReadLong(HttpResponseMessage response, string header) =>
        response.Headers.TryGetValues(header, out var values) && long.TryParse(values.FirstOrDefault(), out var value)
            ? value
            : null;

    private static async Task<int> ReadChunkAsync(Stream stream, byte[] buffer, int wanted, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < wanted)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total, wanted - total), cancellationToken);
            if (read == 0)
                break;
            total += read;
        }
        return total;
    }
}
