// Stand-in for the BrariTro service, a Supabase project: password and refresh-token sign-in
// (auth/v1), the organization_members, projects and floors tables (rest/v1, PostgREST-style
// filters), DWG storage (storage/v1) and the two publish functions (rest/v1/rpc). It serves what
// RvtToCAD's BrariTroClient calls, from seed.json, keeping its state in memory.
// Start: dotnet run --project stubs/BrariTroServer -- --urls http://127.0.0.1:54321
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var seedPath = Path.Combine(AppContext.BaseDirectory, "seed.json");
var seed = JsonNode.Parse(File.ReadAllText(seedPath))!.AsObject();
var apiKey = seed["publishableKey"]!.GetValue<string>();
var tokenSeconds = seed["accessTokenSeconds"]!.GetValue<int>();
var maxUpload = seed["maxUploadBytes"]!.GetValue<long>();
JsonObject[] Table(string name) => seed[name]!.AsArray().Select(n => n!.AsObject()).ToArray();
var users = Table("users");
var organizations = Table("organizations");
var members = Table("members");
var projects = Table("projects");
var floors = Table("floors");

var accessTokens = new Dictionary<string, (string UserId, DateTimeOffset Expires)>();
var refreshTokens = new Dictionary<string, string>();
var objects = new Dictionary<string, byte[]>();
var revisions = new List<JsonObject>();
var gate = new object();
string S(JsonNode? n) => n?.GetValue<string>() ?? "";
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
IResult Error(int status, string message, string? code = null) =>
    Results.Json(new JsonObject { ["code"] = code, ["error_code"] = code, ["message"] = message, ["msg"] = message }, statusCode: status);

IEnumerable<JsonObject> ActiveMemberships(string userId) =>
    members.Where(m => S(m["user_id"]) == userId && m["deactivated_at"] is null);
JsonObject? Project(string id) => projects.FirstOrDefault(p => S(p["id"]) == id);
bool Visible(string userId, JsonObject project) => ActiveMemberships(userId).Any(m => S(m["org_id"]) == S(project["org_id"]));

IResult Tokens(JsonObject user)
{
    // The access token is a random hex string that is looked up in memory. Supabase issues a
    // signed JWT instead, so a client cannot decode claims or an expiry from this token.
    var access = NewToken();
    var refresh = NewToken();
    accessTokens[access] = (S(user["id"]), DateTimeOffset.UtcNow.AddSeconds(tokenSeconds));
    refreshTokens[refresh] = S(user["id"]);
    return Results.Json(new JsonObject
    {
        ["access_token"] = access,
        ["token_type"] = "bearer",
        ["expires_in"] = tokenSeconds,
        ["refresh_token"] = refresh,
        ["user"] = new JsonObject { ["id"] = S(user["id"]), ["email"] = S(user["email"]) },
    });
}

