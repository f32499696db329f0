// The stand-in's billing actions: the invoice desk and editor (invoice_open, invoice_info,
// invoice_save, invoice_notify, invoice_void, invoice_credit, invoice_adjust), taking a payment
// (pay_prep, pay_charge, invoice_pay, client_invoice_paid), the payment log (screen "payments"),
// the collections board (collections and its ops), the gift cards desk (gift, gift_revoke) and
// the dashboard card's Print (route api/index.php?api=invoice_print).
// An invoice row keeps its lines in "items", the sum of its counted payments in "paid" and its
// dates as "date" (the invoice date), due_date and service_date. Each payment is a row of the
// payments table (invoice_id, client_id, client, method, amount, date, time); a payment taken off
// the invoice is kept with "ignored" = 1, a refund is a negative amount. Account credit is the
// credits table (client_id, amount, note), as the client sheet reads it.
// Card charges go to the card processor, a billing service this machine cannot reach: Processor
// below stands in for it and answers "unpaid" unless a test's own call sets Processor.Approve.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddBilling()
    {
        foreach (var kv in Billing.Handlers) All[kv.Key] = kv.Value;
        var screen = All["screen"];
        All["screen"] = c => c.Str("screen") == "payments" ? Billing.PaymentLog(c) : screen(c);
    }

    /// <summary>The card processor's stand-in: every charge comes back unpaid unless a test's own
    /// code sets Approve; nothing else in the stand-in or the app ever sets it.</summary>
    public static class Processor
    {
        public static bool Approve { get; set; }

        internal static (bool Paid, string Status) Charge(double amount) =>
            Approve && amount >= 0.5 ? (true, "succeeded") : (false, "requires_payment_method");
    }

    // A class of its own, so its helpers cannot clash with the other areas' names.
    internal static class Billing
    {
        public static readonly Dictionary<string, Func<Call, JsonObject>> Handlers = new()
        {
            ["invoice_open"] = OpenInvoice,
            ["invoice_info"] = Info,
            ["invoice_save"] = SaveInvoice,
            ["invoice_notify"] = NotifyInvoice,
            ["invoice_void"] = VoidInvoice,
            ["invoice_credit"] = CreditInvoice,
            ["invoice_adjust"] = Adjust,
            ["pay_prep"] = Prep,
            ["pay_charge"] = Charge,
            ["invoice_pay"] = Pay,
            ["client_invoice_paid"] = c => { var inv = Invoice(c, "invoice_id", "id"); PayRest(c.Store, inv, "other", "", "Marked paid from the client sheet"); return Reply(c.Store, inv); },
            ["collections"] = Collections,
            // The call log sends its verb in "action" (MainWindow.DownloadAndCollectionMenus.cs), which replaces the
            // envelope's action name; it arrives as this.
            ["called"] = c => { LogCall(c, Invoice(c, "invoice_id"), "called"); return new JsonObject(); },
            ["gift"] = c => c.Str("op") switch
            {
                "list" or "" => GiftList(c.Store),
                "revoke" => Revoke(c),
                var op => throw new Refusal(400, "Unknown gift card op: " + op),
            },
            ["gift_revoke"] = Revoke,
        };

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // ---------- readers ----------

        static string S(JsonObject? r, string k) => F(r, k);

        static long L(JsonObject? r, string k) => Clients.L(r, k);
        static bool Num(string s, out double d) => Clients.Num(s, out d);
        static double D(JsonObject? r, string k) => Clients.D(r, k);
        static bool B(JsonObject? r, string k) => Clients.B(r?[k]);
        static JsonArray Arr(IEnumerable<JsonNode?> xs) => new(xs.ToArray());
        static double R2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
        static string Ymd(DateTime d) => d.ToString("yyyy-MM-dd", IC);
        static DateTime? Day(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd", IC, DateTimeStyles.None, out var d) ? d : null;

        static double Amount(Call c, string key = "amount")
        {
            if (!Num(c.Str(key), out var a) || a <= 0) throw new Refusal(400, "Enter an amount above zero.");
            return R2(a);
        }

        static JsonObject Invoice(Call c, params string[] keys)
        {
            long id = keys.Select(c.Long).FirstOrDefault(n => n > 0);
            if (id <= 0) throw new Refusal(400, "The invoice id is missing.");
            return c.Store.Find("invoices", id) ?? throw new Refusal(400, $"There is no invoice #{id}.");
        }

        static JsonObject Client(Store s, JsonObject inv) => s.Find("clients", L(inv, "client_id")) ?? new JsonObject();

        static string Name(JsonObject cl) => $"{S(cl, "first")} {S(cl, "last")}".Trim() is { Length: > 0 } n ? n : S(cl, "name");

        static double CreditOf(Store s, long clientId) =>
            clientId > 0 ? R2(s.Rows("credits").Where(x => L(x, "client_id") == clientId && !B(x, "archived")).Sum(x => D(x, "amount"))) : 0;

        static IEnumerable<JsonObject> PaymentsOf(Store s, JsonObject inv) => s.Rows("payments").Where(p => L(p, "invoice_id") == Store.Id(inv));

        internal static bool Void(JsonObject inv) => S(inv, "status").Equals("void", StringComparison.OrdinalIgnoreCase);

        // ---------- the invoice's sums ----------

        static (double Sub, double Tax, double Cc, double Total) Sums(JsonObject inv)
        {
            if (inv["items"] is not JsonArray items || items.Count == 0) return (D(inv, "total"), 0, 0, D(inv, "total"));
            double sub = items.OfType<JsonObject>().Where(i => S(i, "description").Trim().Length > 0)
                .Sum(i => R2((D(i, "quantity") == 0 ? 1 : D(i, "quantity")) * D(i, "unit_price")));
            double tax = R2(sub * D(inv, "tax_rate") / 100), cc = R2(R2(sub + tax) * D(inv, "cc_rate") / 100);
            return (R2(sub), tax, cc, R2(sub + tax + cc));
        }

        static double Due(JsonObject inv) => Void(inv) ? 0 : Math.Max(0, R2(D(inv, "total") - D(inv, "paid")));

        /// <summary>Recomputes the total, the paid sum and the status after any write.</summary>
        static void Settle(Store s, JsonObject inv)
        {
            inv["total"] = Sums(inv).Total;
            // A seed invoice carries what was paid before without payment rows ("paid"); it is kept
            // as paid_before and the written payments count on top of it.
            if (!inv.ContainsKey("paid_before")) inv["paid_before"] = D(inv, "paid");
            inv["paid"] = R2(D(inv, "paid_before") + PaymentsOf(s, inv).Where(p => !B(p, "ignored")).Sum(p => D(p, "amount")));
            if (Void(inv)) return;
            double total = D(inv, "total"), paid = D(inv, "paid");
            inv["status"] = total > 0.009 && paid >= total - 0.009 ? "paid" : paid > 0.009 ? "partial" : "unpaid";
            s.Wrote("invoices");
        }

        static string Label(JsonObject p)
        {
            string m = S(p, "method");
            string word = m switch
            {
                "cash" => "Cash", "check" => "Check" + (S(p, "check_number").Length > 0 ? " #" + S(p, "check_number") : ""),
                "card" => "Card" + (S(p, "last4").Length > 0 ? " ending " + S(p, "last4") : ""), "terminal" => "Card terminal",
                "ach" => "Electronic check", "account_credit" => "Account credit", "other" => "Other",
                _ => m.Length > 0 ? char.ToUpperInvariant(m[0]) + m[1..].Replace('_', ' ') : "Payment",
            };
            return D(p, "amount") < 0 ? "Refund · " + word : word;
        }

        static JsonObject Payment(Store s, JsonObject inv, string method, double amount, Call? c = null)
        {
            var cl = Client(s, inv);
            var row = new JsonObject
            {
                ["invoice_id"] = Store.Id(inv), ["client_id"] = L(inv, "client_id"), ["client"] = Name(cl),
                ["date"] = Call.Today, ["time"] = DateTime.Now.ToString("h:mm tt", IC), ["method"] = method, ["amount"] = R2(amount),
            };
            if (c != null)
                foreach (var k in new[] { "check_number", "notes", "last4", "terminal_auth", "tendered" })
                    if (c.Str(k).Length > 0) row[k] = c.Str(k);
            s.Insert("payments", row);
            Settle(s, inv);
            return row;
        }

        static void PayRest(Store s, JsonObject inv, string method, string check, string notes)
        {
            if (Void(inv)) throw new Refusal(400, "This invoice is void.");
            double due = Due(inv);
            if (due <= 0.009) throw new Refusal(400, "This invoice has no balance due.");
            var p = Payment(s, inv, method.Length > 0 ? method : "other", due);
            if (check.Length > 0) p["check_number"] = check;
            if (notes.Length > 0) p["notes"] = notes;
        }

        static void Unpay(Store s, JsonObject inv)
        {
            foreach (var p in PaymentsOf(s, inv)) p["ignored"] = true;
            inv["paid_before"] = 0;
            Settle(s, inv);
        }

        // ---------- what the editor reads ----------

        static JsonObject Full(Store s, JsonObject inv)
        {
            var cl = Client(s, inv);
            var (sub, tax, cc, total) = Sums(inv);
            var items = inv["items"] is JsonArray a && a.Count > 0 ? a.OfType<JsonObject>().ToList() : new List<JsonObject>();
            // An invoice written without lines (the seed's) reads as one line for its job at its total.
            if (items.Count == 0 && total > 0.009)
                items.Add(new JsonObject { ["description"] = S(s.Find("appointments", L(inv, "appointment_id")), "service") is { Length: > 0 } svc ? svc : "Cleaning service", ["quantity"] = 1, ["unit_price"] = total });
            var v = new JsonObject
            {
                ["id"] = Store.Id(inv), ["number"] = S(inv, "number"), ["status"] = S(inv, "status") is { Length: > 0 } st ? char.ToUpperInvariant(st[0]) + st[1..] : "",
                ["client_id"] = L(inv, "client_id") > 0 ? L(inv, "client_id").ToString(IC) : "",
                ["client"] = new JsonObject
                {
                    ["name"] = Name(cl), ["first"] = S(cl, "first"), ["last"] = S(cl, "last"), ["address"] = S(cl, "address"), ["city"] = S(cl, "city"),
                    ["state"] = S(cl, "state"), ["zip"] = S(cl, "zip"), ["phone"] = S(cl, "phone"), ["email"] = S(cl, "email"),
                },
                ["client_first"] = S(cl, "first"), ["name"] = Name(cl),
                ["items"] = Arr(items.Select(i => (JsonNode?)new JsonObject
                {
                    ["description"] = S(i, "description"), ["quantity"] = D(i, "quantity") == 0 ? 1 : D(i, "quantity"), ["unit_price"] = D(i, "unit_price"),
                    ["amount"] = R2((D(i, "quantity") == 0 ? 1 : D(i, "quantity")) * D(i, "unit_price")),
                })),
                ["invoice_date"] = S(inv, "date"), ["date"] = S(inv, "date"), ["due_date"] = S(inv, "due_date").Length > 0 ? S(inv, "due_date") : S(inv, "date"),
                ["service_date"] = S(inv, "service_date"), ["service_address"] = S(inv, "service_address"),
                ["tax_rate"] = D(inv, "tax_rate"), ["cc_rate"] = D(inv, "cc_rate"), ["notes"] = S(inv, "notes"),
                ["subtotal"] = sub, ["tax_amount"] = tax, ["cc_amount"] = cc, ["total"] = total,
                ["amount_paid"] = D(inv, "paid"), ["due"] = Due(inv), ["credit"] = CreditOf(s, L(inv, "client_id")),
                ["appointment_id"] = L(inv, "appointment_id"), ["archived"] = B(inv, "archived"),
                ["payments"] = Arr(PaymentsOf(s, inv).Select(p => (JsonNode?)new JsonObject
                {
                    ["id"] = Store.Id(p), ["label"] = Label(p), ["amount"] = D(p, "amount"), ["when"] = (S(p, "date") + " " + S(p, "time")).Trim(), ["ignored"] = B(p, "ignored") ? 1 : 0,
                })),
                ["pay_methods"] = Arr(Methods.Where(m => m.Key != "account_credit").Select(m => (JsonNode?)new JsonObject { ["key"] = m.Key, ["label"] = m.Label, ["color"] = m.Color })),
                ["common_services"] = Arr(s.Rows("services").Select(x => (JsonNode?)S(x, "name")).Where(n => ((string?)n)!.Length > 0)),
                ["cancel_short"] = S(s.Company, "cancel_short"),
            };
            return v;
        }

        static readonly (string Key, string Label, string Color)[] Methods =
            [("cash", "Cash", "#059669"), ("check", "Check", "#0F766E"), ("card", "Card", "#1D4ED8"), ("terminal", "Card terminal", "#4338CA"), ("ach", "Electronic check", "#0F172A"), ("other", "Other", "#64748B"), ("account_credit", "Account credit", "#B45309")];

        static JsonObject Row(Store s, JsonObject inv) => new()
        {
            ["id"] = Store.Id(inv), ["number"] = S(inv, "number"), ["name"] = Name(Client(s, inv)), ["date"] = S(inv, "date"),
            ["status"] = S(inv, "status"), ["total"] = D(inv, "total"), ["due"] = Due(inv),
        };

        static JsonObject Reply(Store s, JsonObject? inv)
        {
            var recent = s.Rows("invoices").Where(i => !B(i, "archived")).OrderByDescending(i => S(i, "date"), StringComparer.Ordinal).ThenByDescending(Store.Id).Take(50);
            var r = new JsonObject { ["company"] = s.Company.DeepClone(), ["recent"] = Arr(recent.Select(i => (JsonNode?)Row(s, i))) };
            if (inv != null) { r["invoice"] = Full(s, inv); r["id"] = Store.Id(inv); r["invoice_id"] = Store.Id(inv); }
            return r;
        }

        static string NextNumber(Store s) =>
            "INV-" + (s.Rows("invoices").Select(i => long.TryParse(S(i, "number").Replace("INV-", ""), out var n) ? n : 1000).DefaultIfEmpty(1000).Max() + 1).ToString(IC);

        /// <summary>A new invoice for a job: one line for the service at the job's price.</summary>
        static JsonObject ForAppointment(Store s, JsonObject a)
        {
            if (L(a, "invoice_id") > 0 && s.Find("invoices", L(a, "invoice_id")) is { } had) return had;
            var inv = s.Insert("invoices", new JsonObject
            {
                ["number"] = NextNumber(s), ["client_id"] = L(a, "client_id"), ["date"] = Call.Today, ["service_date"] = S(a, "date"),
                ["appointment_id"] = Store.Id(a), ["paid"] = 0, ["status"] = "unpaid",
                ["items"] = new JsonArray(new JsonObject { ["description"] = S(a, "service").Length > 0 ? S(a, "service") : "Cleaning visit", ["quantity"] = 1, ["unit_price"] = D(a, "price") }),
            });
            a["invoice_id"] = Store.Id(inv);
            Settle(s, inv);
            return inv;
        }

        // ---------- the invoice desk ----------

        static JsonObject OpenInvoice(Call c)
        {
            if (c.Long("id") > 0) return Reply(c.Store, Invoice(c, "id"));
            if (c.Long("appointment_id") > 0)
            {
                var a = c.Store.Find("appointments", c.Long("appointment_id")) ?? throw new Refusal(400, "That appointment is no longer on the book.");
                return Reply(c.Store, ForAppointment(c.Store, a));
            }
            return Reply(c.Store, null);
        }

        static JsonObject Info(Call c)
        {
            var inv = Invoice(c, "id");
            var cl = Client(c.Store, inv);
            return new JsonObject
            {
                ["label"] = S(inv, "number") + " · " + Name(cl), ["total"] = D(inv, "total"), ["due"] = Due(inv),
                ["client_last"] = S(cl, "last"), ["credit"] = CreditOf(c.Store, L(inv, "client_id")),
            };
        }

        static JsonObject SaveInvoice(Call c)
        {
            var s = c.Store;
            JsonObject inv;
            if (c.Long("id") > 0)
            {
                inv = Invoice(c, "id");
                if (S(inv, "status") == "paid") throw new Refusal(400, "This invoice is paid and cannot be edited.");
                if (Void(inv)) throw new Refusal(400, "This invoice is void and cannot be edited.");
            }
            else
            {
                if (c.Long("client_id") <= 0 || s.Find("clients", c.Long("client_id")) == null) throw new Refusal(400, "Choose the client to bill.");
                inv = s.Insert("invoices", new JsonObject { ["number"] = NextNumber(s), ["client_id"] = c.Long("client_id"), ["date"] = Call.Today, ["paid"] = 0 });
            }
            foreach (var (key, field) in new[] { ("invoice_date", "date"), ("due_date", "due_date"), ("service_date", "service_date") })
            {
                if (!c.Req.ContainsKey(key)) continue;
                string d = c.Str(key);
                if (d.Length > 0 && Day(d) == null) throw new Refusal(400, $"The {key.Replace('_', ' ')} is not a date (yyyy-MM-dd).");
                if (d.Length > 0 || field != "date") inv[field] = d;
            }
            foreach (var key in new[] { "service_address", "notes", "status" })
                if (c.Req.ContainsKey(key)) inv[key] = c.Str(key);
            foreach (var key in new[] { "tax_rate", "cc_rate" })
                if (c.Req.ContainsKey(key))
                {
                    if (!Num(c.Str(key), out var rate) || rate < 0 || rate > 100) throw new Refusal(400, "A rate is a percent from 0 to 100.");
                    inv[key] = rate;
                }
            if (c.Req["items"] is JsonArray items)
            {
                var lines = new JsonArray();
                foreach (var i in items.OfType<JsonObject>())
                {
                    string desc = S(i, "description").Trim();
                    if (!Num(S(i, "unit_price").Length > 0 ? S(i, "unit_price") : "0", out var price)) throw new Refusal(400, $"The price of \"{desc}\" is not a number.");
                    Num(S(i, "quantity"), out var qty);
                    if (desc.Length == 0 && price == 0) continue;
                    lines.Add(new JsonObject { ["description"] = desc, ["quantity"] = qty == 0 ? 1 : qty, ["unit_price"] = R2(price) });
                }
                inv["items"] = lines;
            }
            Settle(s, inv);
            return Reply(s, inv);
        }

        /// <summary>A one-page PDF with the invoice's lines, so the print and save steps get a real file.</summary>
        static byte[] Pdf(Store s, JsonObject inv)
        {
            var v = Full(s, inv);
            var lines = new List<string> { S(s.Company, "name"), "Invoice " + S(inv, "number") + "   " + S(inv, "date"), "Bill to: " + S(v["client"] as JsonObject, "name"), "" };
            foreach (var i in (v["items"] as JsonArray ?? []).OfType<JsonObject>())
                lines.Add($"{S(i, "description")}   {D(i, "quantity")} x {D(i, "unit_price"):0.00} = {D(i, "amount"):0.00}");
            lines.Add("");
            lines.Add($"Total {D(v, "total"):0.00}   Paid {D(v, "amount_paid"):0.00}   Due {D(v, "due"):0.00}");
            var text = new StringBuilder("BT /F1 12 Tf 50 760 Td 16 TL\n");
            foreach (var l in lines) text.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            text.Append("ET");
            string stream = text.ToString();
            var objs = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {Encoding.ASCII.GetByteCount(stream)} >>\nstream\n{stream}\nendstream", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offs = new List<int>();
            for (int i = 0; i < objs.Length; i++) { offs.Add(Encoding.ASCII.GetByteCount(pdf.ToString())); pdf.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offs) pdf.Append(o.ToString("D10", IC)).Append(" 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        /// <summary>The dashboard card's Print (PrintDashInvoice) takes the invoice's PDF as the
        /// body of api/index.php?api=invoice_print&amp;id=N.</summary>
        internal static JsonObject Print(Call c)
        {
            if (c.Session == null) throw new Refusal(401, "Please sign in again.");
            long id = long.TryParse(HttpUtility.ParseQueryString(c.Query)["id"], out var n) ? n : 0;
            var inv = c.Store.Find("invoices", id) ?? throw new Refusal(404, $"There is no invoice #{id}.");
            return new JsonObject { ["file_base64"] = Convert.ToBase64String(Pdf(c.Store, inv)) };
        }

        static JsonObject NotifyInvoice(Call c)
        {
            var s = c.Store;
            var inv = Invoice(c, "id");
            var cl = Client(s, inv);
            switch (c.Str("op"))
            {
                case "sms":
                    if (S(cl, "phone").Length == 0) throw new Refusal(400, "This client has no phone number for a text.");
                    s.Insert("invoice_sends", new JsonObject { ["invoice_id"] = Store.Id(inv), ["channel"] = "sms", ["to"] = S(cl, "phone"), ["date"] = Call.Today, ["body"] = $"Invoice {S(inv, "number")} from {S(s.Company, "name")}: ${Due(inv):0.00} due." });
                    return new JsonObject { ["to"] = S(cl, "phone") };
                case "email":
                    // The credit notice sends no address: it goes to the client's email on file.
                    string to = Clients.NeedEmail(c.Req.ContainsKey("to") ? c.Str("to") : S(cl, "email"));
                    if (c.Str("subject").Length == 0) throw new Refusal(400, "The email needs a subject.");
                    s.Insert("invoice_sends", new JsonObject { ["invoice_id"] = Store.Id(inv), ["channel"] = "email", ["to"] = to, ["subject"] = c.Str("subject"), ["body"] = c.Str("body"), ["date"] = Call.Today });
                    return new JsonObject { ["to"] = to };
                case "pdf":
                    return new JsonObject { ["pdf_base64"] = Convert.ToBase64String(Pdf(s, inv)), ["filename"] = S(inv, "number") + ".pdf" };
                case "unapply":
                    var p = PaymentsOf(s, inv).FirstOrDefault(x => Store.Id(x) == c.Long("payment_id")) ?? throw new Refusal(400, "That payment is not on this invoice.");
                    if (B(p, "ignored")) throw new Refusal(400, "That payment is already off this invoice.");
                    p["ignored"] = true;
                    Settle(s, inv);
                    return Reply(s, inv);
                default:
                    throw new Refusal(400, "Unknown invoice notice: " + c.Str("op"));
            }
        }

        static JsonObject VoidInvoice(Call c)
        {
            var inv = Invoice(c, "id");
            if (Void(inv)) throw new Refusal(400, "This invoice is already void.");
            if (D(inv, "paid") > 0.009)
                throw new Refusal(400, "This invoice has payments. Refund or remove them before voiding.");
            inv["status"] = "void";
            c.Store.Wrote("invoices");
            return Reply(c.Store, inv);
        }

        static JsonObject CreditInvoice(Call c)
        {
            var s = c.Store;
            var inv = Invoice(c, "id");
            long clientId = c.Long("client_id") > 0 ? c.Long("client_id") : L(inv, "client_id");
            if (clientId <= 0) throw new Refusal(400, "This invoice has no customer to credit.");
            switch (c.Str("op"))
            {
                case "issue":
                {
                    double amount = Amount(c);
                    s.Insert("credits", new JsonObject { ["client_id"] = clientId, ["date"] = Call.Today, ["amount"] = amount, ["note"] = c.Str("note").Length > 0 ? c.Str("note") : "Credit from " + S(inv, "number"), ["invoice_id"] = Store.Id(inv) });
                    var r = Reply(s, inv);
                    r["credit"] = CreditOf(s, clientId);
                    return r;
                }
                case "apply":
                {
                    double want = Amount(c), credit = CreditOf(s, clientId), due = Due(inv);
                    if (credit <= 0.009) throw new Refusal(400, "This customer has no account credit.");
                    if (due <= 0.009) throw new Refusal(400, "This invoice has no balance due.");
                    double applied = R2(Math.Min(want, Math.Min(credit, due)));
                    s.Insert("credits", new JsonObject { ["client_id"] = clientId, ["date"] = Call.Today, ["amount"] = -applied, ["note"] = "Applied to " + S(inv, "number"), ["invoice_id"] = Store.Id(inv) });
                    Payment(s, inv, "account_credit", applied);
                    var r = Reply(s, inv);
                    r["applied"] = applied;
                    return r;
                }
                default:
                    throw new Refusal(400, "Unknown credit op: " + c.Str("op"));
            }
        }

        static double Refunded(Store s, JsonObject inv) => R2(-PaymentsOf(s, inv).Where(p => !B(p, "ignored") && D(p, "amount") < 0).Sum(p => D(p, "amount")));
        static double PaidIn(Store s, JsonObject inv) => R2((inv.ContainsKey("paid_before") ? D(inv, "paid_before") : D(inv, "paid")) + PaymentsOf(s, inv).Where(p => !B(p, "ignored") && D(p, "amount") > 0).Sum(p => D(p, "amount")));

        static JsonObject Summary(Store s, JsonObject inv)
        {
            var cl = Client(s, inv);
            var card = PaymentsOf(s, inv).LastOrDefault(p => !B(p, "ignored") && S(p, "method") == "card");
            double cardIn = R2(PaymentsOf(s, inv).Where(p => !B(p, "ignored") && S(p, "method") == "card").Sum(p => D(p, "amount")));
            double cardOut = R2(-PaymentsOf(s, inv).Where(p => !B(p, "ignored") && S(p, "method") == "cc_refund").Sum(p => D(p, "amount")));
            return new JsonObject
            {
                ["invoice_id"] = Store.Id(inv), ["invoice_number"] = S(inv, "number"), ["client_name"] = Name(cl), ["client_email"] = S(cl, "email"),
                ["total"] = D(inv, "total"), ["amount_paid"] = PaidIn(s, inv), ["already_refunded"] = Refunded(s, inv),
                ["card_refundable"] = Math.Max(0, R2(cardIn - cardOut)), ["looks_card"] = card != null,
                ["credit_on_account"] = CreditOf(s, L(inv, "client_id")),
                ["stripe"] = card == null ? new JsonObject() : new JsonObject { ["brand"] = S(card, "brand").Length > 0 ? S(card, "brand") : "CARD", ["last4"] = S(card, "last4") },
            };
        }

        static readonly Dictionary<string, string> RefundKinds = new()
        {
            ["credit"] = "Account credit", ["check_refund"] = "Check", ["cc_refund"] = "Card", ["cash_refund"] = "Cash",
            ["bank_transfer"] = "Bank transfer", ["other_refund"] = "Other", ["refund"] = "Refund",
        };

        static JsonObject Adjust(Call c)
        {
            var s = c.Store;
            var inv = Invoice(c, "id", "invoice_id");
            string op = c.Str("op");
            switch (op)
            {
                case "summary":
                    return new JsonObject { ["summary"] = Summary(s, inv) }.Also(r => { foreach (var kv in Summary(s, inv)) r[kv.Key] = kv.Value?.DeepClone(); });
                case "refund_detail":
                {
                    var refunds = PaymentsOf(s, inv).Where(p => !B(p, "ignored") && D(p, "amount") < 0).ToList();
                    return new JsonObject
                    {
                        ["refunds"] = Arr(refunds.Select(p => (JsonNode?)new JsonObject { ["type"] = RefundKinds.GetValueOrDefault(S(p, "method"), S(p, "method")), ["amount"] = -D(p, "amount"), ["date"] = S(p, "date"), ["note"] = S(p, "notes") })),
                        ["detail"] = refunds.Count == 0 ? "No refunds on this invoice." : $"{refunds.Count} refund{(refunds.Count == 1 ? "" : "s")}, {Refunded(s, inv):0.00} in all.",
                    };
                }
                case "email_receipt":
                {
                    string to = Clients.NeedEmail(c.Str("email"));
                    // The desk's Email Receipt card sends its own subject and message; the refund page's receipt sends neither.
                    s.Insert("invoice_sends", new JsonObject { ["invoice_id"] = Store.Id(inv), ["channel"] = "email", ["to"] = to,
                        ["subject"] = c.Str("subject").Length > 0 ? c.Str("subject") : "Refund receipt " + S(inv, "number"),
                        ["body"] = c.Str("body").Length > 0 ? (string?)c.Req["body"] : $"Refund of {D(c.Req, "amount"):0.00} by {c.Str("method")}.", ["date"] = Call.Today });
                    return new JsonObject { ["emailed"] = to };
                }
                case var kind when RefundKinds.ContainsKey(kind):
                {
                    double amount = Amount(c);
                    double room = R2(PaidIn(s, inv) - Refunded(s, inv));
                    if (amount > room + 0.009) throw new Refusal(400, $"Refund cannot exceed paid amount ({room:0.00}).");
                    // A plain refund with no method is the wizard's card refund.
                    string method = kind == "refund" ? (c.Str("method").Length > 0 ? c.Str("method") : "cc_refund") : kind;
                    if (method == "cc_refund" && amount > D(Summary(s, inv), "card_refundable") + 0.009) throw new Refusal(400, "That is more than was charged to the card.");
                    if (kind == "check_refund" && c.Str("check_no").Length == 0) throw new Refusal(400, "Enter the check number.");
                    var p = Payment(s, inv, method, -amount);
                    p["notes"] = string.Join(" · ", new[] { c.Str("note"), c.Str("check_no").Length > 0 ? "check #" + c.Str("check_no") : "", c.Str("other_details") }.Where(x => x.Length > 0));
                    // A refund to account credit puts the money on the customer's account.
                    if (kind == "credit" && L(inv, "client_id") > 0)
                        s.Insert("credits", new JsonObject { ["client_id"] = L(inv, "client_id"), ["date"] = Call.Today, ["amount"] = amount, ["note"] = "Refund of " + S(inv, "number"), ["invoice_id"] = Store.Id(inv) });
                    var cl = Client(s, inv);
                    var r = Summary(s, inv);
                    r["message"] = $"Refund of ${amount:0.00} recorded.";
                    r["refund"] = amount;
                    r["refunds_label"] = $"Refunded ${Refunded(s, inv):0.00}";
                    r["method"] = RefundKinds.GetValueOrDefault(method, RefundKinds[kind]);
                    r["invoice"] = Full(s, inv);
                    // A refund to account credit offers the customer a notice (the wizard's preview).
                    if (kind == "credit" && S(cl, "email").Length > 0)
                    {
                        r["show_email_preview"] = true;
                        r["notice_subject"] = $"Account credit from {S(s.Company, "name")}";
                        r["notice_body"] = $"Hi {(S(cl, "first").Length > 0 ? S(cl, "first") : Name(cl))},\n\n${amount:0.00} from invoice {S(inv, "number")} is now credit on your account, ${CreditOf(s, L(inv, "client_id")):0.00} in all. It comes off your next invoice.\n\nThank you,\n{S(s.Company, "name")}";
                    }
                    return r;
                }
                default:
                    throw new Refusal(400, "Unknown adjustment: " + op);
            }
        }

        // ---------- taking a payment ----------

        static JsonObject Prep(Call c)
        {
            var s = c.Store;
            var inv = Invoice(c, "id");
            var cl = Client(s, inv);
            long clientId = L(inv, "client_id");
            var r = new JsonObject
            {
                ["id"] = Store.Id(inv), ["number"] = S(inv, "number"), ["status"] = S(inv, "status"), ["total"] = D(inv, "total"),
                ["amount_paid"] = D(inv, "paid"), ["due"] = Due(inv), ["ready"] = true, ["square_ready"] = false, ["test_mode"] = true,
                ["client_id"] = clientId > 0 ? clientId.ToString(IC) : "", ["client_name"] = Name(cl), ["credit"] = CreditOf(s, clientId),
                ["methods"] = Arr(Methods.Where(m => m.Key != "account_credit" || CreditOf(s, clientId) > 0.009).Select(m => (JsonNode?)new JsonObject { ["key"] = m.Key, ["label"] = m.Label })),
                ["cards"] = Arr(s.Rows("cards").Where(x => L(x, "client_id") == clientId && clientId > 0).Select(x => x.DeepClone())),
            };
            foreach (var k in new[] { "email", "phone", "address", "city", "state", "zip" }) r[k] = S(cl, k);
            return r;
        }

        /// <summary>A payment as the pay page sends it: method, amount, and a check number for a check.</summary>
        static JsonObject Take(Call c, JsonObject inv, string method)
        {
            if (Void(inv)) throw new Refusal(400, "This invoice is void.");
            if (method.Length == 0) throw new Refusal(400, "Choose how it was paid.");
            // The invoice's own wallet names its methods by their labels (Cash, Check, Credit, ACH, Other).
            method = method.ToLowerInvariant() switch { "credit" => "card", var m => m };
            double amount = Amount(c);
            if (method is "check" or "cheque" && c.Str("check_number").Length == 0) throw new Refusal(400, "Check number is required for check payments.");
            if (method == "account_credit")
            {
                double credit = CreditOf(c.Store, L(inv, "client_id"));
                if (amount > credit + 0.009) throw new Refusal(400, $"The customer has only ${credit:0.00} of account credit.");
                c.Store.Insert("credits", new JsonObject { ["client_id"] = L(inv, "client_id"), ["date"] = Call.Today, ["amount"] = -amount, ["note"] = "Applied to " + S(inv, "number"), ["invoice_id"] = Store.Id(inv) });
            }
            Payment(c.Store, inv, method, amount, c);
            return Reply(c.Store, inv);
        }

        static JsonObject Charge(Call c)
        {
            var s = c.Store;
            var inv = Invoice(c, "id");
            switch (c.Str("method"))
            {
                case "take":
                    return Take(c, inv, c.Str("pay_method"));
                case "mark_paid":
                    if (c.Str("pay_method").Length == 0) throw new Refusal(400, "Select a payment method.");
                    if (c.Str("pay_method") == "check" && c.Str("check_number").Length == 0) throw new Refusal(400, "Enter the check number.");
                    PayRest(s, inv, c.Str("pay_method"), c.Str("check_number"), c.Str("notes"));
                    return Reply(s, inv);
                case "unpaid":
                    Unpay(s, inv);
                    return Reply(s, inv);
                case "intent":
                {
                    if (Void(inv)) throw new Refusal(400, "This invoice is void.");
                    double amount = Amount(c);
                    var card = s.Rows("cards").FirstOrDefault(x => S(x, "pm") == c.Str("pm") && c.Str("pm").Length > 0) ?? throw new Refusal(400, "That card is not on file.");
                    var (paid, status) = Processor.Charge(amount);
                    var r = new JsonObject { ["status"] = status, ["paid"] = false, ["amount"] = amount, ["last4"] = S(card, "last4") };
                    if (!paid) return r;
                    var p = Payment(s, inv, "card", amount);
                    p["last4"] = S(card, "last4");
                    p["brand"] = S(card, "brand");
                    r = Reply(s, inv).Also(x => { x["status"] = status; x["amount"] = amount; x["last4"] = S(card, "last4"); });
                    r["paid"] = S(inv, "status") == "paid";
                    return r;
                }
                case "checkout":
                    Amount(c);
                    return new JsonObject { ["url"] = c.Store.BaseUrl + "pay/checkout?invoice=" + Store.Id(inv) + "&amount=" + Amount(c).ToString("0.00", IC) };
                case "ach":
                {
                    double due = Due(inv);
                    if (due <= 0.009) throw new Refusal(400, "This invoice has no balance due.");
                    return new JsonObject { ["url"] = c.Store.BaseUrl + "pay/ach?invoice=" + Store.Id(inv), ["surcharge"] = R2(Math.Min(5, Math.Max(1, due * 0.008))) };
                }
                case "status":
                    return new JsonObject { ["paid"] = S(inv, "status") == "paid", ["due"] = Due(inv) };
                case "detach":
                {
                    var card = s.Rows("cards").FirstOrDefault(x => Store.Id(x) == c.Long("card_id") && L(x, "client_id") == c.Long("client_id")) ?? throw new Refusal(400, "That card is not on file.");
                    s.Delete("cards", Store.Id(card));
                    return new JsonObject();
                }
                default:
                    throw new Refusal(400, "Unknown charge method: " + c.Str("method"));
            }
        }

        static JsonObject Pay(Call c)
        {
            var s = c.Store;
            var inv = Invoice(c, "id");
            switch (c.Str("do"))
            {
                case "archive":
                    inv["archived"] = true;
                    s.Wrote("invoices");
                    return Reply(s, inv);
                case "unpaid":
                    Unpay(s, inv);
                    return Reply(s, inv);
                case "":
                    return Take(c, inv, c.Str("method"));
                default:
                    throw new Refusal(400, "Unknown invoice step: " + c.Str("do"));
            }
        }

        // ---------- the payment log ----------

        internal static JsonObject PaymentLog(Call c)
        {
            var s = c.Store;
            var pays = s.Rows("payments").Where(p => !B(p, "ignored") && !B(p, "archived"))
                .OrderByDescending(p => S(p, "date"), StringComparer.Ordinal).ThenByDescending(Store.Id)
                .Take(c.Long("take") > 0 ? (int)c.Long("take") : 200).ToList();
            string q = c.Str("q");
            var records = new JsonArray();
            foreach (var p in pays)
            {
                var inv = s.Find("invoices", L(p, "invoice_id"));
                string name = S(p, "client").Length > 0 ? S(p, "client") : Name(s.Find("clients", L(p, "client_id")) ?? new JsonObject());
                string method = Label(p), number = S(inv, "number"), amount = D(p, "amount").ToString("0.00", IC);
                if (q.Length > 0 && !new[] { name, method, number, S(p, "date") }.Any(x => x.Contains(q, StringComparison.OrdinalIgnoreCase))) continue;
                var day = Day(S(p, "date"));
                records.Add(new JsonObject
                {
                    ["id"] = inv == null ? 0 : Store.Id(inv), ["payment_id"] = Store.Id(p), ["day"] = S(p, "date"),
                    ["day_label"] = day?.ToString("dddd, MMMM d, yyyy", IC) ?? "", ["time"] = S(p, "time"),
                    ["name"] = name, ["method"] = method, ["number"] = number, ["amount"] = D(p, "amount"),
                    ["cells"] = new JsonArray(S(p, "date"), name, method, number, "$" + amount),
                });
            }
            return new JsonObject
            {
                ["screen"] = "payments", ["title"] = "Payment log", ["columns"] = new JsonArray("Date", "Client", "Method", "Invoice", "Amount"),
                ["records"] = records, ["total"] = R2(records.OfType<JsonObject>().Sum(r => D(r, "amount"))),
            };
        }

        // ---------- collections ----------

        static int DaysLate(JsonObject inv)
        {
            var due = Day(S(inv, "due_date")) ?? Day(S(inv, "date"));
            return due == null ? 0 : (DateTime.Today - due.Value).Days;
        }

        static string Bucket(int days) => days <= 0 ? "current" : days <= 30 ? "30" : days <= 60 ? "60" : days <= 90 ? "90" : "90plus";

        static JsonObject CollRow(Store s, JsonObject inv)
        {
            var cl = Client(s, inv);
            int days = DaysLate(inv);
            var log = inv["coll_log"] as JsonArray ?? [];
            int sent = log.OfType<JsonObject>().Count(x => S(x, "action") == "email");
            var a = s.Find("appointments", L(inv, "appointment_id"));
            return new JsonObject
            {
                ["id"] = Store.Id(inv), ["invoice_id"] = Store.Id(inv), ["appointment_id"] = L(inv, "appointment_id"), ["number"] = S(inv, "number"),
                ["name"] = Name(cl), ["phone"] = S(cl, "phone"), ["email"] = S(cl, "email"), ["address"] = S(cl, "address"), ["city"] = S(cl, "city"),
                ["state"] = S(cl, "state"), ["zip"] = S(cl, "zip"), ["service"] = S(a, "service"), ["date"] = S(inv, "date"),
                ["due_date"] = S(inv, "due_date").Length > 0 ? S(inv, "due_date") : S(inv, "date"), ["days"] = days, ["bucket"] = Bucket(days),
                ["aging"] = days <= 0 ? "Current" : days + (days == 1 ? " day" : " days"), ["due"] = Due(inv), ["total"] = D(inv, "total"),
                ["status"] = S(inv, "status"), ["note"] = S(inv, "coll_note"), ["sent"] = sent, ["opens"] = 0,
                ["stage_num"] = sent > 0 ? sent.ToString(IC) : "", ["stage_label"] = sent == 0 ? "" : sent == 1 ? "Reminder sent" : sent == 2 ? "Second notice" : "Final notice",
                ["no_invoice"] = 0,
            };
        }

        // A completed visit with no invoice yet: the row's menu offers "Generate invoice" (collections gen_invoice).
        static JsonObject Unbilled(Store s, JsonObject a)
        {
            var r = CollRow(s, a);
            r["id"] = 0; r["invoice_id"] = 0; r["appointment_id"] = Store.Id(a); r["service"] = S(a, "service");
            r["due"] = D(a, "price"); r["total"] = D(a, "price"); r["status"] = "Not invoiced"; r["no_invoice"] = 1;
            return r;
        }

        static JsonObject Collections(Call c)
        {
            var s = c.Store;
            switch (c.Str("op"))
            {
                case "list" or "":
                {
                    var open = s.Rows("invoices").Where(i => !B(i, "archived") && !Void(i) && Due(i) > 0.009).Select(i => CollRow(s, i))
                        .Concat(s.Rows("appointments").Where(a => S(a, "status") == "Completed" && s.Find("invoices", L(a, "invoice_id")) == null).Select(a => Unbilled(s, a))).ToList();
                    var kpis = new JsonObject
                    {
                        ["count"] = open.Count, ["total"] = R2(open.Sum(r => D(r, "due"))),
                        ["current"] = R2(open.Where(r => S(r, "bucket") == "current").Sum(r => D(r, "due"))), ["d30"] = R2(open.Where(r => S(r, "bucket") == "30").Sum(r => D(r, "due"))),
                        ["d60"] = R2(open.Where(r => S(r, "bucket") == "60").Sum(r => D(r, "due"))), ["d90"] = R2(open.Where(r => S(r, "bucket") == "90").Sum(r => D(r, "due"))),
                        ["d90p"] = R2(open.Where(r => S(r, "bucket") == "90plus").Sum(r => D(r, "due"))),
                    };
                    string q = c.Str("q"), bucket = c.Str("bucket");
                    var rows = open.Where(r => (bucket is "" or "all" || S(r, "bucket") == bucket)
                        && (q.Length == 0 || new[] { "name", "number", "phone", "email", "address", "city" }.Any(k => S(r, k).Contains(q, StringComparison.OrdinalIgnoreCase))));
                    rows = c.Str("sort") switch
                    {
                        "balance" => rows.OrderByDescending(r => D(r, "due")),
                        "client" => rows.OrderBy(r => S(r, "name"), StringComparer.OrdinalIgnoreCase),
                        "date" => rows.OrderBy(r => S(r, "date"), StringComparer.Ordinal),
                        _ => rows.OrderByDescending(r => L(r, "days")),
                    };
                    var list = rows.ToList();
                    return new JsonObject { ["kpis"] = kpis, ["count"] = list.Count, ["balance"] = R2(list.Sum(r => D(r, "due"))), ["rows"] = Arr(list) };
                }
                case "meta":
                {
                    var inv = Invoice(c, "invoice_id");
                    var cl = Client(s, inv);
                    int days = DaysLate(inv);
                    string who = S(cl, "first").Length > 0 ? S(cl, "first") : Name(cl), co = S(s.Company, "name"), bal = "$" + Due(inv).ToString("0.00", IC);
                    JsonObject T(string subject, string body) => new() { ["subject"] = subject, ["body"] = body };
                    return new JsonObject
                    {
                        ["templates"] = new JsonObject
                        {
                            ["friendly"] = T($"A friendly reminder: invoice {S(inv, "number")}", $"Hi {who},\n\nJust a reminder that invoice {S(inv, "number")} has a balance of {bal}. You can pay it from the link in your invoice email.\n\nThank you,\n{co}"),
                            ["firm"] = T($"Past due: invoice {S(inv, "number")}", $"Hi {who},\n\nInvoice {S(inv, "number")} is {days} days past due with {bal} outstanding. Please pay it this week.\n\nThank you,\n{co}"),
                            ["final"] = T($"Final notice: invoice {S(inv, "number")}", $"Hi {who},\n\nThis is our final notice for invoice {S(inv, "number")} ({bal}). Please contact us today to settle it.\n\n{co}"),
                        },
                        ["default_template"] = days > 60 ? "final" : days > 30 ? "firm" : "friendly",
                        ["to"] = S(cl, "email"), ["client_name"] = Name(cl), ["balance"] = Due(inv), ["days_overdue"] = Math.Max(0, days),
                    };
                }
                case "send":
                {
                    var inv = Invoice(c, "invoice_id");
                    string to = Clients.NeedEmail(c.Str("to"));
                    if (c.Str("subject").Length == 0 || c.Str("body").Length == 0) throw new Refusal(400, "The reminder needs a subject and a message.");
                    s.Insert("invoice_sends", new JsonObject { ["invoice_id"] = Store.Id(inv), ["channel"] = "email", ["to"] = to, ["subject"] = c.Str("subject"), ["body"] = c.Str("body"), ["template"] = c.Str("template"), ["date"] = Call.Today });
                    LogCall(c, inv, "email");
                    return new JsonObject { ["to"] = to };
                }
                case "log":
                    LogCall(c, Invoice(c, "invoice_id"), c.Str("action").Length > 0 ? c.Str("action") : "called");
                    return new JsonObject();
                case "note":
                {
                    var inv = Invoice(c, "invoice_id");
                    inv["coll_note"] = c.Str("note");
                    s.Wrote("invoices");
                    return new JsonObject { ["note"] = c.Str("note") };
                }
                case "paid_toggle":
                {
                    var inv = Invoice(c, "invoice_id", "id");
                    bool paid = c.Str("mark") == "paid" || c.Str("paid") is "1" or "true";
                    if (paid) PayRest(s, inv, "other", "", "Marked paid from collections");
                    else Unpay(s, inv);
                    return new JsonObject { ["state"] = S(inv, "status") };
                }
                case "gen_invoice":
                {
                    var a = s.Find("appointments", c.Long("appointment_id")) ?? throw new Refusal(400, "That appointment is no longer on the book.");
                    return new JsonObject { ["invoice_id"] = Store.Id(ForAppointment(s, a)) };
                }
                default:
                    throw new Refusal(400, "Unknown collections op: " + c.Str("op"));
            }
        }

        static void LogCall(Call c, JsonObject inv, string action)
        {
            var log = inv["coll_log"] as JsonArray ?? (JsonArray)(inv["coll_log"] = new JsonArray());
            log.Add(new JsonObject { ["action"] = action, ["note"] = c.Str("note"), ["date"] = Call.Today });
            c.Store.Wrote("invoices");
        }

        // ---------- gift cards ----------

        static bool Expired(JsonObject g) => Day(S(g, "expires")) is { } d && d < DateTime.Today;

        static JsonObject GiftList(Store s)
        {
            var cards = s.Rows("gift_cards").Where(g => !B(g, "archived")).OrderByDescending(g => S(g, "purchased"), StringComparer.Ordinal).ToList();
            var rows = cards.Select(g =>
            {
                var r = g.DeepClone().AsObject();
                r["expired"] = Expired(g) ? 1 : 0;
                r["status"] = S(g, "status").Length > 0 ? S(g, "status") : Expired(g) ? "Expired" : "Active";
                r["credited"] = S(g, "status") == "Revoked" ? 0 : D(g, "amount");
                return (JsonNode?)r;
            });
            var live = cards.Where(g => S(g, "status") != "Revoked").ToList();
            return new JsonObject
            {
                ["rows"] = Arr(rows), ["cards"] = live.Count, ["face"] = R2(live.Sum(g => D(g, "amount"))),
                ["unexpired"] = live.Count(g => !Expired(g)), ["expired"] = live.Count(Expired),
            };
        }

        static JsonObject Revoke(Call c)
        {
            var s = c.Store;
            long id = c.Long("id");
            if (id <= 0) throw new Refusal(400, "The gift card id is missing.");
            var g = s.Find("gift_cards", id) ?? throw new Refusal(400, $"There is no gift card #{id}.");
            if (S(g, "status") == "Revoked") throw new Refusal(400, "This card is already revoked.");
            g["status"] = "Revoked";
            g["revoked"] = Call.Today;
            // The revoke disables the code; the app's prompt says cards already bought are not
            // changed, so the customer's account credit stays as it is.
            s.Wrote("gift_cards");
            return GiftList(s);
        }
    }
}

public static partial class Routes
{
    // The app host's old api/index.php takes its name in the query; the dashboard's Print asks it
    // for invoice_print.
    static void AddBilling()
    {
        All["api/index.php"] = c => HttpUtility.ParseQueryString(c.Query)["api"] is "invoice_print" ? Actions.Billing.Print(c)
            : throw new Refusal(404, "No such api: " + HttpUtility.ParseQueryString(c.Query)["api"]);
    }
}
