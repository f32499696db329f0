// WelriNex stand-in server: a small working replacement, for this machine only, of the business's
// server that the desktop app talks to (desktop_api.php and the app host's own routes). It is not
// the real server. One store in memory, loaded from seed.json; see the README for its start command.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static class Program
{
    public const int DefaultPort = 8765;

    public static async Task<int> Main(string[] args)
    {
        int port = DefaultPort;
        string seed = Path.Combine(AppContext.BaseDirectory, "seed.json");
        for (int i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[++i]);
            else if (args[i] == "--seed") seed = args[++i];
        }
        var server = new Server(Store.Load(seed));
        using var listener = server.Start(port);
        Console.WriteLine($"WelriNex stand-in server on http://127.0.0.1:{port}/");
        await server.Serve(listener);
        return 0;
    }
}

/// <summary>A refused request: answered with "ok": false, the error text and this status.</summary>
public sealed class Refusal(int status, string error) : Exception(error)
{
    public int Status { get; } = status;
}

public sealed class Server(Store store)
{
    public Store Store { get; } = store;

    public HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Store.BaseUrl = $"http://127.0.0.1:{port}/";
        return listener;
    }

    public async Task Serve(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception) when (!listener.IsListening) { return; }
            _ = Task.Run(() => Answer(ctx));
        }
    }

    async Task Answer(HttpListenerContext ctx)
    {
        int status = 200;
        JsonObject reply;
        try
        {
            string body = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            // A page the app fetches itself (the dashboard's Print) carries the token only as Bearer.
            var token = ctx.Request.Headers["X-MV-Token"] ?? ctx.Request.Headers["Authorization"]?.Replace("Bearer ", "") ?? "";
            reply = Handle(ctx.Request.HttpMethod, path, ctx.Request.Url.Query, body, token);
        }
        catch (Refusal r)
        {
            status = r.Status;
            reply = new JsonObject { ["ok"] = false, ["error"] = r.Message };
        }
        catch (Exception e)
        {
            status = 500;
            reply = new JsonObject { ["ok"] = false, ["error"] = e.Message };
        }
        // A route that hands out a file (a download) answers with its bytes under "file_base64";
        // desktop_api replies (they carry "ok") stay JSON, e.g. staff op=form_file.
        bool file = status == 200 && reply["file_base64"] is JsonValue && reply["ok"] is null;
        var bytes = file ? Convert.FromBase64String((string)reply["file_base64"]!) : Encoding.UTF8.GetBytes(reply.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = file ? "application/octet-stream" : "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    /// <summary>One request: desktop_api.php takes {"action":..., "tenant":..., ...}; any other
    /// path is one of the app host's own routes.</summary>
    public JsonObject Handle(string method, string path, string query, string body, string token)
    {
        JsonObject req;
        try { req = string.IsNullOrWhiteSpace(body) ? new JsonObject() : JsonNode.Parse(body) as JsonObject ?? new JsonObject(); }
        catch (Exception) { throw new Refusal(400, "The request is not JSON."); }
        if (path != "desktop_api.php")
        {
            // A route ending in "/" also answers every path below it (the road router's
            // route/v1/driving/{points}).
            if (!Routes.All.TryGetValue(path, out var route))
                route = Routes.All.Where(r => r.Key.EndsWith('/') && path.StartsWith(r.Key, StringComparison.Ordinal)).OrderByDescending(r => r.Key.Length).Select(r => r.Value).FirstOrDefault()
                    ?? throw new Refusal(404, "No such route: " + path);
            lock (Store) return route(new Call(Store, req, Store.SessionFor(token), method, query, path));
        }
        string action = (string?)req["action"] ?? "";
        if (!Actions.All.TryGetValue(action, out var handler)) throw new Refusal(400, "Unknown action: " + action);
        lock (Store)
        {
            var session = Store.SessionFor(token);
            if (session == null && !Actions.Open.Contains(action)) throw new Refusal(401, "Please sign in again.");
            if (session != null && !string.Equals((string?)req["tenant"] ?? "", Store.Tenant, StringComparison.OrdinalIgnoreCase))
                throw new Refusal(403, "This session belongs to another company.");
            long before = Store.Rev;
            Actions.AdminDesk.Logged(Store, req, session);
            var result = handler(new Call(Store, req, session, method, query));
            result["ok"] = true;
            result["live"] = new JsonObject { ["rev"] = Store.Rev, ["area"] = Store.Rev != before ? Store.LastArea : "" };
            return result;
        }
    }
}
