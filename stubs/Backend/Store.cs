// Stand-in for the document backend, which can't be had (see Program.cs): the in-memory state
// (logins, tenants, users, tokens, collections, folders, documents with versions, links, the
// timeline) and the rules the routes apply to it. Callers hold the lock on the store.
using System.Security.Cryptography;

namespace Backend;

/// <summary>An error answer: {"code","message","data"} with an HTTP status.</summary>
public sealed class ApiError(int status, string message, int? code = null, object data = null) : Exception(message)
{
    public int Status { get; } = status;
    public int? Code { get; } = code;
    public object Payload { get; } = data;

    public IResult ToResult() => Results.Json(new { code = Code, message = Message, data = Payload }, statusCode: Status);

    public static ApiError NotFound(string what) => new(404, what + " not found");
    public static ApiError Denied(string why = "permission denied") => new(403, why, Store.PERMISSION_DENIED);
}

public class Login { public string Email, Password, TotpSecret, DefaultTenantId; }
public class Tenant { public string Id, Name, Status = "active"; public bool Expired; public bool? Unarchiving; public LinkRules LinkRules; }
public record LinkRules(List<string> MandatoryFields, int MinLength, List<string> RequiredCharacters);
public class User { public string Id, Email, TenantId, FirstName, LastName, Role, Status = "active"; }
public class Collection
{
    public string Id, TenantId, Name, Owner, Link; public DateTime? ArchivedDate; public bool Auditing;
    public HashSet<string> Members = [], Invited = [];
}
public class Folder { public string Id, TenantId, Name, Collection, Parent, Owner, Link; public HashSet<string> SharedWith = []; }
public class DocVersion { public long Number; public string Filename, Uploader; public byte[] Content; public DateTime VersionDate, UploadDate; }
public class Document
{
    public string Id, TenantId, Owner, LockedBy, Link; public bool Trashed; public DateTime? DocumentDate;
    public List<DocVersion> Versions = []; public HashSet<string> Collections = [], Folders = []; public List<string> Locks = [];
    public DocVersion Current => Versions[^1];
}
public record AccessControl(string Password, DateTime? ExpiryDate, bool ViewOnly, int? MaxDownloads);
public class Link { public string Id, TenantId, Kind, TargetId; public AccessControl AccessControl; }
public class Event { public string Id, TenantId, Type, Creator; public DateTime Timestamp; public Dictionary<string, object> Details; public HashSet<string> Audience; }

public class Store
{
    public const int PERMISSION_DENIED = 300, REQUIRE_LOCK = 301, REQUIRE_ARCHIVED = 302, COLLECTION_NOT_EMPTY_OR_ARCHIVED = 309,
        FOLDER_LIMIT_REACHED = 310, FOLDER_DEPTH_LIMIT_REACHED = 311, LINK_SETTINGS_VIOLATED = 322;
    const int MaxFoldersPerTenant = 10000, MaxFolderDepth = 20;
    public const string LOCK = "create-new-version";
    static readonly char[] InvalidNameChars = "\\/:*?\"<>|".ToCharArray();

    public readonly Dictionary<string, Login> Logins = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Tenant> Tenants = [];
    public readonly Dictionary<string, User> Users = [];
    public readonly Dictionary<string, string> AccessTokens = [], RefreshTokens = [];
    public readonly Dictionary<string, Collection> Collections = [];
    public readonly Dictionary<string, Folder> Folders = [];
    public readonly Dictionary<string, Document> Documents = [];
    public readonly Dictionary<string, Link> Links = [];
    public readonly List<Event> Events = [];
    int seq;

