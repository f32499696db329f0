// The stand-in's admin actions: the company profile and the form pages of the settings sheet
// (settings_page wrapped for pages "company" and "form:company", and for "form" records), and the
// server backups (backup_list, backup_run, quick_backup, backup_status, backup_stop,
// backup_download, backup_restore, backup_delete, and the backup card's state and auto routes).
// A backup run is a row of backup_runs: it runs for a few seconds from its start, its progress is
// computed from the clock, and its archive (a row of backups) counts once the run is done; a
// stopped run leaves none.
// The system monitor (sysmon: metrics, info, stress) reads the machine the stand-in runs on.
// The update feed (route windows-version.json) is computed from the releases table, newest version
// first; a release's build is served at downloads/<file>: "MZ", then its version, padded to its size.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddAdmin()
    {
        foreach (var kv in AdminDesk.Handlers) All[kv.Key] = kv.Value;
        var settings = All["settings_page"];
        All["settings_page"] = c => AdminDesk.SettingsPage(c, settings);
    }

    // A class of its own, so its helpers cannot clash with the other areas' names.
    internal static class AdminDesk
    {
        public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new()
        {
            ["backup_list"] = c => new JsonObject { ["backups"] = Archives(c) },
            ["backup_run"] = c => Run(c, c.Str("mode") == "quick" ? "quick" : "full"),
            ["quick_backup"] = c => Run(c, "quick"),
            ["backup_status"] = c => Status(c),
            ["backup_stop"] = Stop,
            ["backup_download"] = Download,
            ["backup_restore"] = Restore,
            ["backup_delete"] = Delete,
            ["sysmon"] = Sysmon,
        };

        public static readonly Dictionary<string, Func<Call, JsonObject>> RouteHandlers = new()
        {
            // The backup card (MainWindow.61.cs OpenBackupDesk) reads its state and sets the schedule here.
            ["planedge/backup/state"] = BackupState,
            ["planedge/backup/auto"] = c =>
            {
                Owner(c);
                c.Store.Company["backup_auto"] = c.Req["enabled"]?.DeepClone() ?? false;
                c.Store.Wrote("backups");
                return BackupState(c);
            },
            // The update feed (WELRINEX_UPDATE_FEED points the app here) and its downloads.
            ["windows-version.json"] = Feed,
            ["downloads/"] = DownloadBuild,
            // The help menu's short probe (MainWindow.37.cs ProbeUpdate): the newest channel. It sends
            // no version of its own, so whether that is newer is left to the app.
            ["api/update"] = c => { var f = Feed(c); return new JsonObject { ["channel"] = f["channel"]?.DeepClone(), ["latest"] = f["version"]?.DeepClone() }; },
        };

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        static string S(JsonObject? r, string k) => F(r, k);

        static bool B(JsonNode? n) => Clients.B(n);
        static JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());

        // ---------- settings ----------

        // The company sheet's boxes (MainWindow.8.axaml.cs CompanySettings) by the company key each edits.
        static readonly (string Field, string Key)[] CompanyFields =
        [
            ("company_name", "name"), ("company_phone", "phone"), ("company_email", "email"),
            ("company_reply_to", "reply_to"), ("company_service_email", "service_email"),
            ("company_address", "address"), ("company_city", "city"), ("company_state", "state"),
            ("company_zip", "zip"), ("company_website", "website"), ("timezone", "timezone"),
            ("owner_notify_phone", "owner_notify_phone"), ("owner_notify_on", "owner_notify_on"),
            ("social_facebook", "social_facebook"), ("social_instagram", "social_instagram"),
            ("social_tiktok", "social_tiktok"), ("social_youtube", "social_youtube"),
            ("social_linkedin", "social_linkedin"), ("social_x", "social_x"), ("social_yelp", "social_yelp"),
            ("social_google", "social_google"), ("social_nextdoor", "social_nextdoor"),
        ];

        internal static JsonObject SettingsPage(Call c, Func<Call, JsonObject> frame)
        {
            string op = c.Str("op"), page = c.Str("page");
            if (page is "company" or "form:company") return op == "get" ? CompanyPage(c.Store) : SaveCompany(c);
            if (page == "website") return op == "get" ? WebsitePage(c.Store) : SaveWebsite(c);
            var r = frame(c);
            // A form page lists its fields; each shows the value last saved under its key.
            if (op == "get" && S(r, "kind") == "form" && r["fields"] is JsonArray fields)
            {
                var values = r["values"] as JsonObject ?? new JsonObject();
                foreach (var f in fields.OfType<JsonObject>())
                    if (values.ContainsKey(S(f, "key"))) f["value"] = values[S(f, "key")]?.DeepClone();
            }
            return r;
        }

        static JsonObject CompanyPage(Store s)
        {
            var fields = new JsonObject();
            foreach (var (field, key) in CompanyFields) fields[field] = s.Company[key]?.DeepClone() ?? "";
            fields["logo_set"] = S(s.Company, "logo").Length > 0;
            return new JsonObject { ["kind"] = "company", ["title"] = "Company profile", ["blurb"] = "How the company shows on invoices, mail and the website.", ["fields"] = fields };
        }

        static JsonObject SaveCompany(Call c)
        {
            var data = c.Obj("data");
            if (data.ContainsKey("company_name") && S(data, "company_name").Trim().Length == 0)
                throw new Refusal(400, "The company needs a name.");
            foreach (var key in new[] { "company_email", "company_reply_to", "company_service_email" })
                if (S(data, key).Trim() is { Length: > 0 } mail && !mail.Contains('@'))
                    throw new Refusal(400, mail + " is not an email address.");
            foreach (var (field, key) in CompanyFields)
                if (data.ContainsKey(field))
                    c.Store.Company[key] = data[field] is JsonValue v && v.TryGetValue(out string? t) ? t.Trim() : data[field]?.DeepClone();
            c.Store.Wrote("settings");
            return new JsonObject { ["slug"] = "" };
        }

        // The website page (Settings -> Website) is a form over the company's offer bar and reviews link, the
        // same keys the website screen saves with settings_save.
        static readonly (string Key, string Type, string Label)[] WebsiteFields =
            [("offer_on", "check", "Show the offer bar"), ("offer_text", "area", "Offer text"), ("offer_href", "text", "Offer link"), ("reviews_url", "text", "Google reviews URL")];

        static JsonObject WebsitePage(Store s) => new()
        {
            ["kind"] = "form", ["title"] = "Website", ["blurb"] = "The offer bar and the Google reviews link on the public site.",
            ["fields"] = Arr(WebsiteFields.Select(f => (JsonNode)new JsonObject
            {
                ["key"] = f.Key, ["type"] = f.Type, ["label"] = f.Label,
                ["value"] = f.Type == "check" ? (B(s.Company[f.Key]) ? "1" : "0") : S(s.Company, f.Key),
            })),
        };

        static JsonObject SaveWebsite(Call c)
        {
            var data = c.Obj("data");
            foreach (var key in new[] { "offer_href", "reviews_url" })
                if (S(data, key).Trim() is { Length: > 0 } url && !Uri.TryCreate(url, UriKind.Absolute, out _))
                    throw new Refusal(400, url + " is not a web address.");
            foreach (var (key, type, _) in WebsiteFields)
                if (data.ContainsKey(key)) c.Store.Company[key] = type == "check" ? B(data[key]) : S(data, key).Trim();
            c.Store.Wrote("settings");
            return new JsonObject { ["slug"] = "" };
        }

        // ---------- backups ----------

        // How long a run takes on the stand-in, in seconds.
        static double Seconds(string mode) => mode == "quick" ? 1.5 : 3;

        static JsonObject Owner(Call c)
        {
            var user = c.Session?.User ?? throw new Refusal(401, "Please sign in again.");
            if (!Actions.Admin(user)) throw new Refusal(400, "Only the owner can manage backups.");
            return user;
        }

        static DateTime Started(JsonObject run) => DateTime.Parse(S(run, "started"), IC, DateTimeStyles.RoundtripKind);
        static double Elapsed(JsonObject run) => (DateTime.UtcNow - Started(run)).TotalSeconds;

        static string State(JsonObject run) => S(run, "stopped") is { Length: > 0 } ? "stopped"
            : Elapsed(run) >= Seconds(S(run, "mode")) ? "done" : "running";

        static JsonObject? LastRun(Store s) => s.Rows("backup_runs").LastOrDefault();

        // The archives on the server: the seeded ones and those of finished runs, newest first.
        static IEnumerable<JsonObject> Ready(Store s) => s.Rows("backups")
            .Where(b => s.Rows("backup_runs").FirstOrDefault(r => S(r, "zip") == S(b, "name")) is not { } run || State(run) == "done")
            .OrderByDescending(b => S(b, "created"));

        static JsonArray Archives(Call c)
        {
            Owner(c);
            return Arr(Ready(c.Store).Select(b => (JsonNode)new JsonObject
            {
                ["name"] = S(b, "name"), ["file"] = S(b, "name"), ["size"] = b["size"]?.DeepClone(),
                ["mb"] = (((long?)b["size"] ?? 0) / 1048576.0).ToString("0.0", IC), ["created"] = S(b, "created"), ["mode"] = S(b, "mode"),
            }));
        }

        static JsonObject Run(Call c, string mode)
        {
            Owner(c);
            if (LastRun(c.Store) is { } busy && State(busy) == "running")
                return Status(c).Also(o => o["already"] = true);
            var now = DateTime.UtcNow;
            // The mode leads the name: the board's "Restore latest quick" looks for "-quick-".
            string name = $"backup-{mode}-{DateTime.Now.ToString("yyyyMMdd-HHmmss", IC)}.zip";
            // The archive holds the working tables; a full one also the price list and the users.
            string[] tables = mode == "quick" ? ["clients", "appointments", "invoices", "payments", "staff"]
                : ["clients", "appointments", "invoices", "payments", "staff", "services", "users", "settings_pages"];
            long size = tables.SelectMany(c.Store.Rows).Sum(r => (long)r.ToJsonString().Length) * 1000;
            c.Store.Insert("backup_runs", new JsonObject { ["mode"] = mode, ["started"] = now.ToString("o", IC), ["zip"] = name, ["by"] = S(c.Session!.User, "username") });
            c.Store.Insert("backups", new JsonObject { ["name"] = name, ["size"] = size, ["mode"] = mode, ["created"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC) });
            return Status(c).Also(o => o["message"] = (mode == "quick" ? "The quick backup has started." : "The backup has started.") + " This takes a moment.");
        }

        static JsonObject Status(Call c)
        {
            Owner(c);
            var result = new JsonObject { ["can_backup"] = true, ["backups"] = Archives(c), ["state"] = "idle", ["label"] = "Ready", ["elapsed"] = 0 };
            if (LastRun(c.Store) is not { } run) return result;
            string state = State(run), mode = S(run, "mode");
            double secs = Math.Min(Elapsed(run), Seconds(mode));
            int pct = state == "done" ? 100 : (int)(secs * 100 / Seconds(mode));
            string label = mode == "quick" ? "Quick backup" : "Full backup";
            var log = new JsonArray { new JsonObject { ["t"] = "0:00", ["m"] = label + " started by " + S(run, "by") } };
            if (pct >= 50 || state == "done") log.Add(new JsonObject { ["t"] = "0:01", ["m"] = "Data exported" });
            if (state == "done") log.Add(new JsonObject { ["t"] = "0:0" + (int)Seconds(mode), ["m"] = "Archive written: " + S(run, "zip") });
            if (state == "stopped") log.Add(new JsonObject { ["t"] = "", ["m"] = "Stopped; the partial archive was deleted." });
            var zip = c.Store.Rows("backups").FirstOrDefault(b => S(b, "name") == S(run, "zip"));
            result["state"] = state;
            result["label"] = state == "running" ? label : label + " " + state;
            result["current"] = state == "running" ? (pct < 50 ? "Exporting data" : "Writing the archive") : result["label"]?.DeepClone();
            result["pct"] = pct;
            result["elapsed"] = (long)secs;
            result["file"] = state == "done" ? S(run, "zip") : "";
            result["zip"] = state == "done" ? S(run, "zip") : "";
            result["mb"] = zip == null ? "" : (((long?)zip["size"] ?? 0) / 1048576.0).ToString("0.0", IC);
            result["log"] = log;
            return result;
        }

        static JsonObject Stop(Call c)
        {
            Owner(c);
            if (LastRun(c.Store) is { } run && State(run) == "running")
            {
                run["stopped"] = DateTime.UtcNow.ToString("o", IC);
                var zip = c.Store.Rows("backups").FirstOrDefault(b => S(b, "name") == S(run, "zip"));
                if (zip != null) c.Store.Delete("backups", Store.Id(zip));
                c.Store.Wrote("backups");
            }
            return Status(c);
        }

        static JsonObject Archive(Call c, params string[] keys)
        {
            Owner(c);
            string name = keys.Select(c.Str).FirstOrDefault(n => n.Length > 0) ?? "";
            if (name.Length == 0) throw new Refusal(400, "Say which backup.");
            return Ready(c.Store).FirstOrDefault(b => S(b, "name") == name) ?? throw new Refusal(400, "There is no backup named " + name + ".");
        }

        static JsonObject Download(Call c)
        {
            var b = Archive(c, "file", "name");
            return new JsonObject { ["file"] = S(b, "name"), ["url"] = "backups/" + Uri.EscapeDataString(S(b, "name")), ["size"] = b["size"]?.DeepClone() };
        }

        static JsonObject Delete(Call c)
        {
            var b = Archive(c, "name", "file");
            c.Store.Delete("backups", Store.Id(b));
            return new JsonObject { ["deleted"] = S(b, "name") };
        }

        // Putting a backup back takes the word RESTORE and the signed-in user's own password. With no
        // file named, the newest archive is the one.
        static JsonObject Restore(Call c)
        {
            var user = Owner(c);
            var b = c.Str("file").Length > 0 || c.Str("name").Length > 0 ? Archive(c, "file", "name")
                : Ready(c.Store).FirstOrDefault() ?? throw new Refusal(400, "There is no backup to put back.");
            bool latest = c.Str("file").Length == 0 && c.Str("name").Length == 0;
            if (!latest)
            {
                string word = c.Str("confirm").Length > 0 ? c.Str("confirm") : c.Str("word");
                if (word != "RESTORE") throw new Refusal(400, "Type the word RESTORE.");
                if (Hash((string?)c.Req["password"] ?? "") != S(user, "password_sha256")) throw new Refusal(400, "That is not your sign-in password.");
            }
            c.Store.Insert("backup_restores", new JsonObject { ["file"] = S(b, "name"), ["by"] = S(user, "username"), ["at"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", IC) });
            return new JsonObject { ["mode"] = "restore", ["file"] = S(b, "name"), ["message"] = "Putting " + S(b, "name") + " back. The office reloads when it is done." };
        }

        // ---------- system monitor ----------

        // The machine the stand-in runs on, as the monitor board reads it (MainWindow.75.cs ApplySystemInfo,
        // MainWindow.52.cs PaintInfo). Linux facts come from /proc; elsewhere they are left out.
        static JsonObject Sysmon(Call c)
        {
            Owner(c);
            string op = c.Str("op").Length > 0 ? c.Str("op") : "info";
            var me = System.Diagnostics.Process.GetCurrentProcess();
            if (op == "stress")
            {
                int secs = (int)Math.Clamp(c.Long("seconds"), 1, 5);
                var end = DateTime.UtcNow.AddSeconds(secs);
                int n = c.Str("mode") == "cpu" ? Environment.ProcessorCount : 1;
                Parallel.For(0, n, _ => { while (DateTime.UtcNow < end) Math.Sqrt(DateTime.UtcNow.Ticks); });
                return new JsonObject { ["mode"] = c.Str("mode"), ["seconds"] = secs, ["threads"] = n };
            }
            var drive = new DriveInfo(AppContext.BaseDirectory);
            if (op == "info")
                return new JsonObject
                {
                    ["info"] = new JsonObject
                    {
                        ["hostname"] = Environment.MachineName, ["http_host"] = c.Store.BaseUrl, ["server_addr"] = "127.0.0.1",
                        ["https"] = false, ["remote_addr"] = "127.0.0.1", ["cpu_cores"] = Environment.ProcessorCount,
                        ["ips"] = new JsonArray("127.0.0.1"), ["os"] = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                        ["app_path"] = AppContext.BaseDirectory, ["server_software"] = "WelriNex stand-in (.NET " + Environment.Version + ")",
                    },
                };
            if (op != "metrics") throw new Refusal(400, "Unknown sysmon op: " + op);
            var m = new JsonObject
            {
                ["ts"] = DateTime.Now.ToString("HH:mm:ss", IC),
                ["cpu_cores"] = Environment.ProcessorCount,
                ["uptime_sec"] = Environment.TickCount64 / 1000,
                ["disk"] = new JsonObject
                {
                    ["total"] = drive.TotalSize, ["free"] = drive.AvailableFreeSpace, ["used"] = drive.TotalSize - drive.AvailableFreeSpace,
                    ["pct"] = drive.TotalSize > 0 ? Math.Round(100.0 * (drive.TotalSize - drive.AvailableFreeSpace) / drive.TotalSize, 1) : 0,
                },
                ["php_mem"] = new JsonObject { ["usage"] = me.WorkingSet64, ["peak"] = me.PeakWorkingSet64, ["limit"] = "none" },
            };
            if (File.Exists("/proc/loadavg"))
            {
                var l = File.ReadAllText("/proc/loadavg").Split(' ');
                m["load"] = new JsonObject { ["1"] = double.Parse(l[0], IC), ["5"] = double.Parse(l[1], IC), ["15"] = double.Parse(l[2], IC) };
            }
            if (File.Exists("/proc/meminfo"))
            {
                var kb = File.ReadAllLines("/proc/meminfo").Select(x => x.Split(':')).ToDictionary(x => x[0], x => long.Parse(x[1].Trim().Split(' ')[0], IC) * 1024);
                long total = kb["MemTotal"], used = total - kb.GetValueOrDefault("MemAvailable");
                m["mem"] = new JsonObject { ["total"] = total, ["used"] = used, ["pct"] = Math.Round(100.0 * used / total, 1), ["swap_total"] = kb.GetValueOrDefault("SwapTotal"), ["swap_used"] = kb.GetValueOrDefault("SwapTotal") - kb.GetValueOrDefault("SwapFree") };
            }
            // Each core's busy share since boot (/proc/stat: user nice system idle iowait ...).
            if (File.Exists("/proc/stat"))
                m["cores"] = Arr(File.ReadAllLines("/proc/stat").Where(x => x.StartsWith("cpu") && char.IsDigit(x[3])).Select(x =>
                {
                    var f = x.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    double all = f.Skip(1).Take(8).Sum(v => double.Parse(v, IC)), idle = double.Parse(f[4], IC) + double.Parse(f[5], IC);
                    return (JsonNode)new JsonObject { ["id"] = f[0][3..], ["pct"] = all > 0 ? Math.Round(100 * (all - idle) / all, 1) : 0 };
                }));
            m["processes"] = new JsonObject
            {
                ["rows"] = new JsonArray(new JsonObject
                {
                    ["pid"] = me.Id, ["name"] = me.ProcessName, ["user"] = Environment.UserName,
                    ["cpu"] = Math.Round(me.TotalProcessorTime.TotalSeconds, 1), ["rss"] = me.WorkingSet64, ["cmd"] = Environment.CommandLine,
                }),
                ["note"] = "Only the stand-in's own process is listed.",
            };
            return m;
        }

        // ---------- updates ----------

        static int[] Ver(string v) => v.Split('-')[^1].Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).Concat([0, 0, 0]).Take(3).ToArray();

        static IEnumerable<JsonObject> Releases(Store s) => s.Rows("releases")
            .OrderByDescending(r => Ver(S(r, "version"))[0]).ThenByDescending(r => Ver(S(r, "version"))[1]).ThenByDescending(r => Ver(S(r, "version"))[2]);

        static JsonObject Feed(Call c)
        {
            var latest = Releases(c.Store).FirstOrDefault() ?? throw new Refusal(404, "No release is published.");
            return new JsonObject
            {
                ["channel"] = "alpha-" + S(latest, "version"),
                ["version"] = S(latest, "version"),
                ["built"] = S(latest, "built"),
                ["notes"] = S(latest, "notes"),
                ["url"] = c.Store.BaseUrl + "downloads/" + S(latest, "file"),
                ["bytes"] = latest["size"]?.DeepClone(),
                ["changelog"] = Arr(Releases(c.Store).Select(r => (JsonNode)new JsonObject
                {
                    ["version"] = "alpha-" + S(r, "version"), ["built"] = S(r, "built"), ["items"] = r["items"]?.DeepClone() ?? new JsonArray(),
                })),
            };
        }

        static JsonObject DownloadBuild(Call c)
        {
            string file = Uri.UnescapeDataString(c.Path["downloads/".Length..]);
            var r = c.Store.Rows("releases").FirstOrDefault(x => S(x, "file") == file) ?? throw new Refusal(404, "No such download: " + file);
            var head = System.Text.Encoding.ASCII.GetBytes((S(r, "header").Length > 0 ? S(r, "header") : "MZ") + " WelriNex " + S(r, "version") + "\n");
            var bytes = new byte[Math.Max(head.Length, (long?)r["size"] ?? 0)];
            head.CopyTo(bytes, 0);
            return new JsonObject { ["file_base64"] = Convert.ToBase64String(bytes) };
        }

        static JsonObject BackupState(Call c)
        {
            var run = LastRun(c.Store);
            string state = run == null ? "idle" : State(run);
            var last = c.Store.Rows("backup_restores").LastOrDefault();
            return new JsonObject
            {
                ["running"] = state == "running",
                ["locked"] = state == "running",
                ["auto"] = B(c.Store.Company["backup_auto"]),
                ["message"] = run == null ? "" : (S(run, "mode") == "quick" ? "Quick backup " : "Backup ") + (state == "done" ? "finished: " + S(run, "zip") : state) + ".",
                ["run"] = new JsonObject { ["harmony_running"] = false, ["restored"] = last == null ? "" : S(last, "file") },
                ["backups"] = Arr(Ready(c.Store).Select(b => (JsonNode)new JsonObject { ["name"] = S(b, "name"), ["size"] = b["size"]?.DeepClone() })),
            };
        }
    }
}

public static partial class Routes
{
    static void AddAdmin()
    {
        foreach (var kv in Actions.AdminDesk.RouteHandlers) All[kv.Key] = kv.Value;
    }
}
