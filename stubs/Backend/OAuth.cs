// Stand-in for the document backend, which can't be had (see Program.cs): the OAuth login pages
// as ExtendedOAuthRestClient walks them (GET authorize -> login form; POST e-mail/password ->
// TOTP page or grant page; POST totp_value -> grant page; POST grant -> 302 to the redirect URI
// with a code), the token endpoint and the token swap between the tenant users of one login.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Backend;

public static class OAuth
{
    class Session { public string Email, RedirectUri; public bool PasswordOk, TotpOk; }

    static readonly Dictionary<string, Session> sessions = [];
    static readonly Dictionary<string, (string Email, string RedirectUri)> codes = [];

    public static void Map(WebApplication app, Store store)
    {
        var g = app.MapGroup("/oauth");
        foreach (var path in new[] { "/authorize", "/login" })
        {
            // Every GET opens a new login session (cookie "sid"); the page posts back to its own URL.
            g.MapGet(path, (HttpContext ctx) =>
            {
                var p = AuthParams(ctx.Request.Query["redirect_uri"], ctx.Request.Query["client_id"], ctx.Request.Query["response_type"]);
                if (p.Error != null) return Html(p.Error, 400);
                var sid = Store.Random();
                lock (store) sessions[sid] = new Session { RedirectUri = p.RedirectUri };
                ctx.Response.Headers.Append("Set-Cookie", $"sid={sid}; Path=/; HttpOnly");
                return Html(LoginPage(p, null));
            });
            g.MapPost(path, async (HttpContext ctx) =>
            {
                var form = await ctx.Request.ReadFormAsync();
                var p = AuthParams(form["redirect_uri"], form["client_id"], form["response_type"]);
                if (p.Error != null) return Html(p.Error, 400);
                lock (store) return Post(store, ctx, form, p);
            });
        }

        g.MapPost("/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            lock (store)
            {
                User user = null;
                // Codes and login sessions here are never expired. RFC 6749 requires an
                // authorization code to expire shortly after it is issued.
                if (form["grant_type"] == "authorization_code" && codes.Remove(form["code"].ToString(), out var grant) && grant.RedirectUri == form["redirect_uri"]
                    && store.Logins.TryGetValue(grant.Email, out var login))
                    user = store.DefaultUserOfLogin(login);
                else if (form["grant_type"] == "refresh_token" && store.RefreshTokens.Remove(form["refresh_token"].ToString(), out var userId))
                    user = store.Users[userId];
                if (user == null || user.Status == "deleted") return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_grant" }, statusCode: 400);
                return Results.Json(store.IssueToken(user));
            }
        });

