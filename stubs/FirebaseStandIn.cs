/*
 * Stand-in for Firebase Auth (email/password sign-in and token refresh over REST) and the
 * Realtime Database (REST reads and the server-sent event stream), for the test build only. It
 * serves on http://127.0.0.1 at a free port and answers only what FirebaseClient sends. Accounts,
 * tokens and the database tree live in memory; Write sets or deletes a value as the phone side
 * would, and each open stream under that node gets it as a put with the relative path.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace WhishSync;

public sealed class FirebaseStandIn : IDisposable
{
    readonly string apiKey;
    readonly HttpListener listener = new();
    readonly object gate = new();
    readonly Dictionary<string, (string Password, string Uid)> accounts = [];
    readonly Dictionary<string, string> idTokens = [], refreshTokens = [];
    readonly List<(string[] Path, HttpListenerResponse Response)> streams = [];
    JsonObject root = [];
    public string Origin { get; }

    public FirebaseStandIn(string apiKey)
    {
        this.apiKey = apiKey;
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        Origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        listener.Prefixes.Add(Origin + "/"); listener.Start();
        _ = Task.Run(Serve);
    }

    public string AddAccount(string email, string password)
    {
        var uid = "uid" + Guid.NewGuid().ToString("N")[..12];
        lock (gate) accounts[email] = (password, uid);
        return uid;
    }

    public void Write(string path, JsonNode? value)
    {
        var parts = Split(path);
        lock (gate)
        {
            JsonObject node = root;
            // Only streams opened strictly above the written path are told of the write. A write
            // at or above a stream's own node sends that stream nothing, whereas Firebase streams
            // report such changes too.
            foreach (var part in parts[..^1]) node = node[part] as JsonObject ?? (JsonObject)(node[part] = new JsonObject());
            if (value is null) node.Remove(parts[^1]); else node[parts[^1]] = value.DeepClone();
            foreach (var stream in streams.ToArray())
                if (stream.Path.Length < parts.Length && parts.Take(stream.Path.Length).SequenceEqual(stream.Path))
                    Send(stream, "/" + string.Join('/', parts[stream.Path.Length..]), value);
        }
    }

    static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request; var response = context.Response;
        try
        {
            var path = request.Url!.AbsolutePath;
            if (request.HttpMethod == "POST" && path == "/v1/accounts:signInWithPassword")
            {
                var body = JsonNode.Parse(new StreamReader(request.InputStream).ReadToEnd());
                var email = body?["email"]?.GetValue<string>() ?? "";
                string uid;
                lock (gate)
                {
                    // A refused sign-in gets status 400 with the body null here, where Firebase
                    // Auth returns a JSON error object.
                    if (request.QueryString["key"] != apiKey || !accounts.TryGetValue(email, out var account) || account.Password != body?["password"]?.GetValue<string>()) { Close(response, 400, null); return; }
                    uid = account.Uid;
                }
                // The reply lacks the expiresIn field that Firebase Auth sends, and tokens issued
                // here never expire.
                Close(response, 200, new JsonObject { ["idToken"] = Issue(idTokens, uid), ["refreshToken"] = Issue(refreshTokens, uid), ["localId"] = uid });
            }
            else if (request.HttpMethod == "POST" && path == "/v1/token")
            {
                var form = System.Web.HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                string? uid;
                lock (gate) if (request.QueryString["key"] != apiKey || form["grant_type"] != "refresh_token" || !refreshTokens.TryGetValue(form["refresh_token"] ?? "", out uid)) { Close(response, 400, null); return; }
                Close(response, 200, new JsonObject { ["id_token"] = Issue(idTokens, uid), ["refresh_token"] = form["refresh_token"], ["user_id"] = uid });
            }
            else if (request.HttpMethod == "GET" && path.EndsWith(".json"))
            {
                var parts = Split(path[..^5]);
                lock (gate)
                {
                    if (!idTokens.ContainsKey(request.QueryString["auth"] ?? "")) { Close(response, 401, null); return; }
                    JsonNode? node = root;
                    foreach (var part in parts) node = node?[part];
                    if (!(request.AcceptTypes ?? []).Any(type => type.StartsWith("text/event-stream"))) { Close(response, 200, node); return; }
                    response.ContentType = "text/event-stream"; response.SendChunked = true;
                    var stream = (parts, response); streams.Add(stream);
                    Send(stream, "/", node);
                }
            }
            else Close(response, 404, null);
        }
        catch (Exception) { response.Abort(); }
    }

    string Issue(Dictionary<string, string> tokens, string uid)
    {
        var token = Guid.NewGuid().ToString("N");
        lock (gate) tokens[token] = uid;
        return token;
    }

    static void Close(HttpListenerResponse response, int status, JsonNode? body)
    {
        response.StatusCode = status; response.ContentType = "application/json";
        var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "null");
        response.OutputStream.Write(bytes); response.Close();
    }

    /// <summary>Sends one put; a client that has gone is dropped from the open streams.</summary>
    void Send((string[] Path, HttpListenerResponse Response) stream, string path, JsonNode? data)
    {
        try
        {
            var message = "event: put\ndata: " + new JsonObject { ["path"] = path, ["data"] = data?.DeepClone() }.ToJsonString() + "\n\n";
            stream.Response.OutputStream.Write(Encoding.UTF8.GetBytes(message)); stream.Response.OutputStream.Flush();
        }
        catch (Exception) { streams.Remove(stream); stream.Response.Abort(); }
    }

    public void Dispose()
    {
        lock (gate) { foreach (var stream in streams) stream.Response.Abort(); streams.Clear(); }
        listener.Close();
    }
}
