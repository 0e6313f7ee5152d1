// Stand-in for Google's API servers (docs/sheets/slides.googleapis.com) and its sign-in
// (accounts.google.com, oauth2.googleapis.com), on 127.0.0.1, for trying and testing Crimdio here.
// Documents, spreadsheets and presentations are JSON files in a folder:
//   <folder>/documents/<id>.json, <folder>/spreadsheets/<id>.json, <folder>/presentations/<id>.json
// A file <folder>/forbidden/<id> (any content) marks that document forbidden: reading it answers 403 PERMISSION_DENIED.
// Paths as Google's: GET v1/documents/{id}, v4/spreadsheets/{id}, v1/presentations/{id} (Bearer token
// required), GET o/oauth2/v2/auth (consents at once and redirects with a code), POST token, POST revoke.
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GoogleApiStandIn
{
    public sealed class GoogleApiServer : IDisposable
    {
        private static readonly Regex ApiPath = new Regex(
            @"\A/(?:v1/(?<kind>documents|presentations)|v4/(?<kind>spreadsheets))/(?<id>[A-Za-z0-9_-]+)\z");

        private static readonly Regex IdPattern = new Regex(@"\A[A-Za-z0-9_-]+\z");
        private static readonly string[] Kinds = { "documents", "spreadsheets", "presentations" };

        private readonly string _folder;
        private readonly HttpListener _listener = new HttpListener();
        // code / refresh token -> granted scope; access token -> the refresh token it was minted from
        private readonly ConcurrentDictionary<string, string> _codes = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _refreshTokens = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, string> _accessTokens = new ConcurrentDictionary<string, string>();

        /// <param name="port">0 picks a free port.</param>
        public GoogleApiServer(string folder, int port = 0)
        {
            _folder = folder;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            BaseUri = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUri);
        }

        /// <summary>The base to give Crimdio in CRIMDIO_GOOGLE_API_BASE.</summary>
        public string BaseUri { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Dispose() => _listener.Close();

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; } // closed
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                string path = req.Url.AbsolutePath;
                var api = ApiPath.Match(path);
                if (req.HttpMethod == "GET" && api.Success)
                    ServeFile(req, res, api.Groups["kind"].Value, api.Groups["id"].Value);
                else if (req.HttpMethod == "GET" && path == "/o/oauth2/v2/auth")
                    Authorize(req, res);
                else if (req.HttpMethod == "POST" && path == "/token")
                    Token(ReadForm(req), res);
                else if (req.HttpMethod == "POST" && path == "/revoke")
                    Revoke(req, res);
                else
                    ApiError(res, 404, "NOT_FOUND", "No such method: " + req.HttpMethod + " " + path);
            }
            catch (Exception ex)
            {
                ApiError(res, 500, "INTERNAL", ex.Message);
            }
            finally
            {
                res.Close();
            }
        }

        private void ServeFile(HttpListenerRequest req, HttpListenerResponse res, string kind, string id)
        {
            string auth = req.Headers["Authorization"] ?? "";
            // Any known access token reads every document kind; Google also requires the token's
            // scopes to cover the API asked, which this server does not check.
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !_accessTokens.ContainsKey(auth.Substring(7)))
            {
                ApiError(res, 401, "UNAUTHENTICATED", "Request had invalid authentication credentials.");
                return;
            }
            string file = Path.Combine(Path.Combine(_folder, kind), id + ".json");
            if (!File.Exists(file))
            {
                ApiError(res, 404, "NOT_FOUND", "Requested entity was not found.");
                return;
            }
            if (File.Exists(Path.Combine(Path.Combine(_folder, "forbidden"), id)))
            {
                ApiError(res, 403, "PERMISSION_DENIED", "The caller does not have permission");
                return;
            }
            // The whole file is sent whatever the query asks; Google honours parameters such as
            // fields and, for spreadsheets, includeGridData.
            Write(res, 200, File.ReadAllText(file, Encoding.UTF8));
        }

        // Consent is given at once: the browser goes straight back to the app's loopback address.
        private void Authorize(HttpListenerRequest req, HttpListenerResponse res)
        {
            var q = req.QueryString;
            string redirect = q["redirect_uri"];
            // client_id is not checked and the redirect address is not matched against registered
            // ones; Google rejects an unknown client or an unregistered redirect.
            if (string.IsNullOrEmpty(redirect) || q["response_type"] != "code")
            {
                Write(res, 400, "{\"error\":\"invalid_request\"}");
                return;
            }
            string code = NewToken("code");
            _codes[code] = q["scope"] ?? "";
            string back = redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                + "&scope=" + Uri.EscapeDataString(q["scope"] ?? "");
            if (q["state"] != null) back += "&state=" + Uri.EscapeDataString(q["state"]);
            // The Picker: every asked-for file that this server holds is picked.
            if (q["trigger_onepick"] == "true" && q["file_ids"] != null)
                back += "&picked_file_ids=" + Uri.EscapeDataString(string.Join(",", q["file_ids"].Split(',').Where(Holds)));
            res.Redirect(back);
        }

        private bool Holds(string id)
            => IdPattern.IsMatch(id) && Kinds.Any(kind => File.Exists(Path.Combine(Path.Combine(_folder, kind), id + ".json")));

        private void Token(NameValueCollection form, HttpListenerResponse res)
        {
            string scope;
            string refresh = null;
            switch (form["grant_type"])
            {
                // The code is redeemed without checking client_id, client_secret or redirect_uri;
                // Google checks the client and, when the code was asked for with a PKCE challenge,
                // the code_verifier.
                case "authorization_code" when form["code"] != null && _codes.TryRemove(form["code"], out scope):
                    refresh = NewToken("refresh");
                    _refreshTokens[refresh] = scope;
                    break;
                case "refresh_token" when form["refresh_token"] != null && _refreshTokens.TryGetValue(form["refresh_token"], out scope):
                    break;
                default:
                    Write(res, 400, "{\"error\":\"invalid_grant\",\"error_description\":\"Bad Request\"}");
                    return;
            }
            string access = NewToken("access");
            // Access tokens here never lapse, whatever expires_in says; Google's stop working once
            // that time has passed.
            _accessTokens[access] = refresh ?? form["refresh_token"];
            Write(res, 200, "{\"access_token\":\"" + access + "\",\"expires_in\":3599,\"token_type\":\"Bearer\""
                + ",\"scope\":\"" + Escape(scope) + "\""
                + (refresh != null ? ",\"refresh_token\":\"" + refresh + "\"" : "") + "}");
        }

        // A refresh token takes its access tokens with it, as Google's revoke does.
        private void Revoke(HttpListenerRequest req, HttpListenerResponse res)
        {
            string token = req.QueryString["token"] ?? ReadForm(req)["token"];
            // Revoking an access token removes only that token here; Google's revoke of an access
            // token also revokes the refresh token it came from.
            bool known = token != null && (_refreshTokens.TryRemove(token, out _) | _accessTokens.TryRemove(token, out _));
            if (!known)
            {
                Write(res, 400, "{\"error\":\"invalid_token\",\"error_description\":\"Token expired or revoked\"}");
                return;
            }
            foreach (string access in _accessTokens.Where(pair => pair.Value == token).Select(pair => pair.Key).ToList())
                _accessTokens.TryRemove(access, out _);
            Write(res, 200, "{}");
        }

        private static NameValueCollection ReadForm(HttpListenerRequest req)
        {
            string body;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var form = new NameValueCollection();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) form[Unescape(pair.Substring(0, eq))] = Unescape(pair.Substring(eq + 1));
            }
            return form;
        }

        private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        private static string NewToken(string kind) => kind + "-" + Guid.NewGuid().ToString("N");

        private static void ApiError(HttpListenerResponse res, int code, string status, string message)
            => Write(res, code, "{\"error\":{\"code\":" + code + ",\"message\":\"" + Escape(message)
                + "\",\"status\":\"" + status + "\"}}");

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        private static void Write(HttpListenerResponse res, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            res.StatusCode = status;
            res.ContentType = "application/json; charset=UTF-8";
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }
    }
}
