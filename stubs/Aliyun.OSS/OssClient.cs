// Stand-in for the Aliyun OSS SDK: a synchronous client that PUTs and HEADs objects over HTTP,
// signed with "Authorization: OSS {accessKeyId}:{base64 HMAC-SHA1}".
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Aliyun.OSS.Common;

namespace Aliyun.OSS;

public class OssClient
{
    private const string OctetStream = "application/octet-stream";
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan HeadTimeout = TimeSpan.FromSeconds(100);

    private readonly Uri _endpoint;
    private readonly string _accessKeyId;
    private readonly string _accessKeySecret;

    public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpoint);
        var text = endpoint.Trim();
        if (!text.Contains("://", StringComparison.Ordinal))
        {
            text = "http://" + text;
        }
        _endpoint = new Uri(text.TrimEnd('/') + "/");
        _accessKeyId = accessKeyId ?? string.Empty;
        _accessKeySecret = accessKeySecret ?? string.Empty;
    }

    public PutObjectResult PutObject(PutObjectRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var source = request.Content;
        var total = source.CanSeek ? source.Length - source.Position : -1;
        using var message = CreateRequest(HttpMethod.Put, request.BucketName, request.Key, OctetStream);
        message.Content = new ProgressContent(source, total, request.OnProgress);
        message.Content.Headers.ContentType = new MediaTypeHeaderValue(OctetStream);
        using var response = Http.Send(message, HttpCompletionOption.ResponseHeadersRead);
        EnsureSuccess(response);
        var eTag = response.Headers.ETag?.Tag ?? string.Empty;
        return new PutObjectResult(eTag.Trim('"'), response.StatusCode);
    }

    public bool DoesObjectExist(string bucketName, string key)
    {
        using var message = CreateRequest(HttpMethod.Head, bucketName, key, string.Empty);
        using var cts = new CancellationTokenSource(HeadTimeout);
        using var response = Http.Send(message, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
        EnsureSuccess(response);
        return true;
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string bucketName, string key, string contentType)
    {
        var bucket = (bucketName ?? string.Empty).Trim('/');
        if (bucket.Length == 0)
        {
            throw new ArgumentException("A bucket name is required.", nameof(bucketName));
        }
        var objectKey = (key ?? string.Empty).Replace('\\', '/').TrimStart('/');
        if (objectKey.Length == 0)
        {
            throw new ArgumentException("An object key is required.", nameof(key));
        }

        var message = new HttpRequestMessage(method, BuildUri(bucket, objectKey));
        var date = DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);
        var toSign = $"{method.Method}\n\n{contentType}\n{date}\n/{bucket}/{objectKey}";
        using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(_accessKeySecret));
        var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
        message.Headers.TryAddWithoutValidation("Date", date);
        message.Headers.TryAddWithoutValidation("Authorization", $"OSS {_accessKeyId}:{signature}");
        return message;
    }

    private Uri BuildUri(string bucket, string objectKey)
    {
        var escapedKey = string.Join('/', objectKey.Split('/').Select(Uri.EscapeDataString));
        var pathStyle = _endpoint.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6
            || _endpoint.IsLoopback
            || string.Equals(_endpoint.Host, "localhost", StringComparison.OrdinalIgnoreCase);
        if (pathStyle)
        {
            return new Uri(_endpoint, Uri.EscapeDataString(bucket) + "/" + escapedKey);
        }
        var builder = new UriBuilder(_endpoint) { Host = bucket + "." + _endpoint.Host };
        return new Uri(builder.Uri, escapedKey);
    }

    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }
        var body = string.Empty;
        try
        {
            body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
        catch (HttpRequestException)
        {
        }
        var code = Regex.Match(body, "<Code>([^<]*)</Code>");
        var text = Regex.Match(body, "<Message>([^<]*)</Message>");
        var errorCode = code.Success ? code.Groups[1].Value : response.StatusCode.ToString();
        var message = text.Success ? text.Groups[1].Value : $"OSS answered {(int)response.StatusCode} {response.ReasonPhrase}";
        throw new OssException(errorCode, message);
    }

    /// <summary>Sends the stream in chunks and reports the bytes sent after each one.</summary>
    private sealed class ProgressContent(Stream source, long total, Action<long, long> report) : HttpContent
    {
        private const int ChunkSize = 81920;

        protected override void SerializeToStream(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            var buffer = new byte[ChunkSize];
            long sent = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                stream.Write(buffer, 0, read);
                sent += read;
                report(sent, total >= 0 ? total : sent);
            }
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            SerializeToStream(stream, context, CancellationToken.None);
            return Task.CompletedTask;
        }

        protected override bool TryComputeLength(out long length)
        {
            length = total;
            return total >= 0;
        }
    }
}
