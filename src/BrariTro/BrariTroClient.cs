using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace RvtToCAD.BrariTro;

/// <summary>
/// Supabase API: email auth, org/floor reads, and storage upload plus publish.
/// All requests use HttpClient with the publishable key.
/// </summary>
internal sealed class BrariTroClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly BrariTroSession _session;

    internal BrariTroClient(BrariTroSession session)
    {
        _session = session;
        _http = new HttpClient
        {
            BaseAddress = new Uri(BrariTroConfig.SupabaseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromMinutes(10),
        };
        _http.DefaultRequestHeaders.Add("apikey", BrariTroConfig.PublishableKey);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("RvtToCAD-Revit/1.0");
    }

    internal BrariTroSession Session => _session;

    public void Dispose() => _http.Dispose();

    // --- Auth ---

    internal async Task SignInAsync(string email, string password, CancellationToken ct = default)
    {
        var body = new JsonObject { ["email"] = email.Trim(), ["password"] = password };
        using var request = new HttpRequestMessage(HttpMethod.Post, "auth/v1/token?grant_type=password")
        {
            Content = JsonContent(body),
        };
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var json = await ReadJsonAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A plain-text or array body has no error code and falls through to ErrorMessage.
            var obj = json as JsonObject;
            var code = obj?["error_code"]?.GetValue<string>() ?? obj?["error"]?.GetValue<string>();
            throw new BrariTroException(
                code is "invalid_credentials" or "invalid_grant"
                    ? "Email or password is incorrect."
                    : code == "email_not_confirmed"
                        ? "Confirm your email first — check your inbox for the BrariTro invite."
                        : "Sign-in failed: " + ErrorMessage(json, response),
                (int)response.StatusCode);
        }

        _session.Apply(json);
    }

    /// <summary>
    /// Refreshes the access token when it's missing or close to expiry. Returns false when the
    /// refresh token is gone or rejected — the caller should send the user back through sign-in.
    /// </summary>
    internal async Task<bool> EnsureSignedInAsync(CancellationToken ct = default)
    {
        if (_session.HasValidAccessToken) return true;
        if (string.IsNullOrEmpty(_session.RefreshToken)) return false;
        try
        {
            await RefreshAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (BrariTroException ex) when (ex.StatusCode is 400 or 401 or 403)
        {
            // The refresh token itself is rejected: drop it so the next open shows sign-in.
            _session.Clear();
            return false;
        }
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        var body = new JsonObject { ["refresh_token"] = _session.RefreshToken };
        using var request = new HttpRequestMessage(
            HttpMethod.Post, "auth/v1/token?grant_type=refresh_token") { Content = JsonContent(body) };
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var json = await ReadJsonAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new BrariTroException(
                "Your BrariTro session expired. Sign in again.", (int)response.StatusCode);
        _session.Apply(json);
    }

    // --- Reads ---

    /// <summary>
    /// Every project the user can see, with whether the user may upload to it. The client-side
    /// role check is UX only; the publish step enforces access.
    /// </summary>
    internal async Task<IReadOnlyList<BrariTroProject>> GetProjectsAsync(CancellationToken ct = default)
    {
        // Deactivated memberships are skipped so a removed member isn't offered an upload.
        var memberships = await GetArrayAsync(
            "rest/v1/organization_members?select=org_id,role,deactivated_at" +
            $"&user_id=eq.{Uri.EscapeDataString(_session.UserId)}", ct).ConfigureAwait(false);
        var uploadOrgs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in memberships)
        {
            if (member?["deactivated_at"] is not null) continue;
            var role = member?["role"]?.GetValue<string>();
            if (role is not null && BrariTroConfig.DrawingEditorRoles.Contains(role))
                uploadOrgs.Add(member!["org_id"]!.GetValue<string>());
        }

        const string select = "?select=id,org_id,number,name,status,organizations(name)&order=name.asc";
        var rows = await GetArrayAsync("rest/v1/projects" + select, ct).ConfigureAwait(false);
        return rows.Where(r => r is not null)
            .Select(r =>
            {
                var orgId = r!["org_id"]?.GetValue<string>() ?? "";
                return new BrariTroProject(
                    r["id"]!.GetValue<string>(), orgId,
                    r["number"]?.GetValue<string>() ?? "", r["name"]?.GetValue<string>() ?? "",
                    r["status"]?.GetValue<string>() ?? "",
                    r["organizations"]?["name"]?.GetValue<string>() ?? "",
                    uploadOrgs.Contains(orgId));
            })
            .ToList();
    }

    /// <summary>Floors for one project, lowest level first.</summary>
    internal async Task<IReadOnlyList<BrariTroFloor>> GetFloorsAsync(
        string projectId, CancellationToken ct = default)
    {
        var rows = await GetArrayAsync(
            "rest/v1/floors?select=id,name,level" +
            $"&project_id=eq.{Uri.EscapeDataString(projectId)}&order=level.asc", ct).ConfigureAwait(false);
        return rows.Where(r => r is not null)
            .Select(r => new BrariTroFloor(
                r!["id"]!.GetValue<string>(),
                r["name"]?.GetValue<string>() ?? "",
                r["level"] is { } lv ? ReadNumber(lv) : 0))
            .ToList();
    }

    // --- Upload + publish ---

    /// <summary>
    /// Pushes one DWG, then calls the destination-specific publish RPC. Progress is 0–1
    /// for the storage stream. If the publish step fails after the storage object is uploaded, the
    /// storage object is removed again.
    /// </summary>
    internal async Task UploadDwgAsync(
        string localPath, string fileName, string projectId, string floorId,
        BrariTroDestination destination, string? notes,
        IProgress<double>? progress, CancellationToken ct = default)
    {
        await RequireSignedInAsync(ct).ConfigureAwait(false);
        var fileId = Guid.NewGuid().ToString();
        var storagePath = destination.StoragePath(projectId, floorId, fileId);
        var fileSize = new FileInfo(localPath).Length;

#if NETFRAMEWORK
        using (var file = File.OpenRead(localPath))
#else
        await using (var file = File.OpenRead(localPath))
#endif
        {
            // `x-upsert: false` so an existing object at the same path is not replaced.
            using var request = new HttpRequestMessage(
                HttpMethod.Post, $"storage/v1/object/{destination.Bucket}/{storagePath}");
            AddAuth(request);
            request.Headers.Add("x-upsert", "false");
            request.Content = new ProgressStreamContent(file, fileSize, progress);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/vnd.dwg");
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var upload = await ReadJsonAsync(response, ct).ConfigureAwait(false);
                throw new BrariTroException(UploadErrorMessage(response, upload), (int)response.StatusCode);
            }
        }

        try
        {
            // The payload goes as a JSON object under `p_file`, not as a string.
            var payload = destination.PublishPayload(
                fileId, projectId, floorId, fileName, fileSize, storagePath, notes);
            var body = new JsonObject { ["p_file"] = JsonSerializer.SerializeToNode(payload, Json) };
            using var request = new HttpRequestMessage(
                HttpMethod.Post, $"rest/v1/rpc/{destination.PublishFunction}") { Content = JsonContent(body) };
            AddAuth(request);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new BrariTroException(
                    ErrorMessage(await ReadJsonAsync(response, ct).ConfigureAwait(false), response),
                    (int)response.StatusCode);
        }
        catch
        {
            // Best-effort cleanup of the uploaded object.
            await TryRemoveObjectAsync(destination.Bucket, storagePath).ConfigureAwait(false);
            throw;
        }
    }

    private async Task TryRemoveObjectAsync(string bucket, string path)
    {
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Delete, $"storage/v1/object/{bucket}/{path}");
            AddAuth(request);
            using var response = await _http.SendAsync(request).ConfigureAwait(false);
        }
        catch
        {
            // Swallow: cleanup is best-effort and the surface error already explains the failure.
        }
    }

    // --- Internals ---

    private async Task RequireSignedInAsync(CancellationToken ct)
    {
        if (!await EnsureSignedInAsync(ct).ConfigureAwait(false))
            throw new BrariTroException("Your BrariTro session expired. Sign in again.", 401);
    }

    private void AddAuth(HttpRequestMessage request) =>
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session.AccessToken);

    private async Task<JsonArray> GetArrayAsync(string path, CancellationToken ct)
    {
        await RequireSignedInAsync(ct).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        AddAuth(request);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var json = await ReadJsonAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new BrariTroException(ErrorMessage(json, response), (int)response.StatusCode);
        return json as JsonArray ?? new JsonArray();
    }

    private static StringContent JsonContent(JsonNode body) =>
        new(body.ToJsonString(Json), Encoding.UTF8, "application/json");

    private static async Task<JsonNode?> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return JsonValue.Create(text); } // plain-text error bodies
    }

    /// <summary>PostgREST serializes numerics as JSON strings to preserve precision.</summary>
    private static double ReadNumber(JsonNode node) =>
        node.GetValueKind() == JsonValueKind.String
            ? double.Parse(node.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture)
            : node.GetValue<double>();

    private static string ErrorMessage(JsonNode? json, HttpResponseMessage response)
    {
        var obj = json as JsonObject;
        if (obj is not null)
        {
            foreach (var key in new[] { "message", "msg", "error_description", "error" })
                if (obj[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String &&
                    v.GetValue<string>() is { Length: > 0 } msg)
                    return msg;
        }
        else if (json is JsonValue plain && plain.GetValueKind() == JsonValueKind.String)
            return plain.GetValue<string>();
        return $"{(int)response.StatusCode} {response.ReasonPhrase}";
    }

    private static string UploadErrorMessage(HttpResponseMessage response, JsonNode? json) =>
        response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                "You don't have permission to upload drawings to this project.",
            HttpStatusCode.RequestEntityTooLarge => "The DWG is larger than BrariTro's upload limit.",
            _ => "Upload failed: " + ErrorMessage(json, response),
        };

    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };

    /// <summary>Streams the local file while reporting 0–1 progress. Length is known up front.</summary>
    private sealed class ProgressStreamContent : HttpContent
    {
        private const int BufferSize = 81920;
        private readonly Stream _source;
        private readonly long _length;
        private readonly IProgress<double>? _progress;

        public ProgressStreamContent(Stream source, long length, IProgress<double>? progress)
        {
            _source = source;
            _length = length;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[BufferSize];
            long sent = 0;
            int read;
            while ((read = await _source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                sent += read;
                _progress?.Report(_length > 0 ? (double)sent / _length : 1);
            }
        }

        protected override bool TryComputeLength(out long len)
        {
            len = _length;
            return true;
        }
    }
}