    string NewId(string prefix) => prefix + (++seq);
    public static DateTime Now() { var t = DateTime.UtcNow; return new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc); }
    public static string Random() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');

    // ---- logins, tenants, users, tokens ----

    public Tenant TenantByIdOrName(string idOrName, bool create)
    {
        var t = Tenants.GetValueOrDefault(idOrName) ?? Tenants.Values.FirstOrDefault(x => x.Name == idOrName);
        if (t == null && create) { t = new Tenant { Id = NewId("t"), Name = idOrName }; Tenants[t.Id] = t; }
        return t ?? throw ApiError.NotFound("tenant");
    }

    /// <summary>Creates the login (or updates its password/secret) and its user in the tenant (created by name if new).</summary>
    public User AddUser(string email, string password, string totpSecret, string tenant, string role, string firstName = null, string lastName = null)
    {
        if (string.IsNullOrWhiteSpace(email)) throw new ApiError(400, "email required");
        if (!string.IsNullOrEmpty(totpSecret) && Totp.Decode(totpSecret) == null) throw new ApiError(400, "totp secret is not base32");
        if (!Logins.TryGetValue(email, out var login))
        {
            if (string.IsNullOrEmpty(password)) throw new ApiError(400, "password required");
            Logins[email] = login = new Login { Email = email };
        }
        if (!string.IsNullOrEmpty(password)) login.Password = password;
        if (totpSecret != null) login.TotpSecret = totpSecret == "" ? null : totpSecret;
        var t = TenantByIdOrName(tenant ?? "Default", true);
        var user = Users.Values.FirstOrDefault(x => x.TenantId == t.Id && x.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
        if (user == null)
        {
            var name = email.Split('@')[0];
            user = new User { Id = NewId("u"), Email = email, TenantId = t.Id, FirstName = firstName ?? name, LastName = lastName ?? "",
                Role = role ?? (Users.Values.Any(x => x.TenantId == t.Id) ? "user" : "owner") };
            Users[user.Id] = user;
        }
        else
        {
            if (role != null) user.Role = role;
            if (firstName != null) user.FirstName = firstName;
            if (lastName != null) user.LastName = lastName;
        }
        return user;
    }

    public IEnumerable<User> UsersOfLogin(string email) =>
        Users.Values.Where(x => x.Email.Equals(email, StringComparison.OrdinalIgnoreCase) && x.Status != "deleted");

    public User DefaultUserOfLogin(Login login)
    {
        var users = UsersOfLogin(login.Email).ToList();
        return users.FirstOrDefault(x => x.TenantId == login.DefaultTenantId) ?? users.FirstOrDefault();
    }

    public object IssueToken(User user)
    {
        var access = Random(); var refresh = Random();
        AccessTokens[access] = user.Id; RefreshTokens[refresh] = user.Id;
        // Tokens do not expire while the server runs (the client has no refresh).
        return new Dictionary<string, object> { ["access_token"] = access, ["token_type"] = "bearer", ["refresh_token"] = refresh, ["expires_in"] = 3600 };
    }

    public User UserOfToken(string authorization)
    {
        if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) throw new ApiError(401, "bearer token required");
        if (!AccessTokens.TryGetValue(authorization[7..].Trim(), out var id) || Users[id].Status == "deleted") throw new ApiError(401, "invalid token");
        return Users[id];
    }

    /// <summary>The caller of a data route: blocked users and users of an inactive or expired tenant are refused.</summary>
    public User Caller(string authorization, bool anyStatus)
    {
        var u = UserOfToken(authorization);
        var t = Tenants[u.TenantId];
        if (!anyStatus && (u.Status != "active" || t.Status != "active" || t.Expired)) throw ApiError.Denied("user or tenant is not active");
        return u;
    }

    public object UserJson(User u) => new { id = u.Id, email = u.Email, tenantId = u.TenantId, firstName = u.FirstName, lastName = u.LastName, role = u.Role, status = u.Status };

    public object TenantsJson(User u)
    {
        var login = Logins[u.Email];
        var users = UsersOfLogin(u.Email).ToList();
        return new
        {
            tenants = users.Select(x => Tenants[x.TenantId]).Select(t => new { id = t.Id, name = t.Name, status = t.Status, expired = t.Expired, user = UserJson(users.First(x => x.TenantId == t.Id)) }),
            defaultTenantId = users.Any(x => x.TenantId == login.DefaultTenantId) ? login.DefaultTenantId : null
        };
    }

    static void Write(User u) { if (u.Role == "guest") throw ApiError.Denied("guests may not change anything"); }
    static bool IsAdmin(User u) => u.Role is "owner" or "admin";
    IEnumerable<User> TenantUsers(string tenantId) => Users.Values.Where(x => x.TenantId == tenantId && x.Status != "deleted");

    // ---- timeline ----

    void Emit(User creator, string type, Dictionary<string, object> details, IEnumerable<string> audience)
    {
        Events.Add(new Event { Id = (Events.Count + 1).ToString("D10"), TenantId = creator.TenantId, Type = type, Creator = creator.Id, Timestamp = Now(),
            Details = details, Audience = [.. audience] });
    }

    static Dictionary<string, object> D(params (string Key, object Value)[] pairs) => pairs.ToDictionary(p => p.Key, p => p.Value);

    object EntryJson(User u, Event e) => new { id = e.Id, userId = u.Id, type = e.Type, creator = e.Creator, timestamp = e.Timestamp, details = e.Details };

    IEnumerable<Event> EventsOf(User u, string types)
    {
        var set = Split(types);
        return Events.Where(e => e.Audience.Contains(u.Id) && (set.Count == 0 || set.Contains(e.Type)));
    }

    public object Scroll(User u, string after, string types, int rows) =>
        new { entries = EventsOf(u, types).Where(e => string.IsNullOrEmpty(after) || string.CompareOrdinal(e.Id, after) > 0).Take(rows <= 0 ? 100 : rows).Select(e => EntryJson(u, e)) };

    public object TimelineEvents(User u, DateTime? from, int offset, int limit, string types) =>
        new { entries = EventsOf(u, types).Where(e => from == null || e.Timestamp >= from).Reverse().Skip(offset).Take(limit <= 0 ? 100 : limit).Select(e => EntryJson(u, e)) };

    public static List<string> Split(string list) => string.IsNullOrEmpty(list) ? [] : [.. list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];

    // ---- visibility ----

    static bool Joined(User u, Collection c) => c.TenantId == u.TenantId && (c.Owner == u.Id || c.Members.Contains(u.Id));
    static bool Sees(User u, Collection c) => Joined(u, c) || (c.TenantId == u.TenantId && c.Invited.Contains(u.Id));

    IEnumerable<Folder> Chain(Folder f) { for (var x = f; x != null; x = x.Parent == null ? null : Folders.GetValueOrDefault(x.Parent)) yield return x; }

    bool Sees(User u, Folder f) => f.TenantId == u.TenantId && (f.Collection != null
        ? Joined(u, Collections[f.Collection])
        : Chain(f).Any(x => x.Owner == u.Id || x.SharedWith.Contains(u.Id)));

    bool Sees(User u, Document d) => !d.Trashed && d.TenantId == u.TenantId &&
        (d.Owner == u.Id || d.Collections.Any(c => Joined(u, Collections[c])) || d.Folders.Any(f => Sees(u, Folders[f])));

    HashSet<string> Viewers(string tenantId, Func<User, bool> sees) => [.. TenantUsers(tenantId).Where(sees).Select(x => x.Id)];
    HashSet<string> Viewers(Collection c) => Viewers(c.TenantId, x => Sees(x, c));
    HashSet<string> Viewers(Folder f) => Viewers(f.TenantId, x => Sees(x, f));
    HashSet<string> Viewers(Document d) => Viewers(d.TenantId, x => Sees(x, d));

    public Collection Col(User u, string id, bool joined = true) =>
        Collections.TryGetValue(id ?? "", out var c) && (joined ? Joined(u, c) : Sees(u, c)) ? c : throw ApiError.NotFound("collection");
    public Folder Fol(User u, string id) => Folders.TryGetValue(id ?? "", out var f) && Sees(u, f) ? f : throw ApiError.NotFound("folder");
    public Document Doc(User u, string id) => Documents.TryGetValue(id ?? "", out var d) && Sees(u, d) ? d : throw ApiError.NotFound("document");

    DateTime? Archived(Document d) => d.Collections.Select(c => Collections[c].ArchivedDate).Where(x => x != null).Min();

    static void NotArchived(Collection c, int code = REQUIRE_ARCHIVED) { if (c?.ArchivedDate != null) throw new ApiError(403, "collection is archived", code); }

    /// <summary>Refuses changes by guests, to archived documents and to documents locked by another user.</summary>
    void Writable(User u, Document d, bool anyLock = false)
    {
        Write(u);
        if (Archived(d) != null) throw new ApiError(403, "document is archived", REQUIRE_ARCHIVED);
        if (!anyLock && d.LockedBy != null && d.LockedBy != u.Id) throw new ApiError(403, "document is locked by another user", REQUIRE_LOCK);
    }

    // ---- collections ----

    public object ColJson(User u, Collection c) => new
    {
        id = c.Id, name = c.Name, link = c.Link, shared = c.Members.Count + c.Invited.Count > 0, hasFolders = Folders.Values.Any(f => f.Collection == c.Id),
        isIntelligent = false, auditing = c.Auditing, needToOptIn = !Joined(u, c), archivedDate = c.ArchivedDate
    };

    IEnumerable<Collection> CollectionsOf(User u, string ids, bool? includeNotJoined)
    {
        var set = Split(ids);
        return Collections.Values.Where(c => (includeNotJoined == false ? Joined(u, c) : Sees(u, c)) && (set.Count == 0 || set.Contains(c.Id)));
    }

    public object ListCollections(User u, string ids, bool? includeNotJoined) => new { collections = CollectionsOf(u, ids, includeNotJoined).Select(c => ColJson(u, c)) };
    public object CollectionIds(User u, bool? includeNotJoined) => CollectionsOf(u, null, includeNotJoined).Select(c => c.Id);

    public object CreateCollection(User u, string name)
    {
        Write(u);
        if (string.IsNullOrWhiteSpace(name)) throw new ApiError(400, "name required");
        var c = new Collection { Id = NewId("c"), TenantId = u.TenantId, Name = name, Owner = u.Id };
        Collections[c.Id] = c;
        Emit(u, "collection-created", D(("collection", c.Id), ("name", name)), Viewers(c));
        return new { id = c.Id };
    }

    static void OwnerOf(User u, Collection c) { Write(u); if (c.Owner != u.Id && !IsAdmin(u)) throw ApiError.Denied("only the owner may do this"); }

    public void RenameCollection(User u, string id, string name)
    {
        var c = Col(u, id);
        OwnerOf(u, c); NotArchived(c);
        if (string.IsNullOrWhiteSpace(name)) throw new ApiError(400, "name required");
        c.Name = name;
        Emit(u, "collection-renamed", D(("collection", c.Id), ("name", name)), Viewers(c));
    }

    IEnumerable<Document> DocsIn(Collection c) => Documents.Values.Where(d => !d.Trashed && d.Collections.Contains(c.Id));

    public void DeleteCollection(User u, string id)
    {
        var c = Col(u, id);
        OwnerOf(u, c); NotArchived(c, COLLECTION_NOT_EMPTY_OR_ARCHIVED);
        if (DocsIn(c).Any() || Folders.Values.Any(f => f.Collection == c.Id)) throw new ApiError(403, "collection must be empty", COLLECTION_NOT_EMPTY_OR_ARCHIVED);
        RemoveCollection(u, c);
    }

    void RemoveCollection(User u, Collection c)
    {
        var viewers = Viewers(c);
        if (c.Link != null) Links.Remove(c.Link);
        Collections.Remove(c.Id);
        Emit(u, "collection-deleted", D(("collection", c.Id)), viewers);
    }

    /// <summary>Trashes the documents the user may delete and deletes the folders left empty; the collection goes when nothing stayed.</summary>
    public object EraseCollection(User u, string id)
    {
        var c = Col(u, id);
        OwnerOf(u, c); NotArchived(c, COLLECTION_NOT_EMPTY_OR_ARCHIVED);
        var (docs, folders) = Erase(u, DocsIn(c).ToList(), Folders.Values.Where(f => f.Collection == c.Id).ToList());
        if (docs.Count == 0) RemoveCollection(u, c);
        return new { documentsRemainedInCollection = docs, foldersRemainedCollection = folders };
    }

    (List<string>, List<string>) Erase(User u, List<Document> docs, List<Folder> folders)
    {
        var remained = new List<string>();
        foreach (var d in docs)
        {
            if (CanDelete(u, d)) TrashDocument(u, d); else remained.Add(d.Id);
        }
        var keep = new HashSet<string>(remained.SelectMany(id => Documents[id].Folders).SelectMany(f => Chain(Folders[f])).Select(f => f.Id));
        foreach (var f in folders.Where(f => !keep.Contains(f.Id)).OrderByDescending(f => Chain(f).Count())) RemoveFolder(u, f);
        return (remained, folders.Where(f => keep.Contains(f.Id)).Select(f => f.Id).ToList());
    }

    public object AddToCollection(User u, string id, string docId)
    {
        var c = Col(u, id); var d = Doc(u, docId);
        Write(u); NotArchived(c);
        AddDocToCollection(u, d, c);
        return new { hasFailedDocuments = false };
    }

    void AddDocToCollection(User u, Document d, Collection c)
    {
        var before = Viewers(d);
        if (d.Collections.Add(c.Id)) Emit(u, "document-added-to-collection", D(("document-id", d.Id), ("collection", c.Id)), [.. before, .. Viewers(d)]);
    }

    public object RemoveFromCollection(User u, string id, string docId)
    {
        var c = Col(u, id); var d = Doc(u, docId);
        Writable(u, d);
        RemoveDocFromCollection(u, d, c);
        return new { hasFailedDocuments = false };
    }

    void RemoveDocFromCollection(User u, Document d, Collection c)
    {
        var before = Viewers(d);
        if (!d.Collections.Remove(c.Id)) return;
        d.Folders.RemoveWhere(f => Folders[f].Collection == c.Id);
        Emit(u, "document-removed-from-collection", D(("document-id", d.Id), ("collection", c.Id)), before);
    }

    // ---- folders ----

    List<string> FolderUsers(Folder f) => f.Collection != null
        ? [Collections[f.Collection].Owner, .. Collections[f.Collection].Members]
        : [.. Chain(f).SelectMany(x => x.SharedWith.Prepend(x.Owner)).Distinct()];

    public object FolderJson(User u, Folder f)
    {
        var path = Chain(f).Skip(1).Reverse().Select(x => x.Id).ToList();
        var users = FolderUsers(f);
        return new
        {
            id = f.Id, name = f.Name, collection = f.Collection, parent = f.Parent ?? "none", link = f.Link, shared = users.Count > 1,
            hasSubfolders = Folders.Values.Any(x => x.Parent == f.Id && Sees(u, x)), path, users, permittedUsers = users
        };
    }

    IEnumerable<Folder> Children(User u, string collection, string parent) =>
        Folders.Values.Where(f => f.TenantId == u.TenantId && f.Parent == parent && (parent != null || f.Collection == collection) && Sees(u, f));

    public object ListFolders(User u, IQueryCollection q)
    {
        string collection = q["collection"], folder = q["folder"], backendId = q["backendId"], path = q["path"], ids = q["ids"];
        IEnumerable<Folder> result;
        Folder parent = folder is null or "none" ? null : Fol(u, folder);
        if (collection != null) Col(u, collection, false);
        if (!string.IsNullOrEmpty(ids)) result = Split(ids).Where(Folders.ContainsKey).Select(id => Folders[id]).Where(f => Sees(u, f));
        else if (backendId != null) result = Folders.TryGetValue(backendId, out var f) && Sees(u, f) ? [f] : [];
        else if (path != null)
        {
            var current = parent;
            foreach (var name in path.Split('\\', '/').Where(s => s.Length > 0))
            {
                current = Children(u, current?.Collection ?? collection, current?.Id).FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (current == null) break;
            }
            result = current == null || current == parent ? [] : [current];
        }
        else if (folder != null || collection != null) result = Children(u, collection, parent?.Id);
        else
        {
            bool ip = q["includePrivate"] == "true", ic = q["inCollections"] == "true";
            result = Folders.Values.Where(f => Sees(u, f));
            if (ip && !ic) result = result.Where(f => f.Collection == null);
            if (ic && !ip) result = result.Where(f => f.Collection != null);
            if (q["topLevel"] == "true") result = result.Where(f => f.Parent == null || !Sees(u, Folders[f.Parent]));
            if (q["shared"] == "true") result = result.Where(f => FolderUsers(f).Count > 1);
        }
        return new { folders = result.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => FolderJson(u, f)).ToList() };
    }

    void CheckName(User u, string name, string collection, string parent, string self)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(InvalidNameChars) >= 0 || name.Trim() != name || name.EndsWith('.')) throw new ApiError(400, "invalid folder name");
        if (Folders.Values.Any(f => f.Id != self && f.TenantId == u.TenantId && f.Parent == parent && (parent != null || f.Collection == collection) &&
            (f.Collection != null || f.Owner == u.Id) && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError(409, "a folder with this name exists");
    }

    public object CreateFolder(User u, string name, string collection, string parentId)
    {
        Write(u);
        var parent = string.IsNullOrEmpty(parentId) || parentId == "none" ? null : Fol(u, parentId);
        var c = parent != null ? (parent.Collection == null ? null : Collections[parent.Collection]) : collection == null ? null : Col(u, collection);
        NotArchived(c);
        CheckName(u, name, c?.Id, parent?.Id, null);
        if (Folders.Values.Count(f => f.TenantId == u.TenantId) >= MaxFoldersPerTenant) throw new ApiError(403, "folder limit reached", FOLDER_LIMIT_REACHED);
        if (parent != null && Chain(parent).Count() >= MaxFolderDepth) throw new ApiError(403, "folder depth limit reached", FOLDER_DEPTH_LIMIT_REACHED);
        var f = new Folder { Id = NewId("f"), TenantId = u.TenantId, Name = name, Collection = c?.Id, Parent = parent?.Id, Owner = u.Id };
        Folders[f.Id] = f;
        Emit(u, "folder-created", D(("folder", f.Id), ("collection", f.Collection), ("parent", f.Parent ?? "none"), ("name", f.Name)), Viewers(f));
        return new { id = f.Id };
    }

    void FolderWritable(User u, Folder f, int archivedCode = REQUIRE_ARCHIVED)
    {
        Write(u);
        NotArchived(f.Collection == null ? null : Collections[f.Collection], archivedCode);
        if (f.Collection == null && f.Owner != u.Id && !Chain(f).Any(x => x.SharedWith.Contains(u.Id))) throw ApiError.Denied();
    }

    public void RenameFolder(User u, string id, string name)
    {
        var f = Fol(u, id);
        FolderWritable(u, f);
        CheckName(u, name, f.Collection, f.Parent, f.Id);
        f.Name = name;
        Emit(u, "folder-renamed", D(("folder", f.Id), ("collection", f.Collection), ("name", name)), Viewers(f));
    }

    public void MoveFolder(User u, string id, string parentId, string collection)
    {
        var f = Fol(u, id);
        FolderWritable(u, f);
        var parent = string.IsNullOrEmpty(parentId) || parentId == "none" ? null : Fol(u, parentId);
        var c = parent != null ? (parent.Collection == null ? null : Collections[parent.Collection]) : collection == null ? null : Col(u, collection);
        NotArchived(c);
        if (parent != null && Chain(parent).Contains(f)) throw new ApiError(400, "a folder cannot move into itself");
        CheckName(u, f.Name, c?.Id, parent?.Id, f.Id);
        var subtree = Folders.Values.Where(x => Chain(x).Contains(f)).ToList();
        if (parent != null && Chain(parent).Count() + subtree.Max(x => Chain(x).TakeWhile(y => y != f).Count() + 1) > MaxFolderDepth)
            throw new ApiError(403, "folder depth limit reached", FOLDER_DEPTH_LIMIT_REACHED);
        var before = Viewers(f);
        var oldCollection = f.Collection;
        f.Parent = parent?.Id;
        foreach (var x in subtree) x.Collection = c?.Id;
        if (oldCollection != c?.Id)
        {
            // The documents of the moved folders go along into the new collection.
            var ids = subtree.Select(x => x.Id).ToHashSet();
            foreach (var d in Documents.Values.Where(d => d.Folders.Overlaps(ids)))
            {
                if (oldCollection != null && !d.Folders.Any(x => !ids.Contains(x) && Folders[x].Collection == oldCollection)) d.Collections.Remove(oldCollection);
                if (c != null) d.Collections.Add(c.Id);
            }
        }
        Emit(u, "folder-moved", D(("folder", f.Id), ("parent", f.Parent ?? "none"), ("collection", f.Collection)), [.. before, .. Viewers(f)]);
    }

    public void DeleteFolder(User u, string id)
    {
        var f = Fol(u, id);
        FolderWritable(u, f, COLLECTION_NOT_EMPTY_OR_ARCHIVED);
        foreach (var x in Folders.Values.Where(x => Chain(x).Contains(f)).OrderByDescending(x => Chain(x).Count()).ToList()) RemoveFolder(u, x);
    }

    /// <summary>Removes one folder; its documents leave it and stay in the collection.</summary>
    void RemoveFolder(User u, Folder f)
    {
        var viewers = Viewers(f);
        foreach (var d in Documents.Values.Where(d => d.Folders.Contains(f.Id))) d.Folders.Remove(f.Id);
        if (f.Link != null) Links.Remove(f.Link);
        Folders.Remove(f.Id);
        Emit(u, "folder-deleted", D(("folder", f.Id), ("collection", f.Collection)), viewers);
    }

    public object EraseFolder(User u, string id)
    {
        var f = Fol(u, id);
        FolderWritable(u, f, COLLECTION_NOT_EMPTY_OR_ARCHIVED);
        var folders = Folders.Values.Where(x => Chain(x).Contains(f)).ToList();
        var ids = folders.Select(x => x.Id).ToHashSet();
        var (docs, remained) = Erase(u, Documents.Values.Where(d => !d.Trashed && d.Folders.Overlaps(ids)).ToList(), folders);
        return new { documentsRemainedInCollection = docs, foldersRemainedCollection = remained };
    }

    public void FolderAddDocument(User u, string id, string docId)
    {
        var f = Fol(u, id); var d = Doc(u, docId);
        Writable(u, d); FolderWritable(u, f);
        AddDocToFolder(u, d, f);
    }

    void AddDocToFolder(User u, Document d, Folder f)
    {
        if (f.Collection != null) AddDocToCollection(u, d, Collections[f.Collection]);
        var before = Viewers(d);
        if (d.Folders.Add(f.Id)) Emit(u, "document-added-to-folder", D(("document-id", d.Id), ("folder", f.Id), ("collection", f.Collection)), [.. before, .. Viewers(d)]);
    }

    public void FolderRemoveDocument(User u, string id, string docId, bool keepInCollection)
    {
        var f = Fol(u, id); var d = Doc(u, docId);
        Writable(u, d); FolderWritable(u, f);
        RemoveDocFromFolder(u, d, f);
        if (!keepInCollection && f.Collection != null && !d.Folders.Any(x => Folders[x].Collection == f.Collection))
            RemoveDocFromCollection(u, d, Collections[f.Collection]);
    }

    void RemoveDocFromFolder(User u, Document d, Folder f)
    {
        var before = Viewers(d);
        if (d.Folders.Remove(f.Id)) Emit(u, "document-removed-from-folder", D(("document-id", d.Id), ("folder", f.Id), ("collection", f.Collection)), [.. before, .. Viewers(d)]);
    }

    // ---- documents ----

    public object DocJson(User u, Document d, long? version = null)
    {
        var v = version == null ? d.Current : d.Versions.FirstOrDefault(x => x.Number == version) ?? throw ApiError.NotFound("version");
        return new
        {
            id = d.Id, filename = v.Filename, owner = d.Owner, uploader = v.Uploader, version = v.Number, versionDate = v.VersionDate, documentDate = d.DocumentDate,
            uploadDate = v.UploadDate, size = v.Content.LongLength, archivedDate = Archived(d), locks = d.Locks, lockedBy = d.LockedBy,
            collections = new { visible = d.Collections.Where(c => Joined(u, Collections[c])).ToList() },
            folders = d.Folders.Where(f => Sees(u, Folders[f])).ToList(), link = d.Link
        };
    }

    public DocVersion Version(User u, string id, long? version)
    {
        var d = Doc(u, id);
        return version == null ? d.Current : d.Versions.FirstOrDefault(x => x.Number == version) ?? throw ApiError.NotFound("version");
    }

    public object ListDocuments(User u, IQueryCollection q)
    {
        string collection = q["collection"], folder = q["folder"];
        var ids = Split(q["ids"]);
        var docs = Documents.Values.Where(d => Sees(u, d));
        if (collection != null) { var c = Col(u, collection, false); docs = docs.Where(d => d.Collections.Contains(c.Id)); }
        if (ids.Count > 0) docs = docs.Where(d => ids.Contains(d.Id));
        if (folder == "none") docs = docs.Where(d => !d.Folders.Any(f => collection == null || Folders[f].Collection == collection));
        else if (folder != null) { var f = Fol(u, folder); docs = docs.Where(d => d.Folders.Contains(f.Id)); }
        if (DateTime.TryParse(q["changedTo"], null, System.Globalization.DateTimeStyles.AdjustToUniversal, out var changedTo))
            docs = docs.Where(d => d.Current.VersionDate >= changedTo);
        var list = docs.OrderBy(d => d.Current.VersionDate).ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
        int.TryParse(q["offset"], out var offset); if (!int.TryParse(q["limit"], out var limit) || limit <= 0) limit = 500;
        return new { documents = list.Skip(offset).Take(limit).Select(d => DocJson(u, d)).ToList(), hits = list.Count };
    }

    public record SearchRequest(SearchQuery Query, int Offset, int Rows, SearchSort Sort, SearchFilter Filter, List<SearchNamed> Named);
    public record SearchQuery(string Text);
    public record SearchSort(string Field, string Order);
    public record SearchFilter(List<string> Filenames, List<string> Collections, SearchFolders Folders);
    public record SearchFolders(List<string> Ids, bool Deep);
    public record SearchNamed(string Name, System.Text.Json.JsonElement? Params);

    public object Search(User u, SearchRequest r)
    {
        var docs = Documents.Values.Where(d => Sees(u, d));
        var named = r.Named?.Select(n => n.Name).ToHashSet() ?? [];
        if (!string.IsNullOrEmpty(r.Query?.Text)) docs = docs.Where(d => d.Current.Filename.Contains(r.Query.Text, StringComparison.OrdinalIgnoreCase));
        if (r.Filter?.Filenames is { Count: > 0 } names)
        {
            var cmp = named.Contains("filename-ignore-case") ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
            docs = docs.Where(d => names.Contains(d.Current.Filename, cmp));
        }
        if (r.Filter?.Collections is { Count: > 0 } cols) docs = docs.Where(d => d.Collections.Overlaps(cols));
        if (r.Filter?.Folders?.Ids is { Count: > 0 } fids)
            docs = docs.Where(d => d.Folders.Any(f => r.Filter.Folders.Deep ? Chain(Folders[f]).Any(x => fids.Contains(x.Id)) : fids.Contains(f)));
        if (named.Contains("not-in-folder")) docs = docs.Where(d => d.Folders.Count == 0);
        bool desc = r.Sort?.Order == "desc";
        var list = (r.Sort?.Field == "version-date"
            ? (desc ? docs.OrderByDescending(d => d.Current.VersionDate) : docs.OrderBy(d => d.Current.VersionDate))
            : (desc ? docs.OrderByDescending(d => d.Current.Filename, StringComparer.OrdinalIgnoreCase) : docs.OrderBy(d => d.Current.Filename, StringComparer.OrdinalIgnoreCase)))
            .ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
        return new { documents = list.Skip(Math.Max(0, r.Offset)).Take(r.Rows <= 0 ? int.MaxValue : r.Rows).Select(d => DocJson(u, d)).ToList(), hits = list.Count };
    }

    static void CheckFilename(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(['/', '\\']) >= 0) throw new ApiError(400, "invalid file name");
    }

    public object Upload(User u, string filename, byte[] content, DateTime? versionDate, List<string> collections, List<string> folders, bool partialFolders)
    {
        Write(u); CheckFilename(filename);
        var cols = collections.Select(id => Col(u, id)).ToList();
        cols.ForEach(c => NotArchived(c));
        var failed = new List<string>(); var fols = new List<Folder>();
        foreach (var id in folders)
        {
            try { var f = Fol(u, id); FolderWritable(u, f); fols.Add(f); }
            catch (ApiError) when (partialFolders) { failed.Add(id); }
        }
        var now = Now();
        var d = new Document { Id = NewId("d"), TenantId = u.TenantId, Owner = u.Id };
        d.Versions.Add(new DocVersion { Number = 1, Filename = filename, Uploader = u.Id, Content = content, VersionDate = versionDate ?? now, UploadDate = now });
        Documents[d.Id] = d;
        cols.ForEach(c => AddDocToCollection(u, d, c));
        fols.ForEach(f => AddDocToFolder(u, d, f));
        return new { id = d.Id, version = 1, hasFailedFolders = failed.Count > 0, uploadActions = new { addToFolder = new { failed } } };
    }

    DocVersion AddVersion(User u, Document d, string filename, byte[] content)
    {
        var now = Now();
        var v = new DocVersion { Number = d.Current.Number + 1, Filename = filename, Uploader = u.Id, Content = content, VersionDate = now, UploadDate = now };
        d.Versions.Add(v);
        return v;
    }

    public object NewVersion(User u, string id, string filename, byte[] content)
    {
        var d = Doc(u, id);
        Writable(u, d);
        filename = string.IsNullOrEmpty(filename) ? d.Current.Filename : filename;
        CheckFilename(filename);
        var v = AddVersion(u, d, filename, content);
        Emit(u, "document-new-version-uploaded", D(("document-id", d.Id)), Viewers(d));
        return new { version = v.Number };
    }

    public object Rename(User u, string id, string filename)
    {
        var d = Doc(u, id);
        Writable(u, d); CheckFilename(filename);
        if (d.Current.Filename == filename) throw new ApiError(409, "the name is unchanged");
        var v = AddVersion(u, d, filename, d.Current.Content);
        Emit(u, "document-renamed", D(("document-id", d.Id), ("name", filename)), Viewers(d));
        return new { version = v.Number };
    }

    bool CanDelete(User u, Document d) => u.Role != "guest" && (d.Owner == u.Id || IsAdmin(u)) && Archived(d) == null && (d.LockedBy == null || d.LockedBy == u.Id);

    public object Delete(User u, string id)
    {
        var d = Doc(u, id);
        Writable(u, d);
        if (!CanDelete(u, d)) throw ApiError.Denied("only the owner may delete");
        TrashDocument(u, d);
        return new { failedDocuments = new List<string>() };
    }

    void TrashDocument(User u, Document d)
    {
        var viewers = Viewers(d);
        d.Trashed = true;
        Emit(u, "document-deleted", D(("document-id", d.Id), ("trash", true)), viewers);
    }

    public void Lock(User u, string id, bool add)
    {
        var d = Doc(u, id);
        // Besides its holder, a user of the tenant's admin role may remove a lock.
        Writable(u, d, !add && u.Role == "admin");
        if (add == (d.LockedBy != null)) return;
        d.LockedBy = add ? u.Id : null;
        d.Locks = add ? [LOCK] : [];
        Emit(u, add ? "document-lock-added" : "document-lock-removed", D(("document-id", d.Id), ("lock", LOCK)), Viewers(d));
    }

    public record MoveRequest(List<string> Ids, string SourceCollection, string SourceFolder, string TargetCollection, string TargetFolder);

    public void Move(User u, MoveRequest r)
    {
        Write(u);
        var tf = r.TargetFolder == null ? null : Fol(u, r.TargetFolder);
        if (tf != null) FolderWritable(u, tf);
        var tc = tf != null ? (tf.Collection == null ? null : Collections[tf.Collection]) : r.TargetCollection == null ? null : Col(u, r.TargetCollection);
        if (tf != null && r.TargetCollection != null && r.TargetCollection != tf.Collection) throw new ApiError(400, "target folder is not in the target collection");
        NotArchived(tc);
        var sf = r.SourceFolder == null ? null : Fol(u, r.SourceFolder);
        var sc = r.SourceCollection == null ? null : Col(u, r.SourceCollection);
        var docs = (r.Ids ?? []).Select(id => Doc(u, id)).ToList();
        docs.ForEach(d => Writable(u, d));
        foreach (var d in docs)
        {
            if (sf != null && tf != null && sf.Collection == tf.Collection && d.Folders.Contains(sf.Id))
            {
                var before = Viewers(d);
                d.Folders.Remove(sf.Id); d.Folders.Add(tf.Id);
                Emit(u, "document-moved-to-folder", D(("document-id", d.Id), ("source-folder", sf.Id), ("target-folder", tf.Id), ("collection", tf.Collection)), [.. before, .. Viewers(d)]);
                continue;
            }
            if (sf != null) RemoveDocFromFolder(u, d, sf);
            if (sc != null && sc != tc) RemoveDocFromCollection(u, d, sc);
            if (tc != null) AddDocToCollection(u, d, tc);
            if (tf != null) AddDocToFolder(u, d, tf);
        }
    }

    // ---- links ----

    public object LinkJson(Link l, string baseUrl) => new { id = l.Id, web = baseUrl + "/l/" + l.Id, accessControl = l.AccessControl };

    public Link LinkOf(User u, string id)
    {
        if (!Links.TryGetValue(id ?? "", out var l) || l.TenantId != u.TenantId) throw ApiError.NotFound("link");
        _ = l.Kind switch { "document" => (object)Doc(u, l.TargetId), "collection" => Col(u, l.TargetId), _ => Fol(u, l.TargetId) };
        return l;
    }

    /// <summary>The tenant's link rules: a violation is 403 code 322 with the rules as kebab-case data.</summary>
    void CheckLinkRules(User u, AccessControl ac)
    {
        var rules = Tenants[u.TenantId].LinkRules;
        if (rules == null) return;
        var p = ac?.Password;
        bool ok = !(rules.MandatoryFields.Contains("password") && string.IsNullOrEmpty(p)) && !(rules.MandatoryFields.Contains("expiry-date") && ac?.ExpiryDate == null);
        if (!string.IsNullOrEmpty(p))
        {
            ok &= p.Length >= rules.MinLength;
            foreach (var kind in rules.RequiredCharacters)
                ok &= kind switch
                {
                    "uppercase" => p.Any(char.IsUpper), "lowercase" => p.Any(char.IsLower), "digit" => p.Any(char.IsDigit),
                    "special" => p.Any(ch => !char.IsLetterOrDigit(ch)), _ => true
                };
        }
        if (!ok)
            throw new ApiError(403, "link settings violate the tenant's rules", LINK_SETTINGS_VIOLATED, new Dictionary<string, object>
            {
                ["mandatory-fields"] = rules.MandatoryFields,
                ["password"] = new Dictionary<string, object> { ["min-length"] = rules.MinLength, ["required-characters"] = rules.RequiredCharacters }
            });
    }

    public object CreateLink(User u, string kind, string id, AccessControl ac)
    {
        Write(u); CheckLinkRules(u, ac);
        var l = new Link { Id = NewId("l"), TenantId = u.TenantId, Kind = kind, TargetId = id, AccessControl = ac ?? new AccessControl(null, null, false, null) };
        string old;
        switch (kind)
        {
            case "document": { var d = Doc(u, id); old = d.Link; d.Link = l.Id; break; }
            case "collection": { var c = Col(u, id); old = c.Link; c.Link = l.Id; break; }
            default: { var f = Fol(u, id); old = f.Link; f.Link = l.Id; break; }
        }
        if (old != null) Links.Remove(old);
        Links[l.Id] = l;
        return new { id = l.Id };
    }

    public void UpdateLink(User u, string id, AccessControl ac)
    {
        var l = LinkOf(u, id);
        Write(u); CheckLinkRules(u, ac);
        l.AccessControl = ac ?? new AccessControl(null, null, false, null);
    }

    public void DeleteLink(User u, string id)
    {
        var l = LinkOf(u, id);
        Write(u);
        Links.Remove(l.Id);
        foreach (var d in Documents.Values.Where(x => x.Link == id)) d.Link = null;
        foreach (var c in Collections.Values.Where(x => x.Link == id)) c.Link = null;
        foreach (var f in Folders.Values.Where(x => x.Link == id)) f.Link = null;
    }

    // ---- test-only changes made "by the server" ----

    public void ShareCollection(string id, string userId, bool optIn)
    {
        var c = Collections.GetValueOrDefault(id) ?? throw ApiError.NotFound("collection");
        var u = Users.GetValueOrDefault(userId) ?? throw ApiError.NotFound("user");
        if (u.TenantId != c.TenantId) throw new ApiError(400, "user is of another tenant");
        if (optIn) c.Invited.Add(u.Id); else { c.Invited.Remove(u.Id); c.Members.Add(u.Id); }
        Emit(Users[c.Owner], "collection-shared", D(("collection", c.Id)), Viewers(c));
    }

    public void JoinCollection(string id, string userId)
    {
        var c = Collections.GetValueOrDefault(id) ?? throw ApiError.NotFound("collection");
        if (!c.Invited.Remove(userId)) throw ApiError.NotFound("invitation");
        c.Members.Add(userId);
        Emit(Users[userId], "collection-opted-in", D(("collection", c.Id)), Viewers(c));
    }

    public void UnshareCollection(string id, string userId)
    {
        var c = Collections.GetValueOrDefault(id) ?? throw ApiError.NotFound("collection");
        var viewers = Viewers(c);
        c.Members.Remove(userId); c.Invited.Remove(userId);
        Emit(Users[c.Owner], "collection-unshared", D(("collection", c.Id)), viewers);
    }

    public void ArchiveCollection(string id)
    {
        var c = Collections.GetValueOrDefault(id) ?? throw ApiError.NotFound("collection");
        c.ArchivedDate = Now();
        Emit(Users[c.Owner], "collection-archived", D(("collection", c.Id)), Viewers(c));
    }

    public void ShareFolder(string id, string userId, bool share)
    {
        var f = Folders.GetValueOrDefault(id) ?? throw ApiError.NotFound("folder");
        if (f.Collection != null) throw new ApiError(400, "only private folders are shared one by one");
        var viewers = Viewers(f);
        if (share) f.SharedWith.Add(userId); else f.SharedWith.Remove(userId);
        Emit(Users[f.Owner], share ? "folder-shared" : "folder-unshared", D(("folder", f.Id)), [.. viewers, .. Viewers(f)]);
    }
}
