// Stand-in for the document backend, which can't be had. An in-memory ASP.NET Core server (Kestrel,
// HTTPS with a self-signed certificate made at start) that does the backend's work for tests: the
// OAuth login pages (OAuth.cs), users, tenants, collections, folders, documents with versions,
// content, previews and locks, links, search, the timeline, a health check and an update index
// (Store.cs). The routes and JSON shapes are those of ROUTES.md; README.md says how to start it.
//   dotnet run --project stubs/Backend -- --urls https://127.0.0.1:<port> [--seed-user email:password[:totpsecret]]... [--update-version a.b.c]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Backend;
using Microsoft.AspNetCore.Http.Features;

var seeds = new List<string>();
var updateVersion = "1.0.0";
for (int i = 0; i < args.Length; i++)
{
    var (name, value) = args[i].Contains('=') ? (args[i][..args[i].IndexOf('=')], args[i][(args[i].IndexOf('=') + 1)..]) : (args[i], i + 1 < args.Length ? args[i + 1] : null);
    if (name == "--seed-user" && value != null) seeds.Add(value);
    if (name == "--update-version" && value != null) updateVersion = value;
}

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var certificate = MakeCertificate();
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = null;
    k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate);
});
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);

var app = builder.Build();
var store = new Store();
lock (store)
{
    foreach (var seed in seeds)
    {
        var parts = seed.Split(':', 3);
        var user = store.AddUser(parts[0], parts.Length > 1 ? parts[1] : null, parts.Length > 2 ? parts[2] : null, null, null);
        Console.WriteLine($"Seeded user {user.Email} id={user.Id} tenant={user.TenantId} role={user.Role}");
    }
}
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Backend listening on " + string.Join(" ", app.Urls)));

OAuth.Map(app, store);