// PostgREST reads: "col=eq.value" filters, "order=col.asc|desc", "select=a,b,organizations(name)".
IResult Rows(HttpRequest request, IEnumerable<JsonObject> rows)
{
    foreach (var (key, value) in request.Query)
    {
        if (key is "select" or "order") continue;
        var wanted = value.ToString();
        // Only the eq operator is accepted. Other PostgREST operators, such as neq, gt, in or is,
        // get a 400 here.
        if (!wanted.StartsWith("eq.")) return Error(400, $"Unsupported filter {key}={wanted}", "PGRST100");
        rows = rows.Where(r => r[key]?.ToString() == wanted[3..]);
    }

    if (request.Query["order"].ToString() is { Length: > 0 } order)
    {
        var parts = order.Split('.');
        Func<JsonObject, IComparable> by = r => r[parts[0]] is JsonValue v && v.TryGetValue<double>(out var d) ? d : S(r[parts[0]]);
        rows = parts.ElementAtOrDefault(1) == "desc" ? rows.OrderByDescending(by) : rows.OrderBy(by);
    }

    var select = request.Query["select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries);
    var result = new JsonArray();
    foreach (var row in rows)
    {
        var o = new JsonObject();
        foreach (var column in select.Length == 0 ? row.Select(kv => kv.Key).ToArray() : select)
        {
            // Only the literal organizations(name) embed is understood. Any other embed is read as
            // a plain column and comes back null, where PostgREST would resolve it through the
            // foreign key.
            if (column == "organizations(name)")
                o["organizations"] = new JsonObject { ["name"] = S(organizations.First(g => S(g["id"]) == S(row["org_id"]))["name"]) };
            else
                o[column] = row[column]?.DeepClone();
        }

        result.Add(o);
    }

    return Results.Json(result);
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

// Every call carries the publishable key; rest and storage calls also a live access token.
app.Use(async (context, next) =>
{
    if (context.Request.Headers["apikey"] != apiKey)
    {
        await Error(401, "No API key found in request").ExecuteAsync(context);
        return;
    }

    var path = context.Request.Path.Value ?? "";
    if (path.StartsWith("/rest/") || path.StartsWith("/storage/"))
    {
        var auth = context.Request.Headers.Authorization.ToString();
        string? userId = null;
        lock (gate)
        {
            if (auth.StartsWith("Bearer ") && accessTokens.TryGetValue(auth[7..], out var token) && token.Expires >= DateTimeOffset.UtcNow)
                userId = token.UserId;
        }

        if (userId is null)
        {
            await Error(401, "JWT expired", "PGRST301").ExecuteAsync(context);
            return;
        }

        context.Items["user"] = userId;
    }

    await next();
});

app.MapPost("/auth/v1/token", async (HttpRequest request, string grant_type) =>
{
    var body = (await JsonNode.ParseAsync(request.Body))?.AsObject() ?? new JsonObject();
    lock (gate)
    {
        if (grant_type == "password")
        {
            var user = users.FirstOrDefault(u => string.Equals(S(u["email"]), S(body["email"]), StringComparison.OrdinalIgnoreCase));
            if (user is null || S(user["password"]) != S(body["password"]))
                return Error(400, "Invalid login credentials", "invalid_credentials");
            if (user["confirmed"]?.GetValue<bool>() != true)
                return Error(400, "Email not confirmed", "email_not_confirmed");
            return Tokens(user);
        }

        if (grant_type == "refresh_token")
        {
            // A refresh token is used once: it is exchanged for a new pair.
            var refresh = S(body["refresh_token"]);
            if (!refreshTokens.Remove(refresh, out var userId))
                return Error(400, "Invalid Refresh Token: Refresh Token Not Found", "refresh_token_not_found");
            return Tokens(users.First(u => S(u["id"]) == userId));
        }

        return Error(400, "Unsupported grant type", "validation_failed");
    }
});

app.MapGet("/rest/v1/organization_members", (HttpContext context) =>
{
    var userId = (string)context.Items["user"]!;
    var orgs = ActiveMemberships(userId).Select(m => S(m["org_id"])).ToHashSet();
    return Rows(context.Request, members.Where(m => S(m["user_id"]) == userId || orgs.Contains(S(m["org_id"]))));
});

app.MapGet("/rest/v1/projects", (HttpContext context) =>
    Rows(context.Request, projects.Where(p => Visible((string)context.Items["user"]!, p))));

app.MapGet("/rest/v1/floors", (HttpContext context) =>
    Rows(context.Request, floors.Where(f => Project(S(f["project_id"])) is { } p && Visible((string)context.Items["user"]!, p))));

string[] buckets = ["cad", "prefab"];

// Objects are stored under <bucket>/<project id>/...; only members of the project's organisation
// may write there.
IResult? StorageRefusal(HttpContext context, string bucket, string path)
{
    if (!buckets.Contains(bucket)) return Error(404, "Bucket not found");
    var project = Project(path.Split('/')[0]);
    return project is null || !Visible((string)context.Items["user"]!, project)
        ? Error(403, "new row violates row-level security policy")
        : null;
}

app.MapPost("/storage/v1/object/{bucket}/{**path}", async (HttpContext context, string bucket, string path) =>
{
    using var buffer = new MemoryStream();
    await context.Request.Body.CopyToAsync(buffer);
    lock (gate)
    {
        if (StorageRefusal(context, bucket, path) is { } refusal) return refusal;
        var key = bucket + "/" + path;
        if (buffer.Length > maxUpload) return Error(413, "The object exceeded the maximum allowed size");
        if (objects.ContainsKey(key) && context.Request.Headers["x-upsert"] != "true") return Error(409, "The resource already exists");
        objects[key] = buffer.ToArray();
        return Results.Json(new JsonObject { ["Key"] = key });
    }
});

app.MapDelete("/storage/v1/object/{bucket}/{**path}", (HttpContext context, string bucket, string path) =>
{
    lock (gate)
    {
        if (StorageRefusal(context, bucket, path) is { } refusal) return refusal;
        return objects.Remove(bucket + "/" + path) ? Results.Json(new JsonObject { ["message"] = "Successfully deleted" }) : Error(404, "Object not found");
    }
});

// Supabase's folder listing: the objects under "prefix" in a bucket.
app.MapPost("/storage/v1/object/list/{bucket}", async (HttpContext context, string bucket) =>
{
    var prefix = S((await JsonNode.ParseAsync(context.Request.Body))?["prefix"]).TrimEnd('/') + "/";
    lock (gate)
    {
        if (StorageRefusal(context, bucket, prefix) is { } refusal) return refusal;
        var start = bucket + "/" + prefix;
        // Every object at any depth below the prefix is returned, with only its name, slashes
        // included. Supabase lists one folder level, shows subfolders as entries of their own, and
        // adds id, timestamps and metadata.
        return Results.Json(new JsonArray(objects.Keys.Where(k => k.StartsWith(start))
            .Select(k => (JsonNode)new JsonObject { ["name"] = k[start.Length..] }).ToArray()));
    }
});

string[] editorRoles = ["admin", "project_manager", "designer"];

app.MapPost("/rest/v1/rpc/{function}", async (HttpContext context, string function) =>
{
    var destination = function switch { "publish_cad_drawing" => "cad", "publish_prefab_file" => "prefab", _ => null };
    if (destination is null) return Error(404, $"Could not find the function public.{function}", "PGRST202");
    var file = (await JsonNode.ParseAsync(context.Request.Body))?["p_file"] as JsonObject;
    if (file is null) return Error(400, "p_file is required", "22023");
    var userId = (string)context.Items["user"]!;
    lock (gate)
    {
        var project = Project(S(file["project_id"]));
        if (project is null || !Visible(userId, project)) return Error(404, "Project not found", "P0002");
        if (!ActiveMemberships(userId).Any(m => S(m["org_id"]) == S(project["org_id"]) && editorRoles.Contains(S(m["role"]))))
            return Error(403, "Only admins, project managers and designers can publish drawings.", "42501");
        var floor = floors.FirstOrDefault(f => S(f["id"]) == S(file["floor_id"]) && S(f["project_id"]) == S(project["id"]));
        if (floor is null) return Error(400, "The floor does not belong to this project.", "22023");
        if (!objects.ContainsKey(destination + "/" + S(file["storage_path"])))
            return Error(400, "The uploaded file was not found in storage.", "22023");

        var revision = revisions.Count(r => S(r["floor_id"]) == S(floor["id"]) && S(r["destination"]) == destination) + 1;
        var row = new JsonObject
        {
            ["id"] = S(file["id"]),
            ["floor_id"] = S(floor["id"]),
            ["destination"] = destination,
            ["revision"] = revision,
            ["file_name"] = S(file["file_name"]),
            ["file_size"] = file["file_size"]?.DeepClone(),
            ["storage_path"] = S(file["storage_path"]),
            ["notes"] = file["notes"]?.DeepClone(),
            ["published_by"] = userId,
        };
        revisions.Add(row);
        Console.WriteLine($"Published {row["file_name"]} to {project["name"]} / {floor["name"]} ({destination}) as revision {revision}");
        return Results.Json(row);
    }
});

app.Run();
