// The stand-in server's data: tables of JSON records with numeric ids, held in memory and loaded
// from the seed file at start. Every write moves the live revision.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public sealed record Session(string Token, JsonObject User);

public sealed class Store
{
    readonly Dictionary<string, JsonArray> _tables = new();
    readonly Dictionary<string, Session> _sessions = new();

    public string Tenant { get; private set; } = "";
    public JsonObject Company { get; private set; } = new();
    public long Rev { get; private set; } = 1;
    public string LastArea { get; private set; } = "";
    /// <summary>The tables as the seed loaded them (the seeded backups hold these).</summary>
    public JsonObject Seed { get; } = new();
    /// <summary>The stand-in's own address, for the links it hands out (downloads).</summary>
    public string BaseUrl { get; set; } = "";
    /// <summary>The desktop_api calls answered lately, oldest first (the SQL monitor's queries).</summary>
    public List<JsonObject> Calls { get; } = new();

    public static Store Load(string path)
    {
        var seed = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        var store = new Store { Tenant = (string?)seed["tenant"] ?? "", Company = seed["company"]!.AsObject().DeepClone().AsObject() };
        foreach (var kv in seed["tables"]!.AsObject())
            store._tables[kv.Key] = kv.Value!.AsArray().DeepClone().AsArray();
        // A seed row may give its date as days from today ("day_offset"), so the data stays current.
        foreach (var row in store._tables.Values.SelectMany(t => t.OfType<JsonObject>()))
            if (row["day_offset"] is JsonValue off && off.TryGetValue(out int days))
            {
                row["date"] = DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                row.Remove("day_offset");
            }
        foreach (var kv in store._tables) store.Seed[kv.Key] = kv.Value.DeepClone();
        return store;
    }

    public JsonArray Table(string name)
    {
        if (!_tables.TryGetValue(name, out var t)) _tables[name] = t = new JsonArray();
        return t;
    }

    public IEnumerable<JsonObject> Rows(string table) => Table(table).OfType<JsonObject>();

    public JsonObject? Find(string table, long id) => Rows(table).FirstOrDefault(r => Id(r) == id);

    public static long Id(JsonObject row) => row["id"] is JsonValue v && v.TryGetValue(out long n) ? n : 0;

    public JsonObject Insert(string table, JsonObject row)
    {
        row["id"] = Rows(table).Select(Id).DefaultIfEmpty(0).Max() + 1;
        Table(table).Add(row);
        Wrote(table);
        return row;
    }

    public bool Delete(string table, long id)
    {
        var row = Find(table, id);
        if (row == null) return false;
        Table(table).Remove(row);
        Wrote(table);
        return true;
    }

    /// <summary>Records a write: the live revision moves, so every other session sees a change.</summary>
    public void Wrote(string area)
    {
        Rev++;
        LastArea = area;
    }

    public Session Open(JsonObject user)
    {
        var s = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), user);
        _sessions[s.Token] = s;
        return s;
    }

    public void Close(string token) => _sessions.Remove(token);

    public Session? SessionFor(string token) => token.Length > 0 && _sessions.TryGetValue(token, out var s) ? s : null;
}
