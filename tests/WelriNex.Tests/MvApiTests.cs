using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WelriNex.Tests;

// MvApi against a local listener on 127.0.0.1, reached through the WELRINEX_API setting.
[Collection("server")]
public class MvApiTests : IDisposable
{
    // What the listener answers for one request: status, body and how long it waits first.
    delegate (int Status, string Body, int DelayMs) Reply(string path, JsonElement request);

    readonly HttpListener _listener = new();
    readonly string _base;
    Reply _reply = (_, _) => (200, "{\"ok\":true}", 0);
    public readonly ConcurrentQueue<(string Path, JsonElement Request)> Seen = new();

    public MvApiTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        Environment.SetEnvironmentVariable("WELRINEX_API", _base);
        _ = Task.Run(Serve);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WELRINEX_API", null);
        _listener.Close();
    }

    async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(async () =>
            {
                string text = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                var request = JsonDocument.Parse(text.Length == 0 ? "{}" : text).RootElement.Clone();
                string path = ctx.Request.Url!.AbsolutePath;
                Seen.Enqueue((path, request));
                var (status, body, delay) = _reply(path, request);
                if (delay > 0) await Task.Delay(delay);
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            });
        }
    }

    const string Live = "{\"ok\":true,\"live\":{\"rev\":7,\"area\":\"calendar\"}}";

    // Records the self flag of every LiveSeen raised, by action.
    static List<(string Action, bool Self)> Watch(MvApi api)
    {
        var seen = new List<(string, bool)>();
        api.LiveSeen += (_, _, _, self, action) => { lock (seen) seen.Add((action, self)); };
        return seen;
    }

    static Dictionary<string, object?> Op(string key, string value) => new() { [key] = value };

    [Fact]
    public async Task CallsGoToTheSettingsServerWithTheEnvelope()
    {
        var api = new MvApi { Tenant = "acme" };
        await api.Call("calendar", new() { ["date"] = "2026-01-02" });
        await api.PostApp("/portal-pay/bootstrap", new() { ["key"] = "k" });
        var calls = Seen.ToArray();
        Assert.Equal("/desktop_api.php", calls[0].Path);
        Assert.Equal("calendar", calls[0].Request.GetProperty("action").GetString());
        Assert.Equal("acme", calls[0].Request.GetProperty("tenant").GetString());
        Assert.Equal("2026-01-02", calls[0].Request.GetProperty("date").GetString());
        Assert.Equal("/portal-pay/bootstrap", calls[1].Path);
        Assert.False(calls[1].Request.TryGetProperty("action", out _));
    }

    [Fact]
    public async Task WritesAndTheirOpsAreSelfReadsAreNot()
    {
        _reply = (_, _) => (200, Live, 0);
        // Each case on a fresh client, so no hold from an earlier call colours it.
        async Task<bool> SelfOf(string action, Dictionary<string, object?>? extra)
        {
            var api = new MvApi();
            var seen = Watch(api);
            await api.Call(action, extra);
            return Assert.Single(seen).Self;
        }
        Assert.True(await SelfOf("appt_save", null));
        Assert.True(await SelfOf("staff", Op("op", " Save ")));
        Assert.True(await SelfOf("pay_charge", Op("method", "card")));
        Assert.True(await SelfOf("appt_recur", Op("op", "bulk")));
        Assert.False(await SelfOf("calendar", null));
        Assert.False(await SelfOf("staff", Op("op", "list")));
        Assert.False(await SelfOf("pay_charge", Op("method", "status")));
        Assert.False(await SelfOf("pay_charge", null));
        Assert.False(await SelfOf("invoice_send", null));
    }

    [Fact]
    public async Task AReadAfterAWriteIsHeldForTwoAndAHalfSeconds()
    {
        _reply = (_, _) => (200, Live, 0);
        var api = new MvApi();
        var seen = Watch(api);
        await api.Call("client_save");
        await api.Call("calendar");
        await Task.Delay(2700);
        await api.Call("calendar");
        Assert.Equal(new[] { ("client_save", true), ("calendar", true), ("calendar", false) }, seen);
    }

    [Fact]
    public async Task AReadWhileAWriteIsInFlightIsSelf()
    {
        // The write's reply waits 3.5 s, longer than the hold armed when it was sent, so only the
        // in-flight count can make the read self.
        _reply = (_, req) => (200, Live, req.GetProperty("action").GetString() == "appt_move" ? 3500 : 0);
        var api = new MvApi();
        var seen = Watch(api);
        var write = api.Call("appt_move");
        await Task.Delay(2800);
        await api.Call("calendar");
        await write;
        Assert.Equal(new[] { ("calendar", true), ("appt_move", true) }, seen);
    }

    [Fact]
    public async Task A429SaysTheWaitInWholeMinutes()
    {
        async Task<MvAuthException> Refused(string body)
        {
            _reply = (_, _) => (429, body, 0);
            return await Assert.ThrowsAsync<MvAuthException>(() => new MvApi().Call("login"));
        }
        var e = await Refused("{\"error\":\"Slow down.\",\"retry_after\":61}");
        Assert.Equal(429, e.Status);
        Assert.Equal("Slow down. Try again in 2 minutes.", e.Message);
        Assert.Equal("Slow down. Try again in 1 minute.", (await Refused("{\"error\":\"Slow down.\",\"retry_after\":60}")).Message);
        Assert.Equal("Too many sign-in attempts. Try again in 1 minute.", (await Refused("{\"retry_after\":5}")).Message);
        Assert.Equal("Slow down.", (await Refused("{\"error\":\"Slow down.\",\"retry_after\":0}")).Message);
        Assert.Equal("Slow down.", (await Refused("{\"error\":\"Slow down.\",\"retry_after\":\"soon\"}")).Message);
    }

    [Fact]
    public async Task A200WithoutOkIsA400WithTheServersText()
    {
        _reply = (_, _) => (200, "{\"ok\":false,\"error\":\"Name is required.\"}", 0);
        var e = await Assert.ThrowsAsync<MvAuthException>(() => new MvApi().Call("client_save"));
        Assert.Equal(400, e.Status);
        Assert.Equal("Name is required.", e.Message);
        _reply = (_, _) => (200, "{\"data\":1}", 0);
        e = await Assert.ThrowsAsync<MvAuthException>(() => new MvApi().Call("client_save"));
        Assert.Equal(400, e.Status);
        Assert.Equal("Request failed.", e.Message);
        _reply = (_, _) => (401, "{\"error\":\"Wrong password.\"}", 0);
        Assert.Equal(401, (await Assert.ThrowsAsync<MvAuthException>(() => new MvApi().Call("login"))).Status);
    }

    [Fact]
    public async Task AnEmptyBodyIsARefusalAndGarbageIsAFault()
    {
        _reply = (_, _) => (200, "", 0);
        var e = await Assert.ThrowsAsync<MvAuthException>(() => new MvApi().Call("calendar"));
        Assert.Equal(400, e.Status);
        Assert.Equal("Request failed.", e.Message);
        _reply = (_, _) => (503, "  ", 0);
        Assert.Equal(503, (await Assert.ThrowsAsync<MvAuthException>(() => new MvApi().Call("calendar"))).Status);
        _reply = (_, _) => (200, "<html>", 0);
        await Assert.ThrowsAsync<InvalidOperationException>(() => new MvApi().Call("calendar"));
        // PostApp has no ok check: an empty body is an empty object.
        _reply = (_, _) => (200, "", 0);
        Assert.Equal(JsonValueKind.Object, (await new MvApi().PostApp("x", new())).ValueKind);
    }
}
