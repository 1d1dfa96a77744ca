/*
 * Turns a JSON job into an HTTP request to a port on the local loopback address, sends it, and
 * packs the reply into an http_result JSON object carrying the job's id, status, headers and
 * base64 body. Send failures and oversized replies come back in the same shape with status 0 and
 * an error text. Refused builds that error shape without sending anything.
 */
using System;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace BelteZa;

public static class BridgeHttpFallback
{
    /// <summary>
    /// Replies whose fully read body exceeds this many bytes get an error result instead of the
    /// body.
    /// </summary>
    private const long MaxBodyBytes = 1500000;

    /// <summary>
    /// These headers are skipped both when copying the job's headers in and when copying the
    /// response's headers out; matching ignores case, so "Host" and "host" both match.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> NotForwarded =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "host", "connection", "transfer-encoding", "keep-alive", "upgrade",
            "proxy-connection", "content-length",
        };

    /// <summary>
    /// One client is shared by all jobs; redirects, decompression and cookies are off, so the
    /// site's reply is passed on as sent, and each send is capped at 20 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = System.Net.DecompressionMethods.None,
        UseCookies = false,
    })
    { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<JsonObject> AnswerAsync(JsonObject job, CancellationToken ct)
    {
        // The id is read outside the try block, so a job without a usable id throws to the caller
        // rather than becoming an error result.
        int id = (int)job["id"]!;
        try
        {
            string method = (string)job["method"] ?? "GET";
            string path = (string)job["path"] ?? "/";
            if (path.Length == 0 || path[0] != '/')
                throw new InvalidOperationException("bad path");
            int port = (int)job["port"]!;
            using var request = new HttpRequestMessage(new HttpMethod(method), $"http://127.0.0.1:{port}{path}");
            var b = job["body_b64"]?.GetValue<string>();
            if (b is { Length: > 0 })
                request.Content = new ByteArrayContent(Convert.FromBase64String(b));
            if (job["headers"] is JsonObject requestHeaders)
            {
                foreach (var pair in requestHeaders)
                {
                    string k = pair.Key;
                    string v = (string?)pair.Value ?? "";
                    if (NotForwarded.Contains(k)) continue;
                    if (k.StartsWith("content-", StringComparison.OrdinalIgnoreCase))
                    {
                        // Content headers can only be set on a content object, so a body-less
                        // request gets an empty one to carry them.
                        request.Content ??= new ByteArrayContent(System.Array.Empty<byte>());
                        request.Content.Headers.TryAddWithoutValidation(k, v);
                    }
                    else
                        request.Headers.TryAddWithoutValidation(k, v);
                }
            }
            // ResponseContentRead buffers the whole body before returning, so the size check below
            // runs only after the full download.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
            var body = await response.Content.ReadAsByteArrayAsync(ct);
            if (body.Length > MaxBodyBytes)
                return Result(id, 0, new JsonObject(), null,
                    "The answer is too large for the fallback connection.");
            var headers = new JsonObject();
            // Repeated header values become one string, e.g. "Accept, Cookie". Set-Cookie values
            // are joined by line breaks instead, because a cookie's date holds a comma.
            foreach (var h in System.Linq.Enumerable.Concat(response.Headers, response.Content.Headers))
                if (!NotForwarded.Contains(h.Key))
                    headers[h.Key] = string.Join(h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) ? "\n" : ", ", h.Value);
            return Result(id, (int)response.StatusCode, headers, Convert.ToBase64String(body), null);
        }
        // The caller's own cancellation ends the job instead of answering it as unreachable.
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            return Result(id, 0, new JsonObject(), null, $"Could not reach the site: {e.Message}");
        }
    }

    public static JsonObject Refused(int id, string why)
        => Result(id, 0, new JsonObject(), null, why);

    private static JsonObject Result(int id, int status, JsonObject headers, string? bodyB64, string? error)
        => new() { ["action"] = "http_result", ["id"] = id, ["status"] = status,
                   ["headers"] = headers, ["body_b64"] = bodyB64, ["error"] = error };
}
