// The stand-in's books (books, books_save): the bank and card registers (books_txns), the chart of
// accounts, classes, payee rules, vendors and bills, the books payroll and the company's books
// settings. The journal and every balance are computed from the rows: a register line moves its
// cash account (1000 checking, 2100 card) against its category, or against its split parts; a bill
// books its expense against 2000 accounts payable, and paying it is a checking line against 2000; a
// pay run is a checking line for the net against wages (gross) and 2200 payroll liabilities
// (withheld).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace WelriNexServer;

public static partial class Actions
{
    static void AddBooks()
    {
        All["books"] = c => Books.Read(c);
        All["books_save"] = c => Books.Save(c);
    }

    internal static class Books
    {
        const int PageSize = 40;

        static JsonObject Settings(Store s) => s.Rows("books_settings").FirstOrDefault() ?? s.Insert("books_settings", new JsonObject());
        static JsonObject? Acct(Store s, long id) => id > 0 ? s.Find("books_accounts", id) : null;
        static JsonObject? Code(Store s, string code) => s.Rows("books_accounts").FirstOrDefault(a => F(a, "code") == code);
        static string Label(JsonObject? a) => a == null ? "" : (F(a, "code") + " " + F(a, "name")).Trim();

        /// <summary>The window asked for, or this year so far.</summary>
        static (DateTime From, DateTime To) Window(Call c)
        {
            var from = c.Str("from").Length > 0 ? NeedDay(c, "from") : new DateTime(Today.Year, 1, 1);
            var to = c.Str("to").Length > 0 ? NeedDay(c, "to") : Today;
            return to < from ? throw new Refusal(400, "The range ends before it starts.") : (from, to);
        }

        static bool In(JsonObject r, DateTime from, DateTime to) => Day(F(r, "date")) is { } d && d >= from && d <= to;

        // A line's category parts, signed as the line: its split, or its one category.
        static IEnumerable<(long Account, double Amount)> Parts(JsonObject t) => t["parts"] is JsonArray p && p.Count > 0
            ? p.OfType<JsonObject>().Select(x => (Lng(x, "account_id"), Num(x, "amount")))
            : Lng(t, "account_id") > 0 ? [(Lng(t, "account_id"), Num(t, "amount"))] : [];

        static bool Open(JsonObject t) => !Parts(t).Any();

        /// <summary>Every posted debit and credit: (date, account, memo, debit, credit).</summary>
        static IEnumerable<(string Date, long Account, string Memo, double Debit, double Credit)> Journal(Store s)
        {
            long Cash(JsonObject t) => Store.Id(Code(s, F(t, "register") == "card" ? "2100" : "1000") ?? new JsonObject());
            foreach (var t in s.Rows("books_txns").Where(t => !Open(t)))
            {
                string memo = F(t, "payee").Length > 0 ? F(t, "payee") : F(t, "description");
                double amt = Num(t, "amount");
                yield return (F(t, "date"), Cash(t), memo, amt > 0 ? amt : 0, amt < 0 ? -amt : 0);
                foreach (var (acct, part) in Parts(t)) yield return (F(t, "date"), acct, memo, part < 0 ? -part : 0, part > 0 ? part : 0);
            }
            long ap = Store.Id(Code(s, "2000") ?? new JsonObject());
            foreach (var b in s.Rows("books_bills"))
            {
                string memo = F(s.Find("books_vendors", Lng(b, "vendor_id")), "name") + (F(b, "memo").Length > 0 ? " · " + F(b, "memo") : "");
                yield return (F(b, "date"), Lng(b, "account_id"), memo, Num(b, "amount"), 0);
                yield return (F(b, "date"), ap, memo, 0, Num(b, "amount"));
            }
        }

        static double Balance(Store s, string register, DateTime to) =>
            Math.Round(s.Rows("books_txns").Where(t => F(t, "register") == register && Day(F(t, "date")) <= to).Sum(t => Num(t, "amount")), 2);

