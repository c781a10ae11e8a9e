/*
 * Wraps HTTP calls to a local service on a loopback http address and returns each JSON reply as a
 * JsonDocument that the caller must dispose. Two HttpClient instances share one handler and so one
 * cookie container, which means a session cookie set through either client is sent by both. The
 * short-timeout client serves ordinary requests, and the long-timeout client serves backup
 * transfers. Each method that sends a request first refuses to run in design preview mode. Every
 * response except a successful backup download goes through ReadAsync, which turns failure
 * statuses into PrineRoApiException.
 */
namespace PrineRo.Desktop;

using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;

internal sealed class PrineRoApi : IDisposable
{
    private readonly Uri _origin;
    private readonly HttpClient _http;
    private readonly HttpClient _transferHttp;
    public PrineRoApi(Uri origin)
    {
        // Both conditions must hold, so a loopback host using https, or a remote host using http,
        // is rejected before any client is built.
        if (!origin.IsLoopback || origin.Scheme != Uri.UriSchemeHttp)
            throw new ArgumentException("PrineRo Desktop only connects to its local Windows service.");
        _origin = origin;
        var handler = new HttpClientHandler
        {
            CookieContainer = new System.Net.CookieContainer(),
            UseCookies = true,
            AutomaticDecompression = System.Net.DecompressionMethods.All
        };
        _http = new HttpClient(handler) { BaseAddress = origin, Timeout = TimeSpan.FromSeconds(5) };
        // Passing false stops this client from disposing the shared handler, which _http owns. The
        // 30-minute timeout leaves room for large backup bodies that the 5-second timeout on _http
        // would cut off.
        _transferHttp = new HttpClient(handler, false)
        {
            BaseAddress = origin,
            Timeout = TimeSpan.FromMinutes(30)
        };
        _transferHttp.DefaultRequestHeaders.TryAddWithoutValidation(
            "X-PrineRo-Client", "native-windows-desktop");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("PrineRo-Native-Desktop/0.7.2-rc.13");
        _http.DefaultRequestHeaders.TryAddWithoutValidation("X-PrineRo-Client", "native-windows-desktop");
    }

    public async Task<JsonDocument> GetAsync(string path)
    {
        if (App.DesignPreview)
        {
            throw new InvalidOperationException("Preview is isolated from the service.");
        }

        using var response = await _http.GetAsync(path);
        return await ReadAsync(response);
    }