        g.MapPost("/token/swap", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            lock (store)
            {
                try
                {
                    var u = store.UserOfToken(ctx.Request.Headers.Authorization);
                    var target = store.UsersOfLogin(u.Email).FirstOrDefault(x => x.Id == form["user_id"]) ?? throw ApiError.Denied("the user is not of this login");
                    return Results.Json(store.IssueToken(target));
                }
                catch (ApiError e) { return e.ToResult(); }
            }
        });
    }

    static IResult Post(Store store, HttpContext ctx, IFormCollection form, AuthParameters p)
    {
        var session = sessions.GetValueOrDefault(ctx.Request.Cookies["sid"] ?? "");
        if (session == null) return Html(LoginPage(p, "Your sign-in session has expired. Please sign in again."));
        var login = session.Email == null ? null : store.Logins.GetValueOrDefault(session.Email);

        if (form.ContainsKey("grant") || form.ContainsKey("deny"))
        {
            if (login == null || !session.PasswordOk || (login.TotpSecret != null && !session.TotpOk)) return Html("<p>Not signed in.</p>", 400);
            sessions.Remove(ctx.Request.Cookies["sid"]);
            string result;
            if (form.ContainsKey("grant"))
            {
                var code = Store.Random();
                codes[code] = (login.Email, p.RedirectUri);
                result = "code=" + Uri.EscapeDataString(code);
            }
            else result = "error=access_denied";
            return Results.Redirect(p.RedirectUri + (p.RedirectUri.Contains('?') ? "&" : "?") + result);
        }

        if (form.ContainsKey("totp_value"))
        {
            if (login == null || !session.PasswordOk || login.TotpSecret == null) return Html(LoginPage(p, "Please sign in."));
            session.TotpOk = Totp.Verify(login.TotpSecret, form["totp_value"], DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return Html(session.TotpOk ? GrantPage(p) : TotpPage(p, "The code is not valid."));
        }

        string email = form["email"], password = form["password"];
        login = store.Logins.GetValueOrDefault(email ?? "");
        bool ok = login != null && password != null
            && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(login.Password))
            && store.UsersOfLogin(login.Email).Any();
        if (!ok) return Html(LoginPage(p, "Wrong e-mail address or password."));
        session.Email = login.Email; session.PasswordOk = true; session.TotpOk = false;
        return Html(login.TotpSecret != null ? TotpPage(p, null) : GrantPage(p));
    }

    record AuthParameters(string RedirectUri, string ClientId, string Error);

    static AuthParameters AuthParams(string redirectUri, string clientId, string responseType)
    {
        string error = null;
        if (string.IsNullOrEmpty(clientId)) error = "<p>client_id is missing.</p>";
        else if (responseType != "code") error = "<p>response_type must be code.</p>";
        else if (!Uri.TryCreate(redirectUri, UriKind.Absolute, out _)) error = "<p>redirect_uri must be an absolute URI.</p>";
        return new AuthParameters(redirectUri, clientId, error);
    }

    static IResult Html(string body, int status = 200) =>
        Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Sign in</title></head><body>" + body + "</body></html>", "text/html; charset=utf-8", Encoding.UTF8, status);

    static string Form(AuthParameters p, string error, string fields) =>
        "<form method=\"post\">" +
        $"<input type=\"hidden\" name=\"redirect_uri\" value=\"{WebUtility.HtmlEncode(p.RedirectUri)}\">" +
        $"<input type=\"hidden\" name=\"client_id\" value=\"{WebUtility.HtmlEncode(p.ClientId)}\">" +
        "<input type=\"hidden\" name=\"response_type\" value=\"code\">" +
        (error == null ? "" : $"<p class=\"error\">{WebUtility.HtmlEncode(error)}</p>") + fields + "</form>";

    static string LoginPage(AuthParameters p, string error) => Form(p, error,
        "<label>E-mail <input type=\"email\" name=\"email\"></label><label>Password <input type=\"password\" name=\"password\"></label>" +
        "<button type=\"submit\" name=\"login\" value=\"\">Sign in</button>");

    static string TotpPage(AuthParameters p, string error) => Form(p, error,
        "<label>One-time code <input name=\"totp_value\" autocomplete=\"one-time-code\"></label><button type=\"submit\" name=\"totp\" value=\"totp\">Confirm</button>");

    static string GrantPage(AuthParameters p) => Form(p, null,
        $"<p>Allow {WebUtility.HtmlEncode(p.ClientId)} to access your documents?</p>" +
        "<button type=\"submit\" name=\"grant\" value=\"\">Allow</button><button type=\"submit\" name=\"deny\" value=\"\">Deny</button>");
}

/// <summary>RFC 6238 TOTP (HMAC-SHA1, 30 s steps, 6 digits) over a base32 secret; one step of clock skew either way is accepted.</summary>
public static class Totp
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static byte[] Decode(string secret)
    {
        var bytes = new List<byte>(); int buffer = 0, bits = 0;
        foreach (var ch in secret.ToUpperInvariant().Where(ch => ch is not ('=' or ' ' or '-')))
        {
            int v = Alphabet.IndexOf(ch);
            if (v < 0) return null;
            buffer = (buffer << 5) | v; bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        return bytes.Count == 0 ? null : [.. bytes];
    }

    public static string Code(byte[] key, long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key, counter);
        int o = hash[^1] & 0x0f;
        int bin = ((hash[o] & 0x7f) << 24) | (hash[o + 1] << 16) | (hash[o + 2] << 8) | hash[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }

    public static string Code(string secret, long unixSeconds) => Code(Decode(secret), unixSeconds / 30);

    public static bool Verify(string secret, string code, long unixSeconds)
    {
        code = code?.Trim();
        var key = Decode(secret);
        return key != null && code is { Length: 6 } && Enumerable.Range(-1, 3).Any(i => Code(key, unixSeconds / 30 + i) == code);
    }
}