        /// <summary>Income and expense accounts with their net in the window (income credits, expense debits).</summary>
        static List<JsonObject> Lines(Store s, DateTime from, DateTime to)
        {
            var j = Journal(s).Where(e => Day(e.Date) is { } d && d >= from && d <= to).ToList();
            return s.Rows("books_accounts").Where(a => F(a, "type") is "income" or "expense").Select(a =>
            {
                var mine = j.Where(e => e.Account == Store.Id(a)).ToList();
                double amt = F(a, "type") == "income" ? mine.Sum(e => e.Credit - e.Debit) : mine.Sum(e => e.Debit - e.Credit);
                return new JsonObject { ["id"] = Store.Id(a), ["type"] = F(a, "type"), ["code"] = F(a, "code"), ["name"] = F(a, "name"), ["amt"] = Math.Round(amt, 2) };
            }).Where(l => Num(l, "amt") != 0).OrderBy(l => F(l, "code"), StringComparer.Ordinal).ToList();
        }

        public static JsonObject Read(Call c)
        {
            var s = c.Store;
            string op = c.Str("op");
            var (from, to) = Window(c);
            var set = Settings(s);
            if (op == "export") return Export(c, from, to);
            if (op == "other") return Other(c, from, to);
            if (op == "autocat") return AutoCat(c, from, to);
            var lines = Lines(s, from, to);
            var txns = s.Rows("books_txns").Where(t => In(t, from, to)).ToList();
            double income = lines.Where(l => F(l, "type") == "income").Sum(l => Num(l, "amt")), expense = lines.Where(l => F(l, "type") == "expense").Sum(l => Num(l, "amt"));
            long draw = Store.Id(Code(s, "3100") ?? new JsonObject());
            var r = new JsonObject
            {
                ["from"] = Ymd(from), ["to"] = Ymd(to), ["bank"] = F(set, "bank"), ["last4"] = F(set, "last4"),
                ["needs_wizard"] = F(set, "bank").Length == 0 && !On(set, "wizard_skipped"),
                ["setup_url"] = s.BaseUrl + "/books/setup",
                ["accounts"] = Arr(s.Rows("books_accounts").OrderBy(a => F(a, "code"), StringComparer.Ordinal).Select(a => (JsonNode?)new JsonObject { ["id"] = Store.Id(a), ["code"] = F(a, "code"), ["name"] = F(a, "name"), ["type"] = F(a, "type") })),
                ["classes"] = Arr(s.Rows("books_classes").Select(x => (JsonNode?)new JsonObject { ["id"] = Store.Id(x), ["name"] = F(x, "name") })),
                ["summary"] = new JsonObject
                {
                    ["cash"] = Balance(s, "bank", to), ["money_in"] = Math.Round(income, 2), ["money_out"] = Math.Round(expense, 2),
                    ["owner_draw"] = Math.Round(Journal(s).Where(e => e.Account == draw && Day(e.Date) is { } d && d >= from && d <= to).Sum(e => e.Debit - e.Credit), 2),
                    ["uncategorized"] = txns.Count(Open), ["stripe_fees"] = 0,
                },
            };
            switch (op)
            {
                case "txns":
                    string reg = c.Str("register") == "card" ? "card" : "bank", q = c.Str("q");
                    var rows = txns.Where(t => F(t, "register") == reg && (c.Str("filter") != "new" || Open(t))
                            && (q.Length == 0 || new[] { "description", "payee", "amount", "check" }.Any(k => F(t, k).Contains(q, StringComparison.OrdinalIgnoreCase))))
                        .OrderByDescending(t => F(t, "date"), StringComparer.Ordinal).ThenByDescending(Store.Id).ToList();
                    int pages = Math.Max(1, (rows.Count + PageSize - 1) / PageSize), page = (int)Math.Clamp(c.Long("page"), 1, pages);
                    r["rows"] = Arr(rows.Skip((page - 1) * PageSize).Take(PageSize).Select(t => (JsonNode?)t.DeepClone().AsObject().Also(v =>
                    {
                        v["source"] = F(t, "register");
                        v["status"] = Open(t) ? "new" : "posted";
                        if (Parts(t).Count() > 1) v["account_id"] = Parts(t).First().Account;
                    })));
                    r["total"] = rows.Count; r["page"] = page; r["pages"] = pages;
                    r["balance"] = Balance(s, reg, to); r["balance_at"] = "as of " + to.ToString("MMM d, yyyy", Inv);
                    break;
                case "ledger":
                    long only = c.Long("account_id");
                    r["rows"] = Arr(Journal(s).Where(e => Day(e.Date) is { } d && d >= from && d <= to && (only == 0 || e.Account == only))
                        .OrderByDescending(e => e.Date, StringComparer.Ordinal).Select(e => (JsonNode?)new JsonObject
                        {
                            ["date"] = e.Date, ["code"] = F(Acct(s, e.Account), "code"), ["name"] = F(Acct(s, e.Account), "name"), ["memo"] = e.Memo, ["debit"] = Math.Round(e.Debit, 2), ["credit"] = Math.Round(e.Credit, 2),
                        }));
                    r["rules"] = Arr(s.Rows("books_rules").Select(u => (JsonNode?)new JsonObject { ["match_text"] = F(u, "match_text"), ["account"] = Label(Acct(s, Lng(u, "account_id"))) }));
                    break;
                case "bills":
                    r["bills"] = Arr(s.Rows("books_bills").OrderByDescending(b => F(b, "date"), StringComparer.Ordinal).Select(b => (JsonNode?)new JsonObject
                    {
                        ["id"] = Store.Id(b), ["date"] = F(b, "date"), ["vendor"] = F(s.Find("books_vendors", Lng(b, "vendor_id")), "name"), ["amount"] = Num(b, "amount"), ["status"] = F(b, "status"),
                    }));
                    r["vendors"] = Arr(s.Rows("books_vendors").Select(v => (JsonNode?)new JsonObject { ["id"] = Store.Id(v), ["name"] = F(v, "name") }));
                    break;
                case "payroll":
                    r["employees"] = Arr(s.Rows("books_employees").Select(e => (JsonNode?)e.DeepClone()));
                    r["payruns"] = Arr(s.Rows("books_payruns").OrderByDescending(p => F(p, "date"), StringComparer.Ordinal).Select(p => (JsonNode?)p.DeepClone().AsObject().Also(v => v["name"] = F(s.Find("books_employees", Lng(p, "employee_id")), "name"))));
                    break;
                case "reports":
                    r["income"] = Math.Round(income, 2); r["expense"] = Math.Round(expense, 2); r["profit"] = Math.Round(income - expense, 2);
                    r["lines"] = Arr(lines); r["accountant_name"] = F(set, "accountant_name"); r["accountant_email"] = F(set, "accountant_email");
                    break;
                case "state":
                    r["connected"] = F(set, "bank").Length > 0; r["last_sync_note"] = F(set, "last_sync_note"); r["stripe_ready"] = false;
                    foreach (var k in new[] { "accountant_name", "accountant_email", "fiscal_month" }) r[k] = F(set, k);
                    break;
                case "overview":
                    r["lines"] = Arr(lines);
                    var year = new DateTime(to.Year, 1, 1);
                    r["year_lines"] = Arr(Lines(s, year, new DateTime(to.Year, 12, 31)));
                    var all = Journal(s).ToList();
                    r["monthly"] = Arr(Enumerable.Range(0, to.Month).Select(i => year.AddMonths(i)).Select(m =>
                    {
                        var ls = Lines(s, m, m.AddMonths(1).AddDays(-1));
                        return (JsonNode?)new JsonObject { ["ym"] = m.ToString("yyyy-MM", Inv), ["inn"] = ls.Where(l => F(l, "type") == "income").Sum(l => Num(l, "amt")), ["outt"] = ls.Where(l => F(l, "type") == "expense").Sum(l => Num(l, "amt")) };
                    }));
                    break;
                default:
                    throw new Refusal(400, "Unknown books op: " + op);
            }
            return r;
        }