    public async Task<JsonDocument> PostAsync(string path, object body)
    {
        if (App.DesignPreview)
        {
            throw new InvalidOperationException("Preview cannot change school data.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.TryAddWithoutValidation("Origin", _origin.ToString().TrimEnd('/'));
        request.Headers.TryAddWithoutValidation("X-PrineRo-Client", "native-windows-desktop");
        using var response = await _http.SendAsync(request);
        return await ReadAsync(response);
    }

    public async Task<JsonDocument> DeleteAsync(string path)
    {
        if (App.DesignPreview)
        {
            throw new InvalidOperationException("Preview cannot change school data.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Delete, path);
        request.Headers.TryAddWithoutValidation("Origin", _origin.ToString().TrimEnd('/'));
        request.Headers.TryAddWithoutValidation("X-PrineRo-Client", "native-windows-desktop");
        using var response = await _http.SendAsync(request);
        return await ReadAsync(response);
    }

    public async Task<JsonDocument> SetSchedulerPausedAsync(bool paused)
    {
        if (App.DesignPreview)
        {
            throw new InvalidOperationException("Preview cannot change school data.");
        }
        // The body is {"paused": true} or {"paused": false}, and the headers restate the intent.
        // For paused = true they carry the source native-dashboard-pause-confirmation and the
        // target state paused, plus a fresh 32-character hex request id.
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/pause")
        {
            Content = JsonContent.Create(new { paused })
        };
        request.Headers.TryAddWithoutValidation("Origin", _origin.ToString().TrimEnd('/'));
        request.Headers.TryAddWithoutValidation(
            "X-PrineRo-Action-Source", "native-dashboard-" + (paused ? "pause-confirmation" : "resume-confirmation"));
        request.Headers.TryAddWithoutValidation(
            "X-PrineRo-Target-State", paused ? "paused" : "running");
        request.Headers.TryAddWithoutValidation(
            "X-PrineRo-Request-Id", Guid.NewGuid().ToString("N"));
        using var response = await _http.SendAsync(request);
        return await ReadAsync(response);
    }

    public async Task<JsonDocument> UploadFileAsync(
        string path, string filePath, string displayName, string category)
    {
        if (App.DesignPreview)
        {
            throw new InvalidOperationException("Preview cannot change school data.");
        }
        // The file is streamed instead of loaded into memory. Its metadata travels in headers,
        // percent-escaped so that non-ASCII names still form valid header values; for example,
        // "Morning Bell" is sent as Morning%20Bell.
        await using var stream = File.OpenRead(filePath);
        using var request = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StreamContent(stream)
        };
        request.Headers.TryAddWithoutValidation("Origin", _origin.ToString().TrimEnd('/'));
        request.Headers.TryAddWithoutValidation(
            "X-PrineRo-Name", Uri.EscapeDataString(displayName));
        request.Headers.TryAddWithoutValidation(
            "X-PrineRo-Filename", Uri.EscapeDataString(Path.GetFileName(filePath)));
        request.Headers.TryAddWithoutValidation(
            "X-PrineRo-Category", Uri.EscapeDataString(category));
        // Taking the length from the open file lets the body go out with a fixed Content-Length
        // instead of chunked encoding.
        request.Content.Headers.ContentLength = stream.Length;
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/octet-stream");
        using var response = await _http.SendAsync(request);
        return await ReadAsync(response);
    }

    /// <summary>
    /// Only a 401 from api/me means signed out. Other failures, and the preview-mode exception,
    /// reach the caller.
    /// </summary>
    public async Task<bool> IsSignedInAsync()
    {
        try
        {
            using var ignored = await GetAsync("api/me");
            return true;
        }
        catch (PrineRoApiException exception) when (
            exception.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            return false;
        }
    }

    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response)
    {
        string text = await response.Content.ReadAsStringAsync();
        JsonDocument? document = null;
        // A parse failure is swallowed only for failure statuses, where the body may be plain text
        // or empty. On a success status the parse exception reaches the caller.
        try
        {
            document = JsonDocument.Parse(text);
        }
        catch when (!response.IsSuccessStatusCode)
        {
        }
        if (!response.IsSuccessStatusCode)
        {
            // The service's error property becomes the message when present. Otherwise a 503 with
            // reason Service Unavailable yields "PrineRo returned 503 Service Unavailable."
            string? message = document is
                { RootElement: { } value } &&
                value.TryGetProperty("error", out JsonElement error)
                    ? error.GetString()
                    : null;
            // The document is disposed here because the caller never receives it on this path.
            document?.Dispose();
            throw new PrineRoApiException(
                response.StatusCode,
                message ?? $"PrineRo returned {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        return document ?? throw new InvalidDataException("PrineRo returned an invalid response.");
    }

    /// <summary>
    /// Backup actions go through the long-timeout client, while the other posts use the 5-second
    /// client.
    /// </summary>
    public async Task<JsonDocument> BackupActionAsync(string path,object body)
    {
        if(App.DesignPreview)throw new InvalidOperationException("Preview cannot change school data.");
        using var request=new HttpRequestMessage(HttpMethod.Post,path){Content=JsonContent.Create(body)};
        request.Headers.TryAddWithoutValidation("Origin",_origin.ToString().TrimEnd('/'));
        using var response=await _transferHttp.SendAsync(request);return await ReadAsync(response);
    }

    public async Task<JsonDocument> ImportBackupAsync(string filePath)
    {
        if(App.DesignPreview)throw new InvalidOperationException("Preview cannot change school data.");
        await using var stream=File.OpenRead(filePath);
        using var request=new HttpRequestMessage(HttpMethod.Post,"api/backups/import"){Content=new StreamContent(stream)};
        request.Headers.TryAddWithoutValidation("Origin",_origin.ToString().TrimEnd('/'));
        request.Headers.TryAddWithoutValidation("X-PrineRo-Filename",Uri.EscapeDataString(Path.GetFileName(filePath)));
        request.Content.Headers.ContentLength=stream.Length;
        request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/vnd.prinero.backup");
        using var response=await _transferHttp.SendAsync(request);return await ReadAsync(response);
    }

    public async Task SaveBackupAsync(
        string id, string destination, IProgress<long>? progress = null)
    {
        if (App.DesignPreview)
            throw new InvalidOperationException("Preview cannot export school data.");
        // Writing to a uniquely named sibling file keeps a failed or partial download from
        // replacing the destination. For example, C:\Backups\term.bak is first written as
        // C:\Backups\term.bak.<32 hex digits>.partial.
        string temp = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        // ResponseHeadersRead returns as soon as the headers arrive, so this token, passed to
        // every read and write, is what limits the time spent on the body.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        try
        {
            using var response = await _transferHttp.GetAsync(
                "api/backups/" + Uri.EscapeDataString(id) + "/export",
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);
            if (!response.IsSuccessStatusCode)
            {
                // ReadAsync throws PrineRoApiException for any non-success status, so this line
                // only exits through that exception, carrying the service's error text.
                using var failed = await ReadAsync(response);
            }
            // A success status is not enough; the body must also carry the backup media type
            // before anything is written to disk.
            if (response.Content.Headers.ContentType?.MediaType !=
                "application/vnd.prinero.backup")
            {
                throw new InvalidDataException("The service did not return a PrineRo backup.");
            }
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            // CreateNew fails rather than overwriting if the temporary name already exists. The
            // await using block closes the file before it is moved.
            await using (var output = new FileStream(
                temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
            {
                byte[] buffer = new byte[65536];
                long total = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, count), timeout.Token);
                    total += count;
                    // Progress reports the running byte total, for example 65536 and then 131072
                    // after a second full read.
                    progress?.Report(total);
                }
                await output.FlushAsync(timeout.Token);
                if (total == 0)
                    throw new InvalidDataException("The backup download was empty.");
            }
            // Overwriting is allowed, so an existing destination is replaced only after the whole
            // download has been written and closed.
            File.Move(temp, destination, true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this only removes
            // what a failure left behind.
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    /// <summary>
    /// _transferHttp does not own the handler, so the handler is released when _http is disposed
    /// last.
    /// </summary>
    public void Dispose() { _transferHttp.Dispose(); _http.Dispose(); }
}

internal sealed class PrineRoApiException : Exception
{
    /// <summary>
    /// Keeping the status code lets callers filter on it, as IsSignedInAsync does for 401.
    /// </summary>
    public PrineRoApiException(System.Net.HttpStatusCode statusCode, string message)
        : base(message) => StatusCode = statusCode;
    public System.Net.HttpStatusCode StatusCode { get; }
}