// The API answers under /api (restServerUri) and /batch (batchServerUri) alike.
foreach (var prefix in new[] { "/api", "/batch" })
{
    var g = app.MapGroup(prefix);
    g.MapGet("/health", () => Results.Json(new { status = "ok" }));

    g.MapGet("/users/me", (HttpContext ctx) => Api(ctx, u => store.UserJson(u), anyStatus: true));
    g.MapGet("/users/me/settings", (HttpContext ctx) => Api(ctx, u => new { tenantSettings = new { unarchiving = store.Tenants[u.TenantId].Unarchiving } }, anyStatus: true));
    g.MapGet("/users/{id}", (HttpContext ctx, string id) => Api(ctx, u =>
        store.Users.TryGetValue(id, out var other) && other.TenantId == u.TenantId ? store.UserJson(other) : throw ApiError.NotFound("user")));
    g.MapGet("/tenants", (HttpContext ctx) => Api(ctx, u => store.TenantsJson(u), anyStatus: true));

    g.MapGet("/timeline", (HttpContext ctx) => Api(ctx, u => store.Scroll(u, Q(ctx, "after"), Q(ctx, "types"), (int)(L(ctx, "rows") ?? 100))));
    g.MapGet("/timeline/events", (HttpContext ctx) => Api(ctx, u =>
        store.TimelineEvents(u, DateTime.TryParse(Q(ctx, "from"), null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var from) ? from : null,
            (int)(L(ctx, "offset") ?? 0), (int)(L(ctx, "limit") ?? 100), Q(ctx, "types"))));

    g.MapGet("/collections", (HttpContext ctx) => Api(ctx, u => store.ListCollections(u, Q(ctx, "ids"), B(ctx, "includeNotJoined"))));
    g.MapGet("/collections/ids", (HttpContext ctx) => Api(ctx, u => store.CollectionIds(u, B(ctx, "includeNotJoined"))));
    g.MapGet("/collections/{id}", (HttpContext ctx, string id) => Api(ctx, u => store.ColJson(u, store.Col(u, id, false))));
    g.MapPost("/collections", (HttpContext ctx, NameBody b) => Api(ctx, u => store.CreateCollection(u, b.Name)));
    g.MapPut("/collections/{id}/name", (HttpContext ctx, string id, NameBody b) => Do(ctx, u => store.RenameCollection(u, id, b.Name)));
    g.MapDelete("/collections/{id}", (HttpContext ctx, string id) => Do(ctx, u => store.DeleteCollection(u, id)));
    g.MapPost("/collections/{id}/erase", (HttpContext ctx, string id) => Api(ctx, u => store.EraseCollection(u, id)));
    g.MapPut("/collections/{id}/documents/{docId}", (HttpContext ctx, string id, string docId) => Api(ctx, u => store.AddToCollection(u, id, docId)));
    g.MapDelete("/collections/{id}/documents/{docId}", (HttpContext ctx, string id, string docId) => Api(ctx, u => store.RemoveFromCollection(u, id, docId)));

    g.MapGet("/folders", (HttpContext ctx) => Api(ctx, u => store.ListFolders(u, ctx.Request.Query)));
    g.MapGet("/folders/{id}", (HttpContext ctx, string id) => Api(ctx, u => store.FolderJson(u, store.Fol(u, id))));
    g.MapPost("/folders", (HttpContext ctx, FolderBody b) => Api(ctx, u => store.CreateFolder(u, b.Name, b.Collection, b.Parent)));
    g.MapPut("/folders/{id}/name", (HttpContext ctx, string id, NameBody b) => Do(ctx, u => store.RenameFolder(u, id, b.Name)));
    g.MapPut("/folders/{id}/parent", (HttpContext ctx, string id, ParentBody b) => Do(ctx, u => store.MoveFolder(u, id, b.Parent, b.Collection)));
    g.MapDelete("/folders/{id}", (HttpContext ctx, string id) => Do(ctx, u => store.DeleteFolder(u, id)));
    g.MapPost("/folders/{id}/erase", (HttpContext ctx, string id) => Api(ctx, u => store.EraseFolder(u, id)));
    g.MapPut("/folders/{id}/documents/{docId}", (HttpContext ctx, string id, string docId) => Do(ctx, u => store.FolderAddDocument(u, id, docId)));
    g.MapDelete("/folders/{id}/documents/{docId}", (HttpContext ctx, string id, string docId) =>
        Do(ctx, u => store.FolderRemoveDocument(u, id, docId, B(ctx, "keepInCollection") ?? false)));

    g.MapGet("/documents", (HttpContext ctx) => Api(ctx, u => store.ListDocuments(u, ctx.Request.Query)));
    g.MapPost("/documents/search", (HttpContext ctx, Store.SearchRequest r) => Api(ctx, u => store.Search(u, r)));
    g.MapPost("/documents/move", (HttpContext ctx, Store.MoveRequest r) => Do(ctx, u => store.Move(u, r)));
    g.MapGet("/documents/{id}", (HttpContext ctx, string id) => Api(ctx, u => store.DocJson(u, store.Doc(u, id), L(ctx, "version"))));
    g.MapPost("/documents", async (HttpContext ctx) =>
    {
        var (form, content, fileName) = await ReadUpload(ctx);
        if (content == null) return new ApiError(400, "multipart part 'file' required").ToResult();
        DateTime? versionDate = DateTime.TryParse(form["versionDate"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var vd) ? vd : null;
        return Api(ctx, u => store.Upload(u, Str(form["filename"]) ?? fileName, content, versionDate, Store.Split(form["collections"]),
            Store.Split(form["folders"]), form["partialFolders"] == "true"));
    });
    g.MapPost("/documents/{id}/versions", async (HttpContext ctx, string id) =>
    {
        var (form, content, fileName) = await ReadUpload(ctx);
        if (content == null) return new ApiError(400, "multipart part 'file' required").ToResult();
        return Api(ctx, u => store.NewVersion(u, id, Str(form["filename"]) ?? fileName, content));
    });
    g.MapPut("/documents/{id}/filename", (HttpContext ctx, string id, FilenameBody b) => Api(ctx, u => store.Rename(u, id, b.Filename)));
    g.MapDelete("/documents/{id}", (HttpContext ctx, string id) => Api(ctx, u => store.Delete(u, id)));
    g.MapGet("/documents/{id}/content", (HttpContext ctx, string id) => Api(ctx, u =>
        Results.File(store.Version(u, id, L(ctx, "version")).Content, "application/octet-stream", enableRangeProcessing: true)));
    g.MapGet("/documents/{id}/preview", (HttpContext ctx, string id) => Api(ctx, u =>
    {
        var v = store.Version(u, id, L(ctx, "version"));
        var size = L(ctx, "size") ?? 120;
        if (size is not (120 or 240)) throw new ApiError(400, "size must be 120 or 240");
        if (v.Content.Length == 0 || !Previewable.Contains(Path.GetExtension(v.Filename).ToLowerInvariant())) throw new ApiError(406, "no preview for this type");
        return Results.File(Png((int)size, SHA256.HashData(v.Content)), "image/png");
    }));
    g.MapPut("/documents/{id}/lock", (HttpContext ctx, string id) => Do(ctx, u => store.Lock(u, id, true)));
    g.MapDelete("/documents/{id}/lock", (HttpContext ctx, string id) => Do(ctx, u => store.Lock(u, id, false)));

    g.MapGet("/links/{id}", (HttpContext ctx, string id) => Api(ctx, u => store.LinkJson(store.LinkOf(u, id), $"{ctx.Request.Scheme}://{ctx.Request.Host}")));
    g.MapPut("/links/{id}", (HttpContext ctx, string id, AccessControl ac) => Do(ctx, u => store.UpdateLink(u, id, ac)));
    g.MapDelete("/links/{id}", (HttpContext ctx, string id) => Do(ctx, u => store.DeleteLink(u, id)));
    foreach (var kind in new[] { "document", "collection", "folder" })
        g.MapPost($"/{kind}s/{{id}}/links", (HttpContext ctx, string id, AccessControl ac = null) => Api(ctx, u => store.CreateLink(u, kind, id, ac)));
}

// Update index and files (plain GETs, no auth). The index's version is --update-version.
app.MapGet("/update/index.json", (HttpContext ctx) =>
{
    var baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/update/";
    object Link(string arch) => new { url = baseUrl + UpdateFile(updateVersion, arch), sha512 = Convert.ToHexString(SHA512.HashData(UpdateBytes(updateVersion, arch))) };
    var update = new { x64 = Link("x64"), x86 = Link("x86"), releaseNotes = $"Version {updateVersion}" };
    return Results.Json(new { version = updateVersion, updates = new Dictionary<string, object> { ["en-US"] = update, ["en"] = update, ["de-DE"] = update, ["de"] = update } });
});
app.MapGet("/update/{file}", (string file) =>
    new[] { "x64", "x86" }.FirstOrDefault(a => UpdateFile(updateVersion, a) == file) is { } arch
        ? Results.File(UpdateBytes(updateVersion, arch), "application/octet-stream") : Results.NotFound());

// Test-only: seeding and changes that in real life come from other people or the web app.
var test = app.MapGroup("/test");
test.MapPut("/update", (NameBody b) => { updateVersion = b.Name; return Results.NoContent(); });
test.MapPost("/users", (TestUser b) => Locked(() =>
{
    var u = store.AddUser(b.Email, b.Password, b.TotpSecret, b.Tenant, b.Role, b.FirstName, b.LastName);
    if (b.DefaultTenant) store.Logins[u.Email].DefaultTenantId = u.TenantId;
    return new { id = u.Id, email = u.Email, tenantId = u.TenantId, role = u.Role };
}));
test.MapPut("/users/{id}", (string id, TestUserChange b) => Locked(() =>
{
    var u = store.Users.GetValueOrDefault(id) ?? throw ApiError.NotFound("user");
    u.Role = b.Role ?? u.Role; u.Status = b.Status ?? u.Status; u.FirstName = b.FirstName ?? u.FirstName; u.LastName = b.LastName ?? u.LastName;
    return store.UserJson(u);
}));
test.MapPut("/tenants/{idOrName}", (string idOrName, TestTenantChange b) => Locked(() =>
{
    var t = store.TenantByIdOrName(idOrName, false);
    t.Name = b.Name ?? t.Name; t.Status = b.Status ?? t.Status; t.Expired = b.Expired ?? t.Expired; t.Unarchiving = b.Unarchiving ?? t.Unarchiving;
    if (b.LinkRules != null) t.LinkRules = b.LinkRules.MandatoryFields == null ? null : b.LinkRules;
    return new { id = t.Id, name = t.Name };
}));
test.MapPost("/tokens", (TestUserRef b) => Locked(() => store.IssueToken(store.Users.GetValueOrDefault(b.UserId ?? "") ?? throw ApiError.NotFound("user"))));
test.MapPost("/collections/{id}/share", (string id, TestShare b) => Locked(() => { store.ShareCollection(id, b.UserId, b.OptIn); return null; }));
test.MapPost("/collections/{id}/join", (string id, TestUserRef b) => Locked(() => { store.JoinCollection(id, b.UserId); return null; }));
test.MapPost("/collections/{id}/unshare", (string id, TestUserRef b) => Locked(() => { store.UnshareCollection(id, b.UserId); return null; }));
test.MapPost("/collections/{id}/archive", (string id) => Locked(() => { store.ArchiveCollection(id); return null; }));
test.MapPost("/folders/{id}/share", (string id, TestShare b) => Locked(() => { store.ShareFolder(id, b.UserId, b.Share ?? true); return null; }));
test.MapGet("/totp", (string secret, long? time) => Totp.Decode(secret ?? "") == null
    ? Results.BadRequest() : Results.Json(new { code = Totp.Code(secret, time ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()) }));

app.Run();

IResult Api(HttpContext ctx, Func<User, object> f, bool anyStatus = false) =>
    Locked(() => f(store.Caller(ctx.Request.Headers.Authorization, anyStatus)));

IResult Do(HttpContext ctx, Action<User> a) => Api(ctx, u => { a(u); return null; });

IResult Locked(Func<object> f)
{
    lock (store)
    {
        try
        {
            var r = f();
            return r as IResult ?? (r == null ? Results.NoContent() : Results.Json(r));
        }
        catch (ApiError e) { return e.ToResult(); }
    }
}

static string Q(HttpContext ctx, string name) => Str(ctx.Request.Query[name]);
static string Str(Microsoft.Extensions.Primitives.StringValues v) => string.IsNullOrEmpty(v) ? null : v.ToString();
static long? L(HttpContext ctx, string name) => long.TryParse(Q(ctx, name), out var v) ? v : null;
static bool? B(HttpContext ctx, string name) => bool.TryParse(Q(ctx, name), out var v) ? v : null;

static async Task<(IFormCollection, byte[], string)> ReadUpload(HttpContext ctx)
{
    if (!ctx.Request.HasFormContentType) return (null, null, null);
    var form = await ctx.Request.ReadFormAsync();
    var file = form.Files["file"];
    if (file == null) return (form, null, null);
    using var ms = new MemoryStream();
    await file.CopyToAsync(ms);
    return (form, ms.ToArray(), file.FileName);
}

static string UpdateFile(string version, string arch) => $"DesktopClientUpdate-{version}-{arch}.exe";
static byte[] UpdateBytes(string version, string arch) => Encoding.UTF8.GetBytes($"Stand-in update {version} ({arch})\n");

static X509Certificate2 MakeCertificate()
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    request.CertificateExtensions.Add(san.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1")], false));
    using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}

/// <summary>A square PNG of one colour taken from the content's hash: a real image that differs per content.</summary>
static byte[] Png(int size, byte[] hash)
{
    var raw = new byte[size * (1 + size * 3)];
    for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
            Array.Copy(hash, 0, raw, y * (1 + size * 3) + 1 + x * 3, 3);
    using var zipped = new MemoryStream();
    using (var z = new System.IO.Compression.ZLibStream(zipped, System.IO.Compression.CompressionLevel.Optimal)) z.Write(raw);
    var png = new MemoryStream();
    png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
    void Chunk(string type, byte[] data)
    {
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(BigEndian((uint)data.Length)); png.Write(body); png.Write(BigEndian(Crc32(body)));
    }
    Chunk("IHDR", [.. BigEndian((uint)size), .. BigEndian((uint)size), 8, 2, 0, 0, 0]);
    Chunk("IDAT", zipped.ToArray());
    Chunk("IEND", []);
    return png.ToArray();
}

static byte[] BigEndian(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

static uint Crc32(byte[] data)
{
    uint c = 0xFFFFFFFF;
    foreach (var b in data)
    {
        c ^= b;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
    }
    return ~c;
}

record NameBody(string Name);
record FilenameBody(string Filename);
record FolderBody(string Name, string Collection, string Parent);
record ParentBody(string Parent, string Collection);
record TestUser(string Email, string Password, string TotpSecret, string Tenant, string Role, string FirstName, string LastName, bool DefaultTenant);
record TestUserChange(string Role, string Status, string FirstName, string LastName);
record TestTenantChange(string Name, string Status, bool? Expired, bool? Unarchiving, LinkRules LinkRules);
record TestUserRef(string UserId);
record TestShare(string UserId, bool OptIn, bool? Share);

partial class Program
{
    static readonly HashSet<string> Previewable =
        [".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".odt", ".ods", ".odp", ".rtf", ".txt", ".csv", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff"];
}