        static double Amount(Call c, string key, string what)
        {
            string t = c.Str(key).TrimStart('$');
            return double.TryParse(t, NumberStyles.Any, Inv, out var v) ? Math.Round(v, 2) : throw new Refusal(400, $"The {what} is not an amount: {c.Str(key)}");
        }

        static JsonObject NeedAcct(Call c, string key = "account_id") => Acct(c.Store, c.Long(key)) ?? throw new Refusal(400, "Pick a category.");

        // The first rule whose words are on the line files it (with the rule's payee, if any).
        static bool ApplyRules(Store s, JsonObject t)
        {
            var rule = s.Rows("books_rules").FirstOrDefault(u => (F(t, "description") + " " + F(t, "payee")).Contains(F(u, "match_text"), StringComparison.OrdinalIgnoreCase));
            if (rule == null || Acct(s, Lng(rule, "account_id")) == null) return false;
            t["account_id"] = Lng(rule, "account_id");
            if (F(rule, "payee").Length > 0) t["payee"] = F(rule, "payee");
            return true;
        }

        public static JsonObject Save(Call c)
        {
            var s = c.Store;
            var set = Settings(s);
            JsonObject Done(JsonObject r) { s.Wrote("books"); return r; }
            switch (c.Str("op"))
            {
                case "categorize":
                {
                    var t = s.Find("books_txns", c.Long("id")) ?? throw new Refusal(400, "That line is not in the books.");
                    var acct = NeedAcct(c);
                    string payee = c.Str("payee");
                    void File(JsonObject x) { x["account_id"] = Store.Id(acct); x.Remove("parts"); if (c.Long("class_id") > 0) x["class_id"] = c.Long("class_id"); if (payee.Length > 0) x["payee"] = payee; }
                    File(t);
                    // The other open lines of the same payee are filed the same way.
                    List<JsonObject> also = payee.Length == 0 ? [] : s.Rows("books_txns").Where(x => x != t && Open(x)
                        && (string.Equals(F(x, "payee"), payee, StringComparison.OrdinalIgnoreCase) || string.Equals(F(x, "description"), payee, StringComparison.OrdinalIgnoreCase))).ToList();
                    also.ForEach(File);
                    return Done(new JsonObject { ["also"] = also.Count, ["match"] = also.Count > 0 ? payee : "" });
                }
                case "add_txn":
                {
                    var date = Day(c.Str("date")) ?? throw new Refusal(400, "The date is not a date (YYYY-MM-DD).");
                    if (c.Str("description").Length == 0 && c.Str("payee").Length == 0) throw new Refusal(400, "Say what this was.");
                    double amt = Amount(c, "amount", "amount");
                    if (amt == 0) throw new Refusal(400, "Enter an amount.");
                    long acct = c.Long("account_id") > 0 ? Store.Id(NeedAcct(c)) : 0;
                    var t = new JsonObject
                    {
                        ["date"] = Ymd(date), ["description"] = c.Str("description"), ["payee"] = c.Str("payee"), ["amount"] = amt, ["account_id"] = acct,
                        ["class_id"] = c.Long("class_id"), ["memo"] = c.Str("memo"), ["register"] = c.Str("register") == "card" ? "card" : "bank",
                    };
                    if (acct == 0) ApplyRules(s, t);
                    s.Insert("books_txns", t);
                    return Done(new JsonObject { ["id"] = Store.Id(t) });
                }
                case "split":
                {
                    var t = s.Find("books_txns", c.Long("id")) ?? throw new Refusal(400, "That line is not in the books.");
                    var parts = (c.Req["parts"] as JsonArray ?? []).OfType<JsonObject>().ToList();
                    if (parts.Count < 2) throw new Refusal(400, "A split needs two lines or more.");
                    if (parts.Any(p => Acct(s, Lng(p, "account_id")) == null || Num(p, "amount") <= 0)) throw new Refusal(400, "Every line needs a category and an amount over zero.");
                    double total = Num(t, "amount"), sum = parts.Sum(p => Num(p, "amount"));
                    if (Math.Abs(sum - Math.Abs(total)) > 0.005) throw new Refusal(400, $"The lines add up to {sum:0.00}, not {Math.Abs(total):0.00}.");
                    t["parts"] = Arr(parts.Select(p => (JsonNode?)new JsonObject { ["account_id"] = Lng(p, "account_id"), ["amount"] = Math.Round(Math.Sign(total) * Num(p, "amount"), 2) }));
                    t["account_id"] = Lng(parts[0], "account_id");
                    return Done(new JsonObject { ["id"] = Store.Id(t) });
                }
                case "add_account":
                {
                    string code = c.Str("code"), name = c.Str("name"), type = c.Str("type").Length > 0 ? c.Str("type") : "expense";
                    if (name.Length == 0) throw new Refusal(400, "Enter the account name.");
                    if (code.Length == 0 || !code.All(char.IsDigit)) throw new Refusal(400, "The account code is a number, like 6400.");
                    if (Code(s, code) is { } used) throw new Refusal(400, $"Code {code} is already {F(used, "name")}.");
                    if (type is not ("expense" or "income" or "asset" or "liability" or "equity")) throw new Refusal(400, "Unknown account type: " + type);
                    return Done(new JsonObject { ["id"] = Store.Id(s.Insert("books_accounts", new JsonObject { ["code"] = code, ["name"] = name, ["type"] = type })) });
                }
                case "add_rule":
                {
                    string words = c.Str("match_text");
                    if (words.Length == 0) throw new Refusal(400, "Enter the words on the bank line.");
                    var acct = Acct(s, c.Long("account_id")) ?? throw new Refusal(400, "Pick an account.");
                    s.Insert("books_rules", new JsonObject { ["match_text"] = words, ["account_id"] = Store.Id(acct), ["payee"] = c.Str("payee") });
                    int filed = s.Rows("books_txns").Where(Open).ToList().Count(t => ApplyRules(s, t));
                    return Done(new JsonObject { ["note"] = $"Rule saved. {filed} open line(s) filed." });
                }
                case "add_vendor":
                    if (c.Str("name").Length == 0) throw new Refusal(400, "Enter the vendor name.");
                    return Done(new JsonObject { ["id"] = Store.Id(s.Insert("books_vendors", new JsonObject { ["name"] = c.Str("name"), ["email"] = c.Str("email"), ["phone"] = c.Str("phone"), ["is_1099"] = On(c.Req, "is_1099") })) });
                case "add_bill":
                {
                    var vendor = s.Find("books_vendors", c.Long("vendor_id")) ?? throw new Refusal(400, "Pick a vendor.");
                    var acct = NeedAcct(c);
                    double amt = Amount(c, "amount", "amount");
                    if (amt <= 0) throw new Refusal(400, "Enter an amount over zero.");
                    var date = Day(c.Str("date")) ?? throw new Refusal(400, "The bill date is not a date (YYYY-MM-DD).");
                    return Done(new JsonObject { ["id"] = Store.Id(s.Insert("books_bills", new JsonObject
                    {
                        ["vendor_id"] = Store.Id(vendor), ["account_id"] = Store.Id(acct), ["amount"] = amt, ["date"] = Ymd(date), ["memo"] = c.Str("memo"), ["status"] = "open",
                    })) });
                }
                case "pay_bill":
                {
                    var bill = s.Find("books_bills", c.Long("id")) ?? throw new Refusal(400, "That bill is not in the books.");
                    if (F(bill, "status") == "paid") throw new Refusal(400, "That bill is already paid.");
                    var date = Day(c.Str("date")) ?? Today;
                    bill["status"] = "paid";
                    bill["paid_date"] = Ymd(date);
                    var ap = Code(s, "2000") ?? throw new Refusal(400, "There is no accounts payable account (2000).");
                    s.Insert("books_txns", new JsonObject
                    {
                        ["date"] = Ymd(date), ["description"] = "Bill payment", ["payee"] = F(s.Find("books_vendors", Lng(bill, "vendor_id")), "name"),
                        ["amount"] = -Num(bill, "amount"), ["account_id"] = Store.Id(ap), ["register"] = "bank", ["bill_id"] = Store.Id(bill),
                    });
                    return Done(new JsonObject());
                }
                case "add_employee":
                    if (c.Str("name").Length == 0) throw new Refusal(400, "Enter the person's name.");
                    if (Amount(c, "rate", "rate") < 0) throw new Refusal(400, "The rate can't be below zero.");
                    return Done(new JsonObject { ["id"] = Store.Id(s.Insert("books_employees", new JsonObject
                    {
                        ["name"] = c.Str("name"), ["pay_type"] = c.Str("pay_type") == "salary" ? "salary" : "hourly", ["rate"] = Amount(c, "rate", "rate"), ["email"] = c.Str("email"),
                    })) });
                case "add_payrun":
                {
                    var who = s.Find("books_employees", c.Long("employee_id")) ?? throw new Refusal(400, "Pick a person.");
                    var date = Day(c.Str("date")) ?? throw new Refusal(400, "The pay date is not a date (YYYY-MM-DD).");
                    double gross = Amount(c, "gross", "gross pay"), withhold = Amount(c, "withhold", "amount withheld"), net = Amount(c, "net", "net pay");
                    if (gross <= 0) throw new Refusal(400, "Enter the gross pay.");
                    if (withhold < 0 || net < 0 || Math.Abs(gross - withhold - net) > 0.005) throw new Refusal(400, $"Withheld and net have to add up to the gross pay ({gross:0.00}).");
                    var run = s.Insert("books_payruns", new JsonObject { ["employee_id"] = Store.Id(who), ["date"] = Ymd(date), ["hours"] = Amount(c, "hours", "hours"), ["gross"] = gross, ["withhold"] = withhold, ["net"] = net });
                    var wages = Code(s, "6000") ?? throw new Refusal(400, "There is no wages account (6000).");
                    var owed = Code(s, "2200") ?? throw new Refusal(400, "There is no payroll liabilities account (2200).");
                    var parts = new JsonArray(new JsonObject { ["account_id"] = Store.Id(wages), ["amount"] = -gross });
                    if (withhold > 0) parts.Add(new JsonObject { ["account_id"] = Store.Id(owed), ["amount"] = withhold });
                    s.Insert("books_txns", new JsonObject
                    {
                        ["date"] = Ymd(date), ["description"] = "Paycheck", ["payee"] = F(who, "name"), ["amount"] = -net, ["account_id"] = Store.Id(wages),
                        ["parts"] = parts, ["register"] = "bank", ["payrun_id"] = Store.Id(run),
                    });
                    return Done(new JsonObject { ["id"] = Store.Id(run) });
                }
                case "save_settings":
                    if (c.Str("accountant_email").Length > 0 && !c.Str("accountant_email").Contains('@')) throw new Refusal(400, "The accountant email is not an email address.");
                    set["accountant_name"] = c.Str("accountant_name");
                    set["accountant_email"] = c.Str("accountant_email");
                    // The accountant pack's save sends no bank and month: those stay.
                    if (c.Str("bank_name").Length > 0) set["bank"] = c.Str("bank_name");
                    if (c.Long("fiscal_month") is >= 1 and <= 12) set["fiscal_month"] = c.Long("fiscal_month");
                    return Done(new JsonObject());
                case "skip_wizard":
                    set["wizard_skipped"] = true;
                    return Done(new JsonObject());
                case "email_accountant":
                {
                    string to = c.Str("email").Length > 0 ? c.Str("email") : F(set, "accountant_email");
                    if (!to.Contains('@')) throw new Refusal(400, "Enter the accountant's email.");
                    var (from, till) = Window(c);
                    s.Insert("books_emails", new JsonObject { ["to"] = to, ["from"] = Ymd(from), ["till"] = Ymd(till), ["sent"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", Inv) });
                    return Done(new JsonObject { ["emailed"] = to });
                }
                case "import":
                    return Done(Import(c));
                case "sync":
                    set["last_sync_note"] = F(set, "bank").Length > 0 ? $"Synced {DateTime.Now.ToString("MMM d, h:mm tt", Inv)}: nothing new from the bank." : "No bank is connected; import a bank file instead.";
                    return Done(new JsonObject { ["note"] = F(set, "last_sync_note") });
                case "suggest" or "grok":
                {
                    var (from, to) = Window(c);
                    int n = s.Rows("books_txns").Where(t => Open(t) && In(t, from, to)).ToList().Count(t => ApplyRules(s, t));
                    return Done(new JsonObject { ["note"] = n > 0 ? $"Filed {n} line(s) by the payee rules." : "No rule matched the open lines." });
                }
                case "fees":
                    return new JsonObject { ["note"] = "No Stripe payouts in this range, so no fees to book." };
                default:
                    throw new Refusal(400, "Unknown books_save op: " + c.Str("op"));
            }
        }

        /// <summary>A bank or card CSV: a header naming date, description (or payee) and amount (or
        /// debit and credit); lines already in the register are skipped.</summary>
        static JsonObject Import(Call c)
        {
            string ledger = c.Str("ledger") == "card" ? "card" : "bank";
            var rows = ((string?)c.Req["csv"] ?? "").Split('\n').Select(l => l.Trim('\r', ' ')).Where(l => l.Length > 0).Select(l => l.Split(',').Select(x => x.Trim().Trim('"')).ToArray()).ToList();
            if (rows.Count < 2) throw new Refusal(400, "That file has no lines under its header.");
            int Col(params string[] names) => Array.FindIndex(rows[0], h => names.Contains(h.ToLowerInvariant()));
            int date = Col("date", "posted", "transaction date"), desc = Col("description", "memo", "payee", "name"), amount = Col("amount"), debit = Col("debit"), credit = Col("credit");
            if (date < 0 || desc < 0 || (amount < 0 && debit < 0 && credit < 0)) throw new Refusal(400, "The file needs Date, Description and Amount (or Debit and Credit) columns.");
            int added = 0, had = 0;
            foreach (var r in rows.Skip(1))
            {
                string Cell(int i) => i >= 0 && i < r.Length ? r[i] : "";
                double Val(int i) => double.TryParse(Cell(i).Replace("$", ""), NumberStyles.Any, Inv, out var v) ? v : 0;
                var day = DateTime.TryParse(Cell(date), Inv, DateTimeStyles.None, out var d) ? d : throw new Refusal(400, "Not a date in the file: " + Cell(date));
                double amt = Math.Round(amount >= 0 ? Val(amount) : Val(credit) - Math.Abs(Val(debit)), 2);
                if (c.Store.Rows("books_txns").Any(t => F(t, "register") == ledger && F(t, "date") == Ymd(day) && F(t, "description") == Cell(desc) && Num(t, "amount") == amt)) { had++; continue; }
                var t = new JsonObject { ["date"] = Ymd(day), ["description"] = Cell(desc), ["payee"] = "", ["amount"] = amt, ["account_id"] = 0, ["register"] = ledger };
                ApplyRules(c.Store, t);
                c.Store.Insert("books_txns", t);
                added++;
            }
            return new JsonObject { ["note"] = $"Imported {added} line(s) from {c.Str("filename")} into the {(ledger == "card" ? "credit card" : "bank")} register" + (had > 0 ? $"; {had} already there." : ".") };
        }

        /// <summary>The lines filed under 6900 Other expense in the window, with the categories to refile them to.</summary>
        static JsonObject Other(Call c, DateTime from, DateTime to)
        {
            long other = Store.Id(Code(c.Store, "6900") ?? new JsonObject());
            return new JsonObject
            {
                ["accounts"] = Arr(c.Store.Rows("books_accounts").Where(a => F(a, "type") == "expense").Select(a => (JsonNode?)a.DeepClone())),
                ["rows"] = Arr(c.Store.Rows("books_txns").Where(t => In(t, from, to) && Lng(t, "account_id") == other && t["parts"] == null)
                    .Select(t => (JsonNode?)new JsonObject { ["id"] = Store.Id(t), ["account_id"] = other, ["date"] = F(t, "date"), ["description"] = F(t, "description"), ["payee"] = F(t, "payee"), ["amount"] = Num(t, "amount") })),
            };
        }

        /// <summary>Refiles Other expense lines that a payee rule names.</summary>
        static JsonObject AutoCat(Call c, DateTime from, DateTime to)
        {
            long other = Store.Id(Code(c.Store, "6900") ?? new JsonObject());
            int n = c.Store.Rows("books_txns").Where(t => In(t, from, to) && Lng(t, "account_id") == other && t["parts"] == null).ToList().Count(t => ApplyRules(c.Store, t) && Lng(t, "account_id") != other);
            if (n > 0) c.Store.Wrote("books");
            return new JsonObject { ["ok"] = n > 0, ["message"] = n > 0 ? $"Refiled {n} line(s) by the payee rules." : "No payee rule matched these lines." };
        }

        /// <summary>The accountant pack of the window: the income statement as csv, a QuickBooks IIF of the
        /// posted lines, or a PDF of both.</summary>
        static JsonObject Export(Call c, DateTime from, DateTime to)
        {
            var lines = Lines(c.Store, from, to);
            double income = lines.Where(l => F(l, "type") == "income").Sum(l => Num(l, "amt")), expense = lines.Where(l => F(l, "type") == "expense").Sum(l => Num(l, "amt"));
            string name = $"books-{Ymd(from)}-{Ymd(to)}";
            switch (c.Str("fmt"))
            {
                case "csv":
                    var csv = new StringBuilder("Account,Type,Amount\n");
                    foreach (var l in lines) csv.Append($"\"{F(l, "code")} {F(l, "name")}\",{F(l, "type")},{Num(l, "amt").ToString("0.00", Inv)}\n");
                    csv.Append($"Profit,,{(income - expense).ToString("0.00", Inv)}\n");
                    return new JsonObject { ["filename"] = name + ".csv", ["csv"] = csv.ToString() };
                case "iif":
                    var iif = new StringBuilder("!TRNS\tDATE\tACCNT\tNAME\tAMOUNT\n!SPL\tDATE\tACCNT\tNAME\tAMOUNT\n!ENDTRNS\n");
                    foreach (var t in c.Store.Rows("books_txns").Where(t => In(t, from, to) && !Open(t)))
                    {
                        var d = Day(F(t, "date"))!.Value.ToString("MM/dd/yyyy", Inv);
                        string cash = F(t, "register") == "card" ? "Credit card" : "Checking", who = F(t, "payee").Length > 0 ? F(t, "payee") : F(t, "description");
                        iif.Append($"TRNS\t{d}\t{cash}\t{who}\t{Num(t, "amount").ToString("0.00", Inv)}\n");
                        foreach (var (acct, part) in Parts(t)) iif.Append($"SPL\t{d}\t{F(Acct(c.Store, acct), "name")}\t{who}\t{(-part).ToString("0.00", Inv)}\n");
                        iif.Append("ENDTRNS\n");
                    }
                    return new JsonObject { ["filename"] = name + ".iif", ["iif"] = iif.ToString() };
                case "pdf":
                    var text = new List<string> { $"{Ymd(from)} to {Ymd(to)}", "" };
                    text.AddRange(lines.Select(l => $"{F(l, "code")} {F(l, "name")} ({F(l, "type")}): ${Num(l, "amt"):0.00}"));
                    text.Add($"Income ${income:0.00}   Expenses ${expense:0.00}   Profit ${income - expense:0.00}");
                    return new JsonObject { ["filename"] = name + ".pdf", ["pdf_base64"] = Pdf($"{F(c.Store.Company, "name")} - Books", text) };
                default:
                    throw new Refusal(400, "The books export is csv, iif or pdf, not " + c.Str("fmt"));
            }
        }
    }
}

public static partial class Routes
{
    // The books' "bank setup on the web" (setup_url): the bank link is made through Stripe in the
    // browser, which this machine does not reach; the page says so.
    static void AddBooks() => All["books/setup"] = _ => new JsonObject
    {
        ["title"] = "Bank setup",
        ["body"] = "The bank link is made through Stripe on the web host. On this stand-in, type the bank name on the Bank setup tab, or import a bank file on the Bank tab.",
    };
}
