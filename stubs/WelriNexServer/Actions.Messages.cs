// The stand-in's mail, texting, notification and sticky-note actions.
// A mail row keeps folder (inbox, sent, drafts, archive, trash or a made folder's slug), from,
// from_name, to, cc, subject, body, date (yyyy-MM-dd HH:mm) and is_read; a trashed row remembers
// in "was" where it came from. Attachments are the mail_files table (message_id, name, base64).
// A text is an im_messages row (direction in/out, phone, body, date, is_read, media); a thread is
// every text to or from one number (its digits), named after the client with that number.
using System.Globalization;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddMessages()
    {
        foreach (var kv in Messages.Handlers) All[kv.Key] = kv.Value;
    }

    // A class of its own, so its helpers cannot clash with the other areas' names.
    internal static class Messages
    {
        public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new()
        {
            ["mail_list"] = MailList,
            ["mail_get"] = MailGet,
            ["mail_file"] = MailFile,
            ["mail_send"] = c => Compose(c, "sent"),
            ["mail_draft"] = c => Compose(c, "drafts"),
            ["mail_templates"] = c => new JsonObject { ["templates"] = Arr(c.Store.Rows("mail_templates").Select(t => t.DeepClone())) },
            ["mail_signature"] = Signature,
            ["mail_folder"] = NewFolder,
            ["mail_move"] = c => { var m = Mail(c); var to = c.Str("folder"); if (!Folders(c.Store).Any(f => F(f, "slug") == to)) throw new Refusal(400, "No such folder: " + to); m["folder"] = to; c.Store.Wrote("mail"); return new JsonObject(); },
            ["mail_delete"] = MailDelete,
            ["mail_bulk"] = MailDelete,
            ["mail_restore"] = c => { var m = Mail(c); m["folder"] = F(m, "was").Length > 0 ? F(m, "was") : "inbox"; m.Remove("was"); c.Store.Wrote("mail"); return new JsonObject(); },
            ["mail_empty"] = EmptyTrash,
            ["mail_empty_trash"] = EmptyTrash,
            ["im_threads"] = c => new JsonObject { ["threads"] = Arr(Threads(c.Store).Select(t => (JsonNode?)t.View)) },
            ["im_open"] = ImOpen,
            ["im_send"] = c => { var t = Thread(c); Text(c.Store, t.Phone, c.Str("text")); return new JsonObject(); },
            ["im_sms"] = ImSms,
            ["im_search"] = ImSearch,
            ["im_media"] = ImMedia,
            ["im_delete"] = c => { var t = Thread(c); foreach (var m in t.Texts) c.Store.Table("im_messages").Remove(m); c.Store.Wrote("im_messages"); return new JsonObject(); },
            ["notification_read"] = NoteRead,
            ["notification_delete"] = c => c.Store.Delete("notifications", c.Long("id")) ? new JsonObject() : throw new Refusal(400, "That notification is already gone."),
            ["clear_nightshift"] = ClearNightshift,
            ["nightshift_reminders_seen"] = c => { foreach (var n in Reminders(c.Store, c.Str("kind")).Where(n => c.Long("last_id") <= 0 || Store.Id(n) <= c.Long("last_id"))) n["is_read"] = 1; c.Store.Wrote("notifications"); return new JsonObject { ["ok"] = true }; },
            ["sticky_list"] = c => new JsonObject { ["notes"] = Arr(c.Store.Rows("sticky_notes").Select(n => (JsonNode?)Note(n))) },
            ["sticky_get"] = c => new JsonObject { ["note"] = Note(Sticky(c)) },
            ["sticky_save"] = StickySave,
            ["sticky_delete"] = c => c.Store.Delete("sticky_notes", c.Long("id")) ? new JsonObject() : throw new Refusal(400, "That note is already gone."),
            ["sticky_clear_pins"] = c => { foreach (var n in c.Store.Rows("sticky_notes")) n["is_nag"] = false; c.Store.Wrote("sticky_notes"); return new JsonObject(); },
            ["review"] = Review,
            ["quality_board"] = QualityBoard,
            ["quality_delete"] = c => c.Store.Delete("quality_ratings", c.Long("id")) ? new JsonObject() : throw new Refusal(400, "That rating is already gone."),
            ["helpdesk"] = Helpdesk,
        };

        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string Now => DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv);
        static bool Is(JsonObject r, string k) => F(r, k) is "true" or "True" or "1";
        static string Digits(string s) => new(s.Where(char.IsDigit).ToArray());

        // ---------- mail ----------

        static readonly (string Slug, string Name)[] Standard = [("inbox", "Inbox"), ("sent", "Sent"), ("drafts", "Drafts"), ("archive", "Archive"), ("trash", "Trash")];

        static IEnumerable<JsonObject> Folders(Store s) =>
            Standard.Select(f => new JsonObject { ["slug"] = f.Slug, ["name"] = f.Name }).Concat(s.Rows("mail_folders").Select(f => f.DeepClone().AsObject()));

        static JsonObject Mail(Call c, long id = 0)
        {
            if (id == 0) id = c.Long("id");
            if (id < 1) throw new Refusal(400, "The message id is missing.");
            return c.Store.Find("mail", id) ?? throw new Refusal(400, "That message is no longer there.");
        }

        static string From(Store s, JsonObject m) => F(m, "from").Length > 0 ? F(m, "from") : F(s.Company, "email");
        static string FromName(Store s, JsonObject m) => F(m, "from_name").Length > 0 ? F(m, "from_name") : From(s, m) == F(s.Company, "email") ? F(s.Company, "name") : "";

        static JsonObject MailList(Call c)
        {
            string folder = c.Str("folder").Length > 0 ? c.Str("folder") : "inbox", q = c.Str("q");
            var all = c.Store.Rows("mail").ToList();
            var counts = new JsonObject();
            foreach (var f in Folders(c.Store)) counts[F(f, "slug")] = all.Count(m => F(m, "folder") == F(f, "slug"));
            counts["inbox_unread"] = all.Count(m => F(m, "folder") == "inbox" && !Is(m, "is_read"));
            var rows = all.Where(m => F(m, "folder") == folder)
                .Where(m => q.Length == 0 || new[] { F(m, "from"), F(m, "from_name"), F(m, "to"), F(m, "subject"), F(m, "body") }.Any(x => x.Contains(q, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(m => F(m, "date"), StringComparer.Ordinal).ThenByDescending(Store.Id);
            return new JsonObject
            {
                ["identity"] = F(c.Store.Company, "email"),
                ["from_name"] = F(c.Store.Company, "name"),
                ["folders"] = Arr(Folders(c.Store)),
                ["counts"] = counts,
                ["messages"] = Arr(rows.Select(m => (JsonNode?)new JsonObject
                {
                    ["id"] = Store.Id(m), ["is_read"] = Is(m, "is_read"), ["to"] = F(m, "to"), ["from_name"] = FromName(c.Store, m),
                    ["from_email"] = From(c.Store, m), ["subject"] = F(m, "subject"), ["when"] = F(m, "date"),
                })),
                ["total_label"] = rows.Count() + " in " + folder,
            };
        }

        static JsonArray Files(Store s, long id) =>
            Arr(s.Rows("mail_files").Where(f => Lng(f, "message_id") == id).Select(f => (JsonNode?)new JsonObject { ["id"] = Store.Id(f), ["name"] = F(f, "name") }));

        static JsonObject MailGet(Call c)
        {
            var m = Mail(c);
            if (!Is(m, "is_read")) { m["is_read"] = 1; c.Store.Wrote("mail"); }
            return new JsonObject
            {
                ["message"] = new JsonObject
                {
                    ["id"] = Store.Id(m), ["folder"] = F(m, "folder"), ["from_name"] = FromName(c.Store, m), ["from_email"] = From(c.Store, m),
                    ["to"] = F(m, "to"), ["cc"] = F(m, "cc"), ["subject"] = F(m, "subject"), ["body"] = F(m, "body"), ["when"] = F(m, "date"),
                    ["attachments"] = Files(c.Store, Store.Id(m)),
                },
            };
        }

        static JsonObject MailFile(Call c)
        {
            if (c.Str("op") == "list") return new JsonObject { ["attachments"] = Files(c.Store, Mail(c, c.Long("message_id")) is var m ? Store.Id(m) : 0) };
            var f = c.Store.Find("mail_files", c.Long("id")) ?? throw new Refusal(400, "That attachment is no longer there.");
            return new JsonObject { ["filename"] = F(f, "name"), ["pdf_base64"] = F(f, "data_base64") };
        }

        /// <summary>Sends (folder sent) or keeps a draft (folder drafts). A draft being edited
        /// (id) is replaced; its files stay with it unless new ones come.</summary>
        static JsonObject Compose(Call c, string folder)
        {
            string to = c.Str("to"), cc = c.Str("cc");
            var bad = to.Split(',', ';').Concat(cc.Split(',', ';')).Select(a => a.Trim()).Where(a => a.Length > 0 && !(a.Contains('@') && a.IndexOf('@') > 0 && a.LastIndexOf('.') > a.IndexOf('@'))).ToList();
            if (bad.Count > 0) throw new Refusal(400, "Not an email address: " + bad[0]);
            if (folder == "sent" && to.Length == 0) throw new Refusal(400, "Add at least one recipient.");
            if (folder == "sent" && c.Str("subject").Length == 0 && c.Str("body").Length == 0) throw new Refusal(400, "The message is empty.");
            var draft = c.Long("id") > 0 ? c.Store.Find("mail", c.Long("id")) : null;
            if (draft != null && F(draft, "folder") != "drafts") draft = null;
            var row = draft ?? new JsonObject();
            row["folder"] = folder; row["from"] = F(c.Store.Company, "email"); row["from_name"] = F(c.Store.Company, "name");
            row["to"] = to; row["cc"] = cc; row["subject"] = c.Str("subject"); row["body"] = (string?)c.Req["body"] ?? ""; row["date"] = Now; row["is_read"] = 1;
            if (draft == null) c.Store.Insert("mail", row); else c.Store.Wrote("mail");
            if (c.Req["files"] is JsonArray files && files.Count > 0)
            {
                foreach (var old in c.Store.Rows("mail_files").Where(f => Lng(f, "message_id") == Store.Id(row)).ToList()) c.Store.Table("mail_files").Remove(old);
                foreach (var f in files.OfType<JsonObject>())
                    c.Store.Insert("mail_files", new JsonObject { ["message_id"] = Store.Id(row), ["name"] = F(f, "name"), ["data_base64"] = F(f, "data_base64") });
            }
            return new JsonObject { ["id"] = Store.Id(row) };
        }

        static JsonObject Signature(Call c)
        {
            if (c.Str("op") == "save")
            {
                c.Store.Company["mail_signature"] = (string?)c.Req["plain"] ?? "";
                c.Store.Wrote("settings");
            }
            return new JsonObject { ["plain"] = F(c.Store.Company, "mail_signature"), ["from"] = F(c.Store.Company, "email") };
        }

        static JsonObject NewFolder(Call c)
        {
            string name = c.Str("name"), slug = new string(name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
            if (slug.Length == 0) throw new Refusal(400, "Give the folder a name.");
            if (Folders(c.Store).Any(f => F(f, "slug") == slug)) throw new Refusal(400, "There is already a folder called " + name + ".");
            c.Store.Insert("mail_folders", new JsonObject { ["slug"] = slug, ["name"] = name });
            return new JsonObject { ["slug"] = slug };
        }

        /// <summary>One id or many (ids, an array or a comma list): forever or permanent, or a
        /// message already in trash, is removed; anything else goes to trash.</summary>
        static JsonObject MailDelete(Call c)
        {
            var ids = c.Req.ContainsKey("ids") ? IdList(c.Req["ids"]) : [c.Long("id")];
            bool forever = c.Str("forever") is "1" or "true" || c.Str("permanent") is "1" or "true";
            var rows = ids.Select(id => c.Store.Find("mail", id)).OfType<JsonObject>().ToList();
            if (rows.Count == 0) throw new Refusal(400, "Pick a message first.");
            foreach (var m in rows)
            {
                if (forever || F(m, "folder") == "trash") Drop(c.Store, m);
                else { m["was"] = F(m, "folder"); m["folder"] = "trash"; }
            }
            c.Store.Wrote("mail");
            return new JsonObject { ["removed"] = rows.Count };
        }

        static void Drop(Store s, JsonObject m)
        {
            foreach (var f in s.Rows("mail_files").Where(f => Lng(f, "message_id") == Store.Id(m)).ToList()) s.Table("mail_files").Remove(f);
            s.Table("mail").Remove(m);
        }

        static JsonObject EmptyTrash(Call c)
        {
            var trash = c.Store.Rows("mail").Where(m => F(m, "folder") == "trash").ToList();
            foreach (var m in trash) Drop(c.Store, m);
            c.Store.Wrote("mail");
            return new JsonObject { ["removed"] = trash.Count };
        }

        // ---------- texts ----------

        sealed record ThreadOf(long Id, string Phone, List<JsonObject> Texts, JsonObject View);

        static JsonObject? ClientByPhone(Store s, string digits) =>
            digits.Length == 0 ? null : s.Rows("clients").FirstOrDefault(cl => Digits(F(cl, "phone")) == digits);

        /// <summary>Every number texted, newest first; a thread's id is the id of its first text,
        /// so it stays while the thread lives.</summary>
        static List<ThreadOf> Threads(Store s) =>
            s.Rows("im_messages").GroupBy(m => Digits(F(m, "phone"))).Where(g => g.Key.Length > 0)
                .Select(g =>
                {
                    var texts = g.OrderBy(m => F(m, "date"), StringComparer.Ordinal).ThenBy(Store.Id).ToList();
                    var cl = ClientByPhone(s, g.Key);
                    var last = texts[^1];
                    return new ThreadOf(texts.Min(Store.Id), F(texts[0], "phone"), texts, new JsonObject
                    {
                        ["id"] = texts.Min(Store.Id), ["customer_name"] = F(cl, "name"), ["client_id"] = cl == null ? 0 : Store.Id(cl), ["channel"] = "sms",
                        ["sms_phone"] = F(texts[0], "phone"), ["last"] = F(last, "body"), ["when"] = F(last, "date"),
                        ["unread"] = texts.Count(m => F(m, "direction") == "in" && !Is(m, "is_read")),
                    });
                })
                .OrderByDescending(t => F(t.View, "when"), StringComparer.Ordinal).ToList();

        static ThreadOf Thread(Call c) =>
            Threads(c.Store).FirstOrDefault(t => t.Id == c.Long("thread_id")) ?? throw new Refusal(400, "That conversation is no longer there.");

        static JsonObject Text(Store s, string phone, string body)
        {
            if (body.Length == 0) throw new Refusal(400, "Write a message.");
            if (Digits(phone).Length < 10) throw new Refusal(400, "Not a phone number: " + phone);
            return s.Insert("im_messages", new JsonObject { ["direction"] = "out", ["phone"] = phone, ["body"] = body, ["date"] = Now, ["is_read"] = 1 });
        }

        static JsonObject ImOpen(Call c)
        {
            var t = Thread(c);
            foreach (var m in t.Texts.Where(m => !Is(m, "is_read"))) m["is_read"] = 1;
            c.Store.Wrote("im_messages");
            return new JsonObject
            {
                ["thread"] = t.View.DeepClone(),
                ["messages"] = Arr(t.Texts.Select(m => (JsonNode?)new JsonObject
                {
                    ["id"] = Store.Id(m), ["mine"] = F(m, "direction") == "out", ["body"] = F(m, "body"),
                    ["has_media"] = F(m, "media").Length > 0, ["created_at"] = F(m, "date"),
                })),
            };
        }

        /// <summary>A text to a client (contact_id, whose phone wins) or to a typed number.</summary>
        static JsonObject ImSms(Call c)
        {
            string phone = c.Str("phone");
            if (c.Long("contact_id") > 0)
                phone = F(c.Store.Find("clients", c.Long("contact_id")) ?? throw new Refusal(400, "That customer is no longer on the book."), "phone");
            if (phone.Length == 0) throw new Refusal(400, "Choose a customer or type a phone number.");
            var m = Text(c.Store, phone, c.Str("text"));
            return new JsonObject { ["id"] = Store.Id(m) };
        }

        static JsonObject ImSearch(Call c)
        {
            string q = c.Str("q"), digits = Digits(q);
            var hits = c.Store.Rows("clients").Where(cl => q.Length > 0 &&
                (F(cl, "name").Contains(q, StringComparison.OrdinalIgnoreCase) || digits.Length >= 3 && Digits(F(cl, "phone")).Contains(digits)))
                .Where(cl => F(cl, "phone").Length > 0).Take(10);
            return new JsonObject { ["contacts"] = Arr(hits.Select(cl => (JsonNode?)new JsonObject { ["id"] = Store.Id(cl), ["name"] = F(cl, "name"), ["phone"] = F(cl, "phone") })) };
        }

        static JsonObject ImMedia(Call c)
        {
            var m = Thread(c).Texts.FirstOrDefault(m => Store.Id(m) == c.Long("id")) ?? throw new Refusal(400, "That text is not in this conversation.");
            if (F(m, "media").Length == 0) throw new Refusal(400, "This message has no photo.");
            return new JsonObject { ["data_base64"] = F(m, "media") };
        }

        // ---------- notifications ----------

        /// <summary>One notification (id), or every one when no id comes (mark all read).</summary>
        static JsonObject NoteRead(Call c)
        {
            var rows = c.Long("id") > 0
                ? [c.Store.Find("notifications", c.Long("id")) ?? throw new Refusal(400, "That notification is already gone.")]
                : c.Store.Rows("notifications").ToList();
            foreach (var n in rows) n["is_read"] = 1;
            c.Store.Wrote("notifications");
            return new JsonObject();
        }

        static IEnumerable<JsonObject> Reminders(Store s, string kind) =>
            s.Rows("notifications").Where(n => string.Equals(F(n, "type"), kind.Length > 0 ? kind : "Nightshift reminder", StringComparison.OrdinalIgnoreCase));

        /// <summary>Clears the pinned reminders: the notifications of that kind go, and the pinned
        /// sticky notes are unpinned.</summary>
        static JsonObject ClearNightshift(Call c)
        {
            var gone = Reminders(c.Store, c.Str("kind")).ToList();
            foreach (var n in gone) c.Store.Table("notifications").Remove(n);
            int pins = 0;
            foreach (var n in c.Store.Rows("sticky_notes").Where(n => Is(n, "is_nag"))) { n["is_nag"] = false; pins++; }
            c.Store.Wrote("notifications");
            return new JsonObject { ["ok"] = true, ["message"] = $"{gone.Count} reminders and {pins} pins cleared." };
        }

        // ---------- sticky notes ----------

        static JsonObject Sticky(Call c) =>
            c.Store.Find("sticky_notes", c.Long("id")) ?? throw new Refusal(400, "That note is no longer there.");

        static string Plain(string html) => System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", " ").Replace("&nbsp;", " ").Trim();

        static JsonObject Note(JsonObject n)
        {
            var v = n.DeepClone().AsObject();
            string plain = Plain(F(n, "content"));
            v["preview"] = plain.Length > 80 ? plain[..80] + "…" : plain;
            foreach (var k in new[] { "is_nag", "is_bold", "is_italic", "is_underline" }) v[k] = Is(n, k);
            v["font"] = F(n, "font").Length > 0 ? F(n, "font") : F(n, "font_family");
            return v;
        }

        static JsonObject StickySave(Call c)
        {
            string content = (string?)c.Req["content"] ?? "";
            if (Plain(content).Length == 0) throw new Refusal(400, "The note is empty.");
            var n = c.Long("id") > 0 ? Sticky(c) : new JsonObject { ["created"] = Now };
            n["content"] = content;
            foreach (var k in new[] { "color", "text_color", "text_align", "font_family", "font_size" })
                if (c.Req.ContainsKey(k)) n[k] = c.Str(k);
            n["is_nag"] = c.Str("is_nag") is "1" or "true";
            // The board's editor sends is_bold, font and a bare size; the card editor bold and "Npx".
            foreach (var k in new[] { "bold", "italic", "underline" }) n["is_" + k] = c.Str(k) is "1" or "true" || c.Str("is_" + k) is "1" or "true";
            if (c.Req.ContainsKey("font")) n["font"] = c.Str("font");
            if (c.Long("id") > 0) c.Store.Wrote("sticky_notes"); else c.Store.Insert("sticky_notes", n);
            return new JsonObject { ["id"] = Store.Id(n) };
        }

        // ---------- review requests ----------

        /// <summary>The review queue: ready (clients with an email, not asked and not hidden),
        /// requested (review_requests) and hidden; draft fills a template, send_one mails it.</summary>
        static JsonObject Review(Call c)
        {
            var s = c.Store;
            JsonObject Client() => s.Find("clients", c.Long("client_id")) ?? throw new Refusal(400, "That customer is no longer on the book.");
            JsonObject Who(JsonObject cl) => new() { ["id"] = Store.Id(cl), ["client_id"] = Store.Id(cl), ["name"] = F(cl, "name"), ["email"] = F(cl, "email"), ["city"] = F(cl, "city") };
            List<JsonObject> Sites() => IdList(c.Req["sites"]).Select(id => s.Find("review_sources", id)).OfType<JsonObject>().ToList();
            switch (c.Str("op"))
            {
                case "list":
                {
                    string q = c.Str("q");
                    var asked = s.Rows("review_requests").Select(r => Lng(r, "client_id")).ToHashSet();
                    var people = s.Rows("clients").Where(cl => q.Length == 0 || F(cl, "name").Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
                    return new JsonObject
                    {
                        ["ready"] = Arr(people.Where(cl => F(cl, "email").Contains('@') && !Is(cl, "review_hidden") && !asked.Contains(Store.Id(cl))).Select(cl => (JsonNode?)Who(cl))),
                        ["requested"] = Arr(s.Rows("review_requests").Select(r => (JsonNode?)new JsonObject
                        {
                            ["request_id"] = Store.Id(r), ["client_id"] = Lng(r, "client_id"), ["name"] = F(s.Find("clients", Lng(r, "client_id")), "name"),
                            ["email"] = F(r, "to"), ["sites"] = r["sites"]?.DeepClone() ?? new JsonArray(), ["sent_at"] = F(r, "date"),
                        })),
                        ["hidden"] = Arr(people.Where(cl => Is(cl, "review_hidden")).Select(cl => (JsonNode?)Who(cl))),
                        ["sources"] = Arr(s.Rows("review_sources").Select(r => r.DeepClone())),
                    };
                }
                case "draft":
                {
                    var cl = Client();
                    var templates = s.Rows("review_templates").ToList();
                    var t = templates.FirstOrDefault(x => F(x, "slug") == c.Str("template")) ?? templates.FirstOrDefault() ?? new JsonObject();
                    string links = string.Join("\n", Sites().Select(x => F(x, "name") + ": " + F(x, "url")));
                    return new JsonObject
                    {
                        ["already"] = s.Rows("review_requests").Any(r => Lng(r, "client_id") == Store.Id(cl)), ["to"] = F(cl, "email"),
                        ["name"] = F(cl, "name"), ["city"] = F(cl, "city"),
                        ["templates"] = Arr(templates.Select(x => (JsonNode?)new JsonObject { ["title"] = F(x, "title"), ["slug"] = F(x, "slug") })),
                        ["template"] = F(t, "slug"), ["subject"] = F(t, "subject").Replace("{company}", F(s.Company, "name")),
                        ["text"] = F(t, "text").Replace("{first}", F(cl, "first")).Replace("{company}", F(s.Company, "name")) + (links.Length > 0 ? "\n\n" + links : ""),
                    };
                }
                case "send_one":
                {
                    var cl = Client();
                    string to = c.Str("to");
                    if (!to.Contains('@')) throw new Refusal(400, "No email address to send to.");
                    if (Sites().Count == 0) throw new Refusal(400, "Pick at least one review site.");
                    s.Insert("mail", new JsonObject { ["folder"] = "sent", ["from"] = F(s.Company, "email"), ["to"] = to, ["subject"] = c.Str("subject"), ["body"] = (string?)c.Req["text"] ?? "", ["date"] = Now, ["is_read"] = 1 });
                    s.Insert("review_requests", new JsonObject { ["client_id"] = Store.Id(cl), ["to"] = to, ["sites"] = Arr(Sites().Select(x => (JsonNode?)F(x, "name"))), ["date"] = Now });
                    return new JsonObject { ["ok"] = true };
                }
                case "hide":
                case "unhide":
                    Client()["review_hidden"] = c.Str("op") == "hide";
                    s.Wrote("clients");
                    return new JsonObject();
                case "unsend":
                {
                    var r = s.Find("review_requests", c.Long("id")) ?? s.Rows("review_requests").FirstOrDefault(x => Lng(x, "client_id") == c.Long("client_id"))
                        ?? throw new Refusal(400, "That request is no longer there.");
                    s.Delete("review_requests", Store.Id(r));
                    return new JsonObject();
                }
                default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
            }
        }

        /// <summary>The review sheet's own route, api/reviews/{client id}/send with to, subject and text
        /// (SendCurrentReview, MainWindow.ReviewMailSend.cs): mails it and records the request, as send_one
        /// does, for the active review sites.</summary>
        internal static JsonObject ReviewRoute(Call c)
        {
            var s = c.Store;
            var cl = s.Find("clients", long.TryParse(c.Path.Split('/')[2], out var id) ? id : 0) ?? throw new Refusal(400, "That customer is no longer on the book.");
            string to = c.Str("to");
            if (!to.Contains('@')) throw new Refusal(400, "No email address to send to.");
            s.Insert("mail", new JsonObject { ["folder"] = "sent", ["from"] = F(s.Company, "email"), ["to"] = to, ["subject"] = c.Str("subject"), ["body"] = (string?)c.Req["text"] ?? "", ["date"] = Now, ["is_read"] = 1 });
            s.Insert("review_requests", new JsonObject { ["client_id"] = Store.Id(cl), ["to"] = to, ["sites"] = Arr(ReviewSites(s).Select(x => (JsonNode?)F(x as JsonObject, "name"))), ["date"] = Now });
            return new JsonObject { ["ok"] = true, ["sent"] = new JsonArray(to), ["stored"] = new JsonArray() };
        }

        // ---------- service quality ----------

        static JsonObject QualityBoard(Call c)
        {
            var rows = c.Store.Rows("quality_ratings").OrderByDescending(r => F(r, "date"), StringComparer.Ordinal).Select(r =>
            {
                var cl = c.Store.Find("clients", Lng(r, "client_id"));
                return (JsonNode?)new JsonObject
                {
                    ["id"] = Store.Id(r), ["score"] = Lng(r, "score"), ["when"] = F(r, "date"), ["comment"] = F(r, "comment"), ["service"] = F(r, "service"),
                    ["provider"] = F(r, "provider"), ["name"] = F(cl, "name"), ["email"] = F(cl, "email"), ["phone"] = F(cl, "phone"),
                };
            }).ToList();
            double avg = rows.Count == 0 ? 0 : rows.Average(r => (double)Lng(r!.AsObject(), "score"));
            return new JsonObject { ["rows"] = Arr(rows), ["headline"] = rows.Count == 0 ? "No ratings yet" : $"{avg.ToString("0.0", Inv)} average over {rows.Count} ratings" };
        }

        // ---------- help desk ----------

        static JsonObject Helpdesk(Call c)
        {
            var s = c.Store;
            JsonObject Ticket(long id) => s.Find("help_tickets", id) ?? throw new Refusal(400, "That ticket is no longer there.");
            JsonObject Thread(JsonObject t) => new()
            {
                ["ticket"] = new JsonObject { ["id"] = Store.Id(t), ["number"] = F(t, "number"), ["subject"] = F(t, "subject"), ["status"] = F(t, "status") },
                ["messages"] = Arr(s.Rows("help_messages").Where(m => Lng(m, "ticket_id") == Store.Id(t)).Select(m => (JsonNode?)new JsonObject
                    { ["sender_name"] = F(m, "sender_name"), ["message"] = F(m, "message"), ["created_at"] = F(m, "date") })),
            };
            string who = F(c.Session?.User, "name");
            switch (c.Str("op"))
            {
                case "search":
                {
                    string q = c.Str("q");
                    var hits = s.Rows("help_articles").Where(a => q.Length == 0 || new[] { F(a, "title"), F(a, "summary"), F(a, "body"), F(a, "category") }.Any(x => x.Contains(q, StringComparison.OrdinalIgnoreCase)));
                    return new JsonObject { ["articles"] = Arr(hits.Select(a => (JsonNode?)new JsonObject { ["id"] = Store.Id(a), ["category"] = F(a, "category"), ["title"] = F(a, "title"), ["summary"] = F(a, "summary") })) };
                }
                case "article":
                {
                    var a = s.Find("help_articles", c.Long("id")) ?? throw new Refusal(400, "That article is no longer there.");
                    return new JsonObject { ["article"] = new JsonObject { ["title"] = F(a, "title"), ["body"] = F(a, "body") } };
                }
                case "chat":
                {
                    // The assistant answers with the best-matching article, or points at a ticket.
                    var words = c.Str("message").Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 3).ToList();
                    var best = s.Rows("help_articles").OrderByDescending(a => words.Count(w => (F(a, "title") + " " + F(a, "body")).Contains(w, StringComparison.OrdinalIgnoreCase))).FirstOrDefault();
                    bool hit = best != null && words.Any(w => (F(best, "title") + " " + F(best, "body")).Contains(w, StringComparison.OrdinalIgnoreCase));
                    return new JsonObject { ["reply"] = hit ? F(best, "title") + ": " + F(best, "summary") : "I could not find an article on that. Open a ticket and the support team will answer." };
                }
                case "create_ticket":
                {
                    if (c.Str("subject").Length == 0) throw new Refusal(400, "Give the ticket a subject.");
                    if (c.Str("description").Length == 0) throw new Refusal(400, "Describe the problem.");
                    var t = s.Insert("help_tickets", new JsonObject { ["subject"] = c.Str("subject"), ["priority"] = c.Str("priority"), ["status"] = "open", ["date"] = Now, ["context"] = c.Str("chat_context") });
                    t["number"] = "T-" + (1000 + Store.Id(t)).ToString(Inv);
                    s.Insert("help_messages", new JsonObject { ["ticket_id"] = Store.Id(t), ["sender_name"] = who, ["message"] = c.Str("description"), ["date"] = Now });
                    return new JsonObject { ["ticket_number"] = F(t, "number") };
                }
                case "my_tickets":
                    return new JsonObject { ["tickets"] = Arr(s.Rows("help_tickets").OrderByDescending(Store.Id).Select(t => (JsonNode?)new JsonObject
                        { ["id"] = Store.Id(t), ["number"] = F(t, "number"), ["ticket_number"] = F(t, "number"), ["subject"] = F(t, "subject"), ["status"] = F(t, "status"), ["created_at"] = F(t, "date") })) };
                case "thread":
                    return Thread(Ticket(c.Long("id")));
                case "reply":
                {
                    var t = Ticket(c.Long("ticket_id"));
                    if (c.Str("message").Length == 0) throw new Refusal(400, "Write a reply.");
                    s.Insert("help_messages", new JsonObject { ["ticket_id"] = Store.Id(t), ["sender_name"] = who, ["message"] = c.Str("message"), ["date"] = Now });
                    return new JsonObject();
                }
                default: throw new Refusal(400, "Unknown op: " + c.Str("op"));
            }
        }
    }
}

public static partial class Routes
{
    static void AddMessages() => All["api/reviews/"] = Actions.Messages.ReviewRoute;
}
