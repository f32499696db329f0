/*
 * Drives two screens of the main window: a cold-call view and a phone dispatch board. The
 * cold-call part builds the chosen phone script from its JSON blocks, saves call notes, steps to
 * the next prospect and dials them, and deletes or restores prospects through cold_call_share.php,
 * asking first with a modal dialog built in code. The dispatch part loads one day's confirmed jobs
 * and cleaners from phone.php into shared fields and redraws the whole board through a local paint
 * closure; a one-minute timer repeats the load. Team edits go through DspAssign, which rewrites
 * the job's cleaner_ids, syncs the day with the server and calls paint again. The route e-mail
 * step fetches a preview for each cleaner and opens a mailto link, while small helpers parse and
 * format clock times, build styled buttons and glyph labels, and ask the public router for the
 * distance and drive time of a list of stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SkiaSharp;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        // ---------------- Cold Call center ----------------

        void PaintColdScript(CcOpen s)
        {
            // The panel is emptied first so that repainting on every script pick replaces the old
            // script instead of adding to it.
            s.ScriptBody.Children.Clear();
            // SelectedIndex is -1 when nothing is picked. The index must also fall inside
            // ScriptSlugs, the slug list that runs in the same order as the picker's items.
            int pick = s.Scripts.SelectedIndex;
            if (pick < 0 || pick >= s.ScriptSlugs.Count)
            {
                s.ScriptBody.Children.Add(new TextBlock { Text = "No phone script saved yet.", Foreground = BrushOf("#64748B") });
                return;
            }
            // The slug of the picked item selects its document from ScriptDocs, and the first
            // document with that slug wins.
            string slug = s.ScriptSlugs[pick];
            // Left at default (ValueKind Undefined) when no document matches, which the check
            // below turns into the empty-state text.
            var doc = default(JsonElement);
            foreach (JsonElement candidate in s.ScriptDocs)
            {
                if (JsonFields.S(candidate, "slug") == slug)
                {
                    doc = candidate;
                    break;
                }
            }

            if (doc.ValueKind != JsonValueKind.Object)
            {
                s.ScriptBody.Children.Add(new TextBlock { Text = "No phone script saved yet.", Foreground = BrushOf("#64748B") });
                return;
            }

            // The subtitle and goal are optional. An empty value adds nothing, so a script with
            // neither starts straight at its blocks.
            if (JsonFields.S(doc, "sub").Length > 0)
                s.ScriptBody.Children.Add(new TextBlock { Text = JsonFields.S(doc, "sub"), FontSize = 13, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            if (JsonFields.S(doc, "goal").Length > 0)
                s.ScriptBody.Children.Add(new Border
                {
                    Background = BrushOf("#F5F3FF"), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 7), Margin = new Thickness(0, 0, 0, 8),
                    Child = new TextBlock { Text = "Goal: " + JsonFields.S(doc, "goal"), FontWeight = FontWeight.Bold, Foreground = BrushOf("#4C1D95"), TextWrapping = TextWrapping.Wrap }
                });

            // Each block's type picks its look. Any unknown or missing type falls to the last
            // branch and is shown as a spoken line at 16pt with a left rule. For example,
            // {"type":"pause"} with no text shows the chip "pause and listen".
            foreach (JsonElement block in JsonFields.List(doc, "blocks"))
            {
                string type = JsonFields.S(block, "type");
                string text = JsonFields.S(block, "text");
                if (type == "label")
                    s.ScriptBody.Children.Add(new TextBlock { Text = text, FontWeight = FontWeight.Black, FontSize = 14.5, Foreground = BrushOf("#1E1B4B"), Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap });
                else if (type == "quote")
                    s.ScriptBody.Children.Add(new Border
                    {
                        Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#7E75F5"), BorderThickness = new Thickness(4, 0, 0, 0),
                        Padding = new Thickness(10, 8), Margin = new Thickness(0, 0, 0, 8),
                        Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 14.5 }
                    });
                else if (type == "pause")
                    s.ScriptBody.Children.Add(new Border
                    {
                        Background = BrushOf("#E0F2FE"), CornerRadius = new CornerRadius(99), Padding = new Thickness(9, 2),
                        Margin = new Thickness(10, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left,
                        Child = new TextBlock { Text = text.Length > 0 ? text : "pause and listen", FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#0369A1") }
                    });
                else if (type == "small")
                    s.ScriptBody.Children.Add(new TextBlock { Text = text, FontSize = 12.5, Foreground = BrushOf("#64748B"), Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap });
                else if (type == "reply")
                {
                    // An 'if they say X' card: the prompt and what to answer.
                    s.ScriptBody.Children.Add(new Border
                    {
                        Background = BrushOf("#F8FAFC"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 7), Margin = new Thickness(0, 0, 0, 6),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Text = JsonFields.S(block, "q"), FontWeight = FontWeight.Black, TextWrapping = TextWrapping.Wrap },
                                new TextBlock { Text = "You say: " + JsonFields.S(block, "a"), TextWrapping = TextWrapping.Wrap, FontSize = 14.5, Margin = new Thickness(0, 3, 0, 0) }
                            }
                        }
                    });
                }
                else if (type == "bullet")
                    s.ScriptBody.Children.Add(new TextBlock { Text = "• " + text, FontSize = 13.5, Margin = new Thickness(8, 0, 0, 4), TextWrapping = TextWrapping.Wrap });
                else
                    s.ScriptBody.Children.Add(new Border
                    {
                        BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(3, 0, 0, 0),
                        Padding = new Thickness(10, 0, 0, 0), Margin = new Thickness(0, 0, 0, 6),
                        Child = new TextBlock { Text = text, FontSize = 16, TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#111827") }
                    });
            }
        }

        async Task SaveColdNote()
        {
            // The open view is captured once so that every step after the await writes to the same
            // view object.
            CcOpen s = _ccOpen;
            // Selected gives the prospect row picked in the queue. Anything other than an object
            // means no prospect is open and nothing is saved.
            JsonElement row = s.Selected();
            if (row.ValueKind != JsonValueKind.Object)
                return;
            // The note text is read before the box is overwritten with the progress text.
            // Reversing these two lines would save "Saving note..." as the note.
            string body = s.Note.Text ?? "";
            s.Note.Text = "Saving note...";
            string result = await SaveColdRow(JsonFields.I(row, "id"), new JsonObject { ["note"] = body });
            // On failure the error text is left in the note box in place of the typed note.
            s.Note.Text = result == "ok" ? "Saved" : result;
        }

        // Move to the next prospect waiting to be called, if there is one.
        async Task MoveCold()
        {
            CcOpen s = _ccOpen;
            // With no selection (-1) this gives 0, so the first prospect is opened. When the last
            // row is already open, nothing happens.
            int next = s.Queue.SelectedIndex + 1;
            if (next < s.Page.Count)
            {
                // The order matters. The new row is selected and rendered before DialSelected
                // reads the selection, so the call goes to the new prospect.
                s.Queue.SelectedIndex = next;
                await RenderColdCall(true);
                await DialSelected();
            }
        }

        // Delete the open prospect after a confirmation.
        async Task DeleteCold()
        {
            CcOpen s = _ccOpen;
            JsonElement row = s.Selected();
            if (row.ValueKind != JsonValueKind.Object)
                return;
            // The id is read before the dialog, from the row that was open when Delete was
            // pressed.
            int id = JsonFields.I(row, "id");
            bool go = await CcConfirm("Delete this prospect?",
                "This removes " + JsonFields.S(row, "company") + " from the call list. You can undo this right after.", "Delete", "#DC2626");
            if (!go)
                return;
            // A delete is a save_prospect post for the id with delete set to "1".
            var (_, err) = await Api.Post("cold_call_share.php", $"save_prospect&id={id}", new JsonObject { ["delete"] = "1" });
            if (err is not null)
            {
                s.Note.Text = "Delete failed: " + err;
                return;
            }
            // The selection is cleared before the list is rendered again, so no row is open after
            // the delete.
            s.Queue.SelectedIndex = -1;
            await RenderColdCall(true);
            s.Note.Text = "Prospect deleted.";
        }

        async Task RestoreCold()
        {
            CcOpen s = _ccOpen;
            // Nothing is stored to restore, so Undo does nothing.
            if (_ccTrash is null)
                return;
            JsonObject fields = new JsonObject();
            // Every stored field is copied except id, the two timestamps and page, so the post
            // below carries no id.
            foreach (JsonProperty p in _ccTrash.Value.record.EnumerateObject())
            {
                if (p.Name is "id" or "created_at" or "updated_at" or "page")
                    continue;
                // Each value is re-parsed from its raw JSON into a JsonNode, because a JsonElement
                // cannot be put into a JsonObject as it is.
                fields[p.Name] = JsonSerializer.Deserialize<JsonNode>(p.Value.GetRawText());
            }
            var (_, err) = await Api.Post("cold_call_share.php", "save_prospect", fields);
            s.Note.Text = err is null ? "Prospect restored." : "Restore failed: " + err;
            // The trash entry is cleared and Undo is disabled whether or not the post succeeded.
            _ccTrash = null;
            s.Undo.IsEnabled = false;
            await RenderColdCall(true);
        }

        // The last deleted prospect, kept so Undo can post it back.
        (int id, JsonElement record)? _ccTrash;

        // Saves changed fields of one prospect; gives "ok" or the text to show.
        async Task<string> SaveColdRow(int id, JsonObject fields)
        {
            // The id goes in the query and only the changed fields go in the body. Callers show
            // the returned text unless it equals "ok".
            var (_, err) = await Api.Post("cold_call_share.php", $"save_prospect&id={id}", fields);
            return err is null ? "ok" : "Save failed: " + err;
        }

        // Dials the picked prospect through the system's phone handler.
        Task DialSelected()
        {
            // Only the digits of the phone field are kept, so "+1 (555) 010-2000" dials
            // "15550102000". A phone with no digits opens nothing.
            string digits = new string(JsonFields.S(_ccOpen.Selected(), "phone").Where(char.IsDigit).ToArray());
            if (digits.Length > 0) OpenBrowser("tel:" + digits);
            // The method does no asynchronous work; it returns a completed Task so that MoveCold
            // can await it like the other steps.
            return Task.CompletedTask;
        }

        /// <summary>
        /// The same confirmation as CcConfirm, with an "OK" button in place of a custom label and
        /// colour.
        /// </summary>
        Task<bool> ConfirmAsync(string title, string message) => CcConfirm(title, message, "OK", "#6D28D9");

        // The same question over another window of the app (the dialog centres on its owner).
        Task<bool> ConfirmAsync(Window owner, string message, string title) => CcConfirm(title, message, "OK", "#6D28D9", owner);

        /// <summary>
        /// Shows a fixed-width modal whose height follows its content. The result is true only when
        /// the yes button closed it; Cancel or closing the window gives false.
        /// </summary>
        async Task<bool> CcConfirm(string title, string message, string yes, string bg, Window? owner = null)
        {
            // Captured by the yes button's click handler, which sets it just before closing the
            // window.
            bool answer = false;
            var win = new Window
            {
                Title = "WelriNex", Width = 360, SizeToContent = SizeToContent.Height, CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = new SolidColorBrush(Color.Parse("#F8FAFC"))
            };
            var layout = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
            layout.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeight.Black, Foreground = BrushOf("#111111") });
            layout.Children.Add(new TextBlock { Text = message, FontSize = 13.5, Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap });
            var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
            var no = new Button { Content = "Cancel", Padding = new Thickness(16, 9) };
            var go = new Button
            {
                Content = yes, Padding = new Thickness(16, 9), Background = BrushOf(bg), Foreground = BrushOf("#ffffff"),
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8)
            };
            no.Click += (_, _) => win.Close();
            go.Click += (_, _) => { answer = true; win.Close(); };
            buttons.Children.Add(no);
            buttons.Children.Add(go);
            layout.Children.Add(buttons);
            win.Content = layout;
            // Waits until the dialog closes. Without an owner it is centred on this main window.
            await win.ShowDialog(owner ?? this);
            return answer;
        }

        // Prospect status options come from the API, with a fallback list
        // when the API sends none.
        static List<(string, string)> CcResultMap(JsonElement data)
        {
            var list = new List<(string, string)>();
            JsonElement results;
            // Each property of "results" is a status code and its label. A label that is not a
            // string falls back to the code itself, and the server's order is kept.
            if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("results", out results) && results.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty p in results.EnumerateObject())
                    list.Add((p.Name, p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() ?? p.Name : p.Name));
            // The built-in list is used when "results" is missing, is not an object or is empty.
            if (list.Count == 0)
            {
                list.Add(("no_answer", "No answer"));
                list.Add(("voicemail", "Left voicemail"));
                list.Add(("talked", "Talked to them"));
                list.Add(("call_back", "Call back later"));
                list.Add(("wrong_number", "Wrong number"));
                list.Add(("not_interested", "Not interested"));
            }
            return list;
        }

        // Font Awesome solid glyphs for the buttons and cards. Emoji render
        // differently everywhere; glyphs don't.
        static int CcIcon(string name) => name switch
        {
            "fa-building-user" => 0xE4DA,
            "fa-bed" => 0xF236,
            "fa-sign-hanging" => 0xF4D9,
            "fa-briefcase" => 0xF0B1,
            "fa-hammer" => 0xF6E3,
            "fa-hand-holding-heart" => 0xF4BE,
            "fa-location-dot" => 0xF3C5,
            "fa-phone-volume" => 0xF2A0,
            _ => 0xF095
        };

        /// <summary>
        /// Turns a code point into text in the FaSolid font at Black weight. ConvertFromUtf32 also
        /// handles code points above the 16-bit range as surrogate pairs.
        /// </summary>
        TextBlock CcGlyph(int icon, double size, string color) => new TextBlock
        {
            Text = char.ConvertFromUtf32(icon), FontFamily = FaSolid, FontWeight = FontWeight.Black,
            FontSize = size, Foreground = BrushOf(color), VerticalAlignment = VerticalAlignment.Center
        };

        /// <summary>
        /// Used by buttons and badges. An icon of 0 leaves out the glyph and empty text leaves out
        /// the label, so CcLabel(0, "x3/5", ...) shows text only.
        /// </summary>
        Control CcLabel(int icon, string text, string fg, double size)
        {
            var row = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center
            };
            if (icon != 0) row.Children.Add(CcGlyph(icon, size, fg));
            if (text.Length > 0) row.Children.Add(new TextBlock { Text = text, Foreground = BrushOf(fg), FontWeight = FontWeight.Bold, FontSize = size, VerticalAlignment = VerticalAlignment.Center });
            return row;
        }

        /// <summary>
        /// The big flag switches between two sizes: text 15 or 13, corner 12 or 9, minimum height
        /// 48 or 38. Every button gets a 6-pixel right margin so buttons placed in a row stay
        /// apart.
        /// </summary>
        Button CcBtn(int icon, string text, string bg, string ink, string border, bool big = false) => new Button
        {
            Content = CcLabel(icon, text, ink, big ? 15 : 13), Background = BrushOf(bg), Foreground = BrushOf(ink),
            BorderBrush = BrushOf(border), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(big ? 12 : 9),
            Padding = new Thickness(big ? 14 : 12, big ? 10 : 7), MinHeight = big ? 48 : 38, Margin = new Thickness(0, 0, 6, 0),
            Cursor = new Cursor(StandardCursorType.Hand), HorizontalAlignment = HorizontalAlignment.Left
        };

        /// <summary>
        /// A white titled card used for each board section. The title is upper-cased, so "Preview"
        /// shows as "PREVIEW".
        /// </summary>
        Border CcBox(string title, Control child) => new Border
        {
            BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 10), Margin = new Thickness(0, 0, 0, 10), Background = Brushes.White,
            Child = new StackPanel { Spacing = 6, Children = { new TextBlock { Text = title.ToUpperInvariant(), FontSize = 12, FontWeight = FontWeight.Black, Foreground = BrushOf("#5B21B6") }, child } }
        };

        /// <summary>
        /// Turns a stored timestamp into relative text. Blank input gives "", and text that neither
        /// the invariant culture nor the current culture can parse is returned unchanged.
        /// </summary>
        static string CcWhen(string dt)
        {
            if (string.IsNullOrWhiteSpace(dt)) return "";
            if (!DateTime.TryParse(dt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime d) && !DateTime.TryParse(dt, out d)) return dt;
            DateTime now = DateTime.Now;
            // Rounded to whole minutes, so 59.6 minutes counts as 60 and takes the clock form
            // below. Future times give negative values and show as "just now".
            int mins = (int)Math.Round((now - d).TotalMinutes);
            if (mins < 1) return "just now";
            if (mins < 60) return mins + " min ago";
            // Example: 90 minutes ago on the same day gives "today 2:30 PM". On the day before it
            // gives "yesterday 2:30 PM", and on any older day "Mar 4 2:30 PM".
            string t = d.ToString("h:mm tt", CultureInfo.InvariantCulture);
            if (d.Date == now.Date) return "today " + t;
            if (d.Date == now.Date.AddDays(-1)) return "yesterday " + t;
            return d.ToString("MMM d", CultureInfo.InvariantCulture) + " " + t;
        }

        // ---------------- Phone dispatch: the route board ----------------

        async Task RenderDispatchBoard()
        {
            // Shows the page with an empty board and the loading line before the request, so a
            // slow load does not leave the old board on screen.
            DispBodyShow();
            // The day goes to the server as yyyy-MM-dd. The same string later checks the server's
            // filled_start value.
            string apptDate = DateOnly.FromDateTime(_dspDate).ToString("yyyy-MM-dd");
            var (data, err) = await Api.Get("phone.php", "dispatch_jobs&date=" + Api.Enc(apptDate));
            // A failed load leaves the board empty with only the status line. The refresh timer is
            // neither stopped nor restarted on this path.
            if (err is not null)
            {
                DispBodyHide();
                status.Text = "Couldn't load dispatch";
                return;
            }
            // A null payload becomes a default JsonElement, which is not an object.
            JsonElement root = data ?? default;
            List<JsonElement> jobs = JsonFields.List(root, "jobs");
            List<JsonElement> cleaners = JsonFields.List(root, "cleaners");
            List<JsonElement> emailRows = JsonFields.List(root, "email_recipients");

            // A route nobody can build is worse than an error: say what's fixable.
            if (jobs.Count == 0)
            {
                DispBodyHide();
                status.Text = "No Confirmed workday";
                disp.Sub = _dspDate.ToString("ddd, MMM d", CultureInfo.InvariantCulture) + " - no confirmed jobs found";
                dispatchBoard.Children.Add(new TextBlock { Text = "Today's schedule isn't confirmed yet - there are no confirmed jobs for this day. Confirm the workday in Telegram, then check again.", FontSize = 13, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap });
                return;
            }

            // These fields outlive the load: DspAvail reads the cleaners, and the route e-mail and
            // its buttons read the recipients and the cloud flag.
            _dspJobs = jobs;
            _dspCleaners = cleaners;
            _dspRecipients = new List<(string, string)>();
            foreach (JsonElement rcp in emailRows)
            {
                // When name is empty, it is built as first name plus last name, with a space only
                // when a last name exists. A row with neither gives "".
                string name = JsonFields.S(rcp, "name");
                if (name.Length == 0)
                    name = JsonFields.S(rcp, "first_name") + (JsonFields.S(rcp, "last_name").Length > 0 ? " " + JsonFields.S(rcp, "last_name") : "");
                _dspRecipients.Add((name, JsonFields.S(rcp, "email")));
            }
            // Missing cloud_dispatch counts as false, which makes the summary line say the
            // dispatch server is offline.
            _dspCloud = JsonFields.B(root, "cloud_dispatch", false);

            // Auto-assign runs server-side when enabled, so a cold open arrives at a
            // route already drafted. Earlier assignments outrank it; the auto team
            // fills whatever has no one on it yet.
            string filledStart = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("filled_start", out JsonElement fl) ? fl.GetString() ?? "" : "";
            // The server's draft is used only when its filled_start equals the day on screen, so a
            // draft made for another day is ignored.
            if (JsonFields.B(root, "auto_assign", false) && filledStart == DateOnly.FromDateTime(_dspDate).ToString("yyyy-MM-dd"))
            {
                foreach (JsonElement j in jobs)
                {
                    // A job whose JSON already names cleaners keeps them and takes nothing from
                    // auto_cleaners.
                    if (DspTeam(j).Any())
                        continue;
                    JsonElement auto = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("auto_cleaners", out JsonElement ac) && ac.ValueKind == JsonValueKind.Array
                        ? ac
                        : default;
                    if (auto.ValueKind != JsonValueKind.Array || auto.GetArrayLength() == 0)
                        continue;
                    // auto_cleaners is wrapped as cleaner_ids so that DspTeam applies its usual
                    // filter. For example, [3, "x", 0, 7] becomes [3, 7].
                    List<int> ids = DspTeam(JsonSerializer.SerializeToElement(new { cleaner_ids = auto })).ToList();
                    // This replaces any team already stored in _dspAssign for that appointment.
                    if (ids.Count > 0)
                        _dspAssign[JsonFields.I(j, "appointment_id")] = ids;
                }
            }

            // Refresh the board every minute.
            StopDispatchWatch();
            // The old timer is stopped before the new one starts, so repeated loads leave one
            // timer running. Each tick starts a full reload and discards its task.
            _dspWatch = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            _dspWatch.Tick += (_, _) => { _ = RenderDispatchBoard(); };
            _dspWatch.Start();

            // Declared as null first so that the lambda body can pass itself to DspAssign, which
            // calls it again after each team save.
            Action paint = null;
            paint = () =>
            {
                // Each call rebuilds the whole board from the jobs list that this load captured.
                dispatchBoard.Children.Clear();
                int totalMin = 0;
                int unassigned = 0;
                foreach (JsonElement j in jobs)
                {
                    // The unassigned count reads each job's JSON cleaner_ids, not _dspAssign, so
                    // it follows the edits DspAssign writes back into the list.
                    totalMin += DspJobMinutes(j);
                    if (DspTeam(j).Count() == 0)
                        unassigned++;
                }

                // The offline text takes priority over the assignment count whenever the last load
                // or save marked the server unavailable.
                String st = !_dspCloud ? "-- Dispatch server offline" : (unassigned == 0 ? "Team assignment complete" : unassigned + " unassigned");
                // The percentage is totalMin divided by 440, clamped to 0-100. For example, 5 jobs
                // totalling 330 minutes give "5 jobs - 5.5h mapped of 75% - ...", and anything
                // over 440 minutes shows 100%.
                disp.Sub = jobs.Count + " jobs - " + (totalMin / 60.0).ToString("0.#", CultureInfo.InvariantCulture) + "h mapped of " + (Math.Clamp((double)totalMin / 440.0, 0.0, 1.0) * 100).ToString("0", CultureInfo.InvariantCulture) + "% - " + st;

                // Counts the available cleaners whose id appears in any team in _dspAssign. The
                // badge next to it shows this count over the number of available cleaners, for
                // example "x2/5".
                String assignedCount = cleaners.Select(c => JsonFields.I(c, "provider_id")).Where(DspAvail).Count(id => _dspAssign.Values.Any(v => v.Contains(id))).ToString();

                StackPanel psRow = new()
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 8,
                    Margin = new Thickness(0, 0, 0, 4),
                    Children =
                    {
                        new TextBlock { Text = "Partner Share", FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#6B7280"), VerticalAlignment = VerticalAlignment.Center },
                        CcLabel(0, "x" + assignedCount + "/" + cleaners.Count(c => DspAvail(JsonFields.I(c, "provider_id"))), "#6B7280", 10),
                        DspDepartBox()
                    }
                };

                // Each button runs its step under Guard: View Map opens the day on the dispatch screen's
                // route map, Open Routes the route links of the last route mail, Send Email that mail again,
                // Send Provider Route Email a fresh one per cleaner, and Sync Now reloads the board.
                Button Act(Button b, Func<Task> act) { b.Click += async (_, _) => await Guard(act); return b; }
                StackPanel mapRow = new();
                // View Map passes the day string so the dispatch screen opens on the same date.
                mapRow.Children.Add(Act(CcBtn(0xF02D, "View Map", "#FFFFFF", "#111111", "#E5E7EB"), () => Navigate("dispatch", apptDate)));
                // Reads _dspEmailUrl when clicked, which holds whatever the last DspEmail run
                // stored.
                mapRow.Children.Add(Act(CcBtn(0xF56E, "Open Routes", "#FFFFFF", "#111111", "#E5E7EB"), () => { OpenBrowser(_dspEmailUrl); return Task.CompletedTask; }));
                // The background is chosen from _dspEmailUrl at paint time, while the mail link is
                // built at click time from the recipients, subject and plain body that DspEmail
                // saved.
                mapRow.Children.Add(Act(CcBtn(0xF0E0, "Send Email", (_dspEmailUrl != "" ? "#FFFFFF" : "#F9FAFB"), "#111111", "#111111"), () => { OpenBrowser(new MailtoLink { To = _dspEmailTo.ToArray(), Subject = _dspEmailSubject, Body = _dspEmailPlainBody }.ToString()); return Task.CompletedTask; }));
                mapRow.Children.Add(Act(CcBtn(0xF2A1, "Send Provider Route Email", "#111111", "#FFFFFF", "#111111", big: true), () => DspEmail(apptDate, cleaners)));
                // The reload method is passed directly as the Func<Task>, so Sync Now runs the
                // same path as the timer.
                mapRow.Children.Add(Act(CcBtn(0xF112, "Sync Now", "#FFFFFF", "#111111", "#E5E7EB"), RenderDispatchBoard));

                dispatchBoard.Children.Add(new ScrollViewer
                {
                    Content = psRow,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
                });

                // Fixed 200 by 42 cells make the buttons wrap into an even grid when the board is
                // narrow.
                WrapPanel btnRow = new()
                {
                    ItemWidth = 200,
                    ItemHeight = 42,
                    Orientation = Avalonia.Layout.Orientation.Horizontal
                };
                // The buttons are copied into a list and detached first, because a control can
                // have only one parent and the collection cannot change while it is being
                // enumerated.
                List<Control> mapButtons = mapRow.Children.ToList();
                mapRow.Children.Clear();
                foreach (Control c in mapButtons)
                    btnRow.Children.Add(c);

                dispatchBoard.Children.Add(new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        new Panel
                        {
                            // Two bars are stacked in one Panel: a full-width grey track with a
                            // 120-pixel coloured bar drawn over its left end.
                            Height = 8,
                            Children =
                            {
                                new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = BrushOf("#F3F4F6") },
                                new Border { Width = 120, Height = 4, CornerRadius = new CornerRadius(2), Background = BrushOf("#F43F5E") }
                            }
                        },
                        CcBox("Preview", new TextBlock { Text = "View Map opens the planned route before anyone leaves.", FontSize = 12, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap })
                    }
                });

                dispatchBoard.Children.Add(new Panel
                {
                    Height = 1,
                    Background = BrushOf("#E5E7EB"),
                    Width = 700,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                });

                dispatchBoard.Children.Add(CcBox("Match jobs to providers", new StackPanel { Children = { btnRow } }));

                Panel divider = new()
                {
                    Height = 1,
                    Background = BrushOf("#E5E7EB"),
                    Width = 700,
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                dispatchBoard.Children.Add(divider);

                StackPanel assignList = new() { Spacing = 4 };
                // The heading repeats the job count and total hours that the summary line
                // computes.
                assignList.Children.Add(new TextBlock { Text = _dspDate.ToString("ddd, MMM d", CultureInfo.InvariantCulture) + " - " + jobs.Count + " confirmed jobs - " + (totalMin / 60.0).ToString("0.#", CultureInfo.InvariantCulture) + "h", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = BrushOf("#111111") });
                assignList.Children.Add(new TextBlock { Text = "Providers and independents", FontSize = 11, FontWeight = FontWeight.Normal, Foreground = BrushOf("#6B7280") });

                // Cards are numbered from 1 in the order the server sent the jobs.
                int pos = 0;
                foreach (JsonElement j in jobs)
                {
                    pos++;
                    StackPanel card = new() { Spacing = 4 };
                    card.Children.Add(new TextBlock { Text = "#" + pos + " - Appt " + JsonFields.I(j, "appointment_id") + " - " + JsonFields.S(j, "client_name"), FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#111111") });

                    List<Control> assigned = [];
                    // Chips come from the job's JSON cleaner_ids. An id with no matching cleaner
                    // gets a default element back from FirstOrDefault and is skipped.
                    foreach (int cid in DspTeam(j))
                    {
                        JsonElement c = cleaners.FirstOrDefault(x => JsonFields.I(x, "provider_id") == cid);
                        if (c.ValueKind != JsonValueKind.Object)
                            continue;
                        assigned.Add(new Border
                        {
                            Background = Brush.Parse("#EFF6FF"),
                            BorderBrush = Brush.Parse("#BFDBFE"),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(4, 0),
                            Height = 14,
                            Child = new TextBlock
                            {
                                Text = DspShort(c),
                                FontSize = 9,
                                FontWeight = FontWeight.SemiBold,
                                Foreground = Brush.Parse("#2563EB"),
                                TextAlignment = Avalonia.Media.TextAlignment.Center,
                                Margin = new Thickness(0, 2)
                            }
                        });
                    }

                    if (assigned.Count == 0)
                    {
                        card.Children.Add(new TextBlock { Text = "No providers assigned yet.", FontSize = 11, Foreground = BrushOf("#6B7280") });
                    }
                    else
                    {
                        StackPanel row = new();
                        foreach (Control child in assigned)
                            row.Children.Add(child);
                        card.Children.Add(new ScrollViewer
                        {
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                            Content = row
                        });
                    }

                    // The appointment id is the key for both _dspAssign and the job lookup inside
                    // DspAssign.
                    int jid = JsonFields.I(j, "appointment_id");
                    ComboBox combo = new() { MinWidth = 150, MinHeight = 28 };
                    foreach (JsonElement c in cleaners)
                    {
                        int cid = JsonFields.I(c, "provider_id");
                        // When jid has no entry, TryGetValue leaves v null. A cleaner already in
                        // this job's _dspAssign team is preselected; if several are, the later one
                        // in the cleaners order stays selected.
                        bool picked = _dspAssign.TryGetValue(jid, out List<int> v) && v.Contains(cid);
                        ComboBoxItem item = new() { Content = DspShort(c), Tag = cid };
                        combo.Items.Add(item);
                        if (picked || (!_dspPopulated && _dspAssign.Count == 0 && v is null))
                            combo.SelectedItem = item;
                    }
                    // Choosing a provider adds it to the job's team. Attached after the preselection
                    // above, so building the card adds no one. With no selection it adds no one.
                    void AddPicked()
                    {
                        // Only an item that carries an int tag counts, so a null selection or a
                        // cleared combo adds no one.
                        if (combo.SelectedItem is ComboBoxItem { Tag: int tagged })
                            _ = DspAssign(jobs, jid, tagged, remove: false, paint);
                    }
                    combo.SelectionChanged += (_, _) => AddPicked();

                    Border remove = new()
                    {
                        Cursor = new Cursor(StandardCursorType.Hand),
                        CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 4),
                        Child = new TextBlock { Text = "x", FontSize = 11, Foreground = Brushes.White, FontWeight = FontWeight.Bold }
                    };
                    remove.PointerPressed += (_, _) =>
                    {
                        // With nothing selected, 0 is passed. No team holds 0, so the team is sent
                        // to the server unchanged.
                        int pid = combo.SelectedItem is ComboBoxItem { Tag: int tagged } ? tagged : 0;
                        _ = DspAssign(jobs, jid, pid, remove: true, paint);
                    };

                    StackPanel pickers = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
                    pickers.Children.Add(new TextBlock { Text = "Add", FontSize = 11, Foreground = BrushOf("#6B7280"), VerticalAlignment = VerticalAlignment.Center });
                    pickers.Children.Add(combo);
                    pickers.Children.Add(remove);
                    card.Children.Add(pickers);

                    StackPanel addRow = new();
                    Border plus = new()
                    {
                        Child = new Border
                        {
                            Background = Brush.Parse("#EFF6FF"),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(4, 0),
                            Height = 14,
                            Child = new TextBlock { Text = "+", FontSize = 11, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#2563EB"), TextAlignment = Avalonia.Media.TextAlignment.Center }
                        }
                    };
                    // The + adds whichever provider the combo shows, as the x removes it.
                    plus.PointerPressed += (_, _) => AddPicked();
                    addRow.Children.Add(plus);

                    // The bordered card and the row holding "+" are stacked together as one entry
                    // in the review list.
                    Panel outerPanel = new();
                    outerPanel.Children.Add(new Border
                    {
                        BorderBrush = BrushOf("#E5E7EB"),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(8, 10),
                        Margin = new Thickness(0, 0, 0, 6),
                        Background = Brushes.White,
                        Child = card
                    });

                    StackPanel outerStack = new();
                    outerStack.Children.Add(outerPanel);
                    outerStack.Children.Add(addRow);
                    assignList.Children.Add(outerStack);
                }

                // A fixed placeholder; no map is drawn on this board.
                dispatchBoard.Children.Add(CcBox("Job map", new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Text = "Blue = independent, green = provider", FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#6B7280") },
                        new Border
                        {
                            MinHeight = 200,
                            CornerRadius = new CornerRadius(8),
                            Background = BrushOf("#F3F4F6"),
                            Child = new TextBlock { Text = "Map loads on the Map tab", Foreground = BrushOf("#6B7280"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                        }
                    }
                }));

                // The review list is added last, under the map box, even though it was built
                // earlier in the closure.
                dispatchBoard.Children.Add(CcBox("Partner Route Review", assignList));
            };

            // The auto-draft went into the form; push it into the assignments too.
            if (_dspPopulated && _dspAssign.Count == 0)
            {
                // Copies each job's JSON team into _dspAssign, but only on a reload where no teams
                // have been drafted yet. The first load skips this because _dspPopulated is still
                // false.
                foreach (JsonElement j in jobs)
                {
                    List<int> team = DspTeam(j).ToList();
                    if (team.Count > 0)
                        _dspAssign[JsonFields.I(j, "appointment_id")] = team;
                }
            }

            // Set before the first paint, so every paint sees _dspPopulated as true.
            _dspPopulated = true;
            DispBodyHide();
            paint();
        }

        void StopDispatchWatch()
        {
            // Does nothing when no timer exists. Setting the field to null lets the next load tell
            // that no timer is running.
            _dspWatch?.Stop();
            _dspWatch = null;
        }

        // Phone dispatch board state: the day shown, the drafted teams and the route e-mail.
        DateTime _dspDate = DateTime.Today;
        /// <summary>
        /// Maps appointment_id to a list of provider ids. It drives combo preselection and the
        /// Partner Share count, while chips and the unassigned count read the job JSON that
        /// DspAssign rewrites.
        /// </summary>
        Dictionary<int, List<int>> _dspAssign = new();
        List<JsonElement> _dspJobs = new();
        List<JsonElement> _dspCleaners = new();
        List<(string, string)> _dspRecipients = new();
        bool _dspCloud;
        bool _dspPopulated;
        List<string> _dspEmailTo = new();
        /// <summary>
        /// Filled by DspEmail and read later by the Open Routes and Send Email buttons.
        /// </summary>
        string _dspEmailSubject = "", _dspEmailBody = "", _dspEmailPlainBody = "", _dspEmailUrl = "";

        // The page: a header whose Sub line carries the day summary, a loading line, and the board.
        DispHead disp = new();
        // The board's status line: load failures, team saves, the route e-mail step.
        TextBlock status = new() { FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = BrushOf("#334155"), TextWrapping = TextWrapping.Wrap };
        /// <summary>
        /// Emptied by DispBodyShow and refilled by each paint call.
        /// </summary>
        StackPanel dispatchBoard = new() { Spacing = 8 };
        TextBlock _dspBusy = new() { Text = "Loading dispatch…", FontSize = 13, Foreground = BrushOf("#6B7280") };
        /// <summary>
        /// Built once, the first time the page is shown, and then reused.
        /// </summary>
        StackPanel _dspPage;

        private sealed class DispHead
        {
            /// <summary>
            /// The summary line placed under the page title. Sub writes its text, and reading it
            /// turns null text into "".
            /// </summary>
            public readonly TextBlock Line = new() { FontSize = 13, Foreground = BrushOf("#6B7280"), TextWrapping = TextWrapping.Wrap };
            public string Sub { get => Line.Text ?? ""; set => Line.Text = value; }
        }

        // Puts the page on screen with an empty board and the loading line showing.
        void DispBodyShow()
        {
            // Without a host nothing is put on screen, but the fields below are still used by the
            // load that follows.
            if (_host == null) return;
            // ??= builds the page only once, so the header line, status, loading line and board
            // each keep a single parent across reloads.
            _dspPage ??= new StackPanel
            {
                Spacing = 6, Margin = new Thickness(12),
                Children = { new TextBlock { Text = "Dispatch", FontSize = 20, FontWeight = FontWeight.Black, Foreground = BrushOf("#111111") }, disp.Line, status, _dspBusy, dispatchBoard }
            };
            dispatchBoard.Children.Clear();
            status.Text = "";
            _dspBusy.IsVisible = true;
            // The host's previous content is replaced by a fresh scroll viewer around the page.
            _host.Children.Clear();
            _host.Children.Add(new ScrollViewer { Content = _dspPage });
        }

        /// <summary>
        /// Only hides the loading line; the board's contents are left as they are.
        /// </summary>
        void DispBodyHide() => _dspBusy.IsVisible = false;

        // A cleaner counts as available when listed for the day and not switched off.
        bool DspAvail(int providerId) =>
            _dspCleaners.Any(c => JsonFields.I(c, "provider_id") == providerId && JsonFields.B(c, "active", true));

        // GET on the public OSRM router; a reachability probe gets a short timeout.
        static async Task<(HttpResponseMessage resp, string err)> DspHttp(bool reach, string path)
        {
            try
            {
                // A new client is made for each call. A reachability probe gives up after 5
                // seconds, and a route request after 25.
                var http = new HttpClient { Timeout = TimeSpan.FromSeconds(reach ? 5 : 25) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("WelriNexDispatch/1.67");
                var resp = await http.GetAsync(OSRM_PUBLIC_ROUTER + "/" + path);
                // A non-success status becomes text such as "HTTP 503". Exceptions, timeouts
                // included, return their message, so callers only check err.
                return resp.IsSuccessStatusCode ? (resp, null) : (null, "HTTP " + (int)resp.StatusCode);
            }
            catch (Exception ex) { return (null, ex.Message); }
        }

        private sealed class MailtoLink
        {
            /// <summary>
            /// Each field defaults to empty, so a link built before DspEmail runs has no
            /// recipients, subject or body.
            /// </summary>
            public string[] To = Array.Empty<string>();
            public string Subject = "";
            public string Body = "";

            public override string ToString() =>
                "mailto:" + string.Join(",", To) + "?subject=" + Uri.EscapeDataString(Subject) + "&body=" + Uri.EscapeDataString(Body);
        }

        async Task DspAssign(
            List<JsonElement> jobs,
            int appointmentId,
            int providerId,
            bool remove,
            Action paint)
        {
            // The job is looked up in the list the board painted from. An unknown id changes
            // nothing and sends nothing.
            JsonElement job = jobs.FirstOrDefault(j => JsonFields.I(j, "appointment_id") == appointmentId);
            if (job.ValueKind != JsonValueKind.Object)
                return;

            // The current team is read from the job's JSON, not from _dspAssign.
            List<int> current = DspTeam(job).ToList();
            List<int> next = DspTeam(JsonSerializer.SerializeToElement(new { cleaner_ids = current })).ToList();

            // Remove drops the first matching id. Add appends only when the id is absent, so
            // adding the same provider twice keeps one entry.
            if (remove)
            {
                next.Remove(providerId);
            }
            else if (!next.Contains(providerId))
            {
                next.Add(providerId);
            }

            // The job is replaced in the same list the paint closure reads, before the server
            // call, so the edit remains in memory even if the save fails.
            JsonElement updated = DspWithTeam(job, next);
            jobs[jobs.IndexOf(job)] = updated;

            status.Text = "Saving team...";
            // Each team member becomes its own query parameter. For example, team [4, 9] with
            // provider 9 sends "&provider_id=9&cleaner_ids[]=4&cleaner_ids[]=9"; an empty team
            // sends no cleaner_ids.
            StringBuilder ids = new();
            foreach (int id in next)
                ids.Append("&cleaner_ids[]=").Append(id);

            var (data, err) = await Api.Get("phone.php", $"dispatch_sync_day&date={Uri.EscapeDataString(DateOnly.FromDateTime(_dspDate).ToString("yyyy-MM-dd"))}&provider_id={providerId}" + ids);

            // On error the status shows the failure and no repaint is done, so the board keeps its
            // last drawing until the next paint.
            if (err is not null)
            {
                status.Text = "Failed to save team: " + err;
                return;
            }

            JsonElement synced = data ?? default;
            List<JsonElement> synJobs = JsonFields.List(synced, "jobs");
            List<JsonElement> synCleaners = JsonFields.List(synced, "cleaners");

            // A reply with no cleaners is treated as the server being unavailable. The local edit
            // is kept and painted.
            if (synced.ValueKind != JsonValueKind.Object || synCleaners.Count == 0)
            {
                _dspCloud = false;
                status.Text = "Team saved locally. Dispatch server unavailable.";
                paint();
                return;
            }

            _dspCloud = true;
            // Server jobs replace _dspJobs only when the reply has some. The paint closure still
            // draws from the list captured at load time.
            _dspJobs = synJobs.Count > 0 ? synJobs : jobs;
            _dspCleaners = synCleaners;
            // Recipients are rebuilt from the synced cleaners with the same name rule the load
            // uses.
            _dspRecipients = [];
            foreach (JsonElement c in synCleaners)
            {
                string name = JsonFields.S(c, "name");
                if (name.Length == 0)
                    name = JsonFields.S(c, "first_name") + (JsonFields.S(c, "last_name").Length > 0 ? " " + JsonFields.S(c, "last_name") : "");
                _dspRecipients.Add((name, JsonFields.S(c, "email")));
            }

            status.Text = "Team saved.";
            paint();
        }

        static JsonElement DspWithTeam(JsonElement job, List<int> team)
        {
            // A JsonElement is read-only, so the job is re-parsed into a mutable JsonObject,
            // changed, and serialized back.
            JsonObject copy = JsonNode.Parse(job.GetRawText()).AsObject();
            JsonArray ids = new();
            foreach (int id in team)
                ids.Add(id);
            copy["cleaner_ids"] = ids;
            // provider_id follows the first team member, or 0 for an empty team. For example, []
            // gives cleaner_ids [] and provider_id 0.
            copy["provider_id"] = team.Count > 0 ? team[0] : 0;
            return JsonSerializer.SerializeToElement(copy);
        }

        ComboBox DspDepartBox()
        {
            // Offers departures every 15 minutes from 5:00 am to 6:45 pm, 56 items in all. Labels
            // come from DspClock in lower case, and tags use the "8:00 AM" form that _dspDepart
            // stores.
            ComboBox combo = new() { MinWidth = 108, MinHeight = 32 };
            ComboBoxItem picked = null;
            for (int h = 5; h <= 18; h++)
            {
                for (int m = 0; m < 60; m += 15)
                {
                    string label = DspClock(h * 60 + m);
                    ComboBoxItem item = new() { Content = label, Tag = $"{(h % 12 == 0 ? 12 : h % 12)}:{m:00}{(h >= 12 ? " PM" : " AM")}".ToUpperInvariant().Replace(" AM", " AM").Replace(" PM", " PM") };
                    combo.Items.Add(item);
                    // Matches the stored departure case-insensitively. ??= keeps the first match,
                    // so one item at most is preselected.
                    if (string.Equals((string)item.Tag, _dspDepart, StringComparison.OrdinalIgnoreCase) || (_dspDepart == "8:00 AM" && h == 8 && m == 0))
                        picked ??= item;
                }
            }
            // When nothing matches, the combo is shown with no selection.
            if (picked is not null)
                combo.SelectedItem = picked;
            // A pick becomes the departure that the route e-mails are built from.
            combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is ComboBoxItem { Tag: string v }) _dspDepart = v; };
            return combo;
        }

        int DspDepartMinutes()
        {
            // An empty departure counts as 8:00 AM, which is 480 minutes. For example, "1:30 PM"
            // gives 810.
            return DspParseClock(_dspDepart.Length > 0 ? _dspDepart : "8:00 AM");
        }

        async Task DspEmail(string day, List<JsonElement> cleaners, List<string>? extra = null)
        {
            // One preview request per cleaner in the list, all started at once. Each carries the
            // departure both in minutes and as display text.
            var previews = await Task.WhenAll(cleaners.Select(async j =>
            {
                var (data, err) = await Api.Get("phone.php", $"dispatch_email_preview&date={Api.Enc(day)}&depart={DspDepartMinutes()}&depart_display={Api.Enc(_dspDepart)}&provider_id={JsonFields.I(j, "provider_id")}");
                JsonElement preview = data ?? default;
                // A preview counts only when the request succeeded, the reply is an object and its
                // error field is empty.
                return (ok: err is null && preview.ValueKind == JsonValueKind.Object && JsonFields.S(preview, "error").Length == 0, data: preview);
            }));
            List<JsonElement> routes = previews.Where(x => x.ok).Select(x => x.data).ToList();

            // The message is shown when no cleaner has a usable preview. No mail opens and the
            // stored e-mail fields stay as they were.
            if (routes.Count == 0)
            {
                status.Text = "No workload for the selected day";
                return;
            }

            // Read the subject/html/to/urls the server already sent.
            JsonElement first = routes.First();
            string subject = JsonFields.S(first, "subject");
            string htmlBody = JsonFields.S(first, "html");
            string plainBody = JsonFields.S(first, "plain");

            List<string> to = [];
            // A recipient may be an object with an email field or an array whose second item is
            // the address. Other entries, and addresses without "@", are skipped.
            if (first.ValueKind == JsonValueKind.Object && first.TryGetProperty("recipients", out JsonElement recs) && recs.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement r in recs.EnumerateArray())
                {
                    string email = r.ValueKind == JsonValueKind.Object ? JsonFields.S(r, "email") : "";
                    if (email.Length == 0 && r.ValueKind != JsonValueKind.Array)
                        continue;
                    if (email.Length == 0 && r.ValueKind == JsonValueKind.Array)
                        email = r.GetArrayLength() > 1 ? r[1].ToString() : "";
                    if (email.Length > 0 && email.Contains('@'))
                        to.Add(Regex.Replace(email.Trim(), @"\s*\u00A0\s*|\x2019", ""));
                }
            }

            // Addresses typed into the Email route sheet go after the cleaners'.
            if (extra != null) to.AddRange(extra);
            // Duplicates are removed ignoring case, and the first spelling is kept.
            _dspEmailTo = to.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            _dspEmailSubject = subject;
            // The plain body is preferred. Otherwise the HTML is decoded before "<br>" is
            // replaced, so an encoded "&lt;br&gt;" also becomes a line break; other tags stay as
            // text.
            _dspEmailBody = plainBody.Length > 0 ? plainBody : System.Net.WebUtility.HtmlDecode(htmlBody).Replace("\r\n", "\n").Replace("<br>", "\n").Trim();
            // Stored for the Open Routes button.
            _dspEmailUrl = JsonFields.S(first, "urls");

            string mailto = new MailtoLink
            {
                To = _dspEmailTo.ToArray(),
                Subject = subject,
                Body = _dspEmailBody
            }.ToString();
            // Saved so that Send Email can rebuild the same mail later.
            _dspEmailPlainBody = _dspEmailBody;

            status.Text = "Opening provider-link emails";
            // The system's mail handler receives the link built from the stored recipients,
            // subject and body.
            OpenBrowser(mailto);
        }

        static List<DispatchPin> DspPins(List<JsonElement> jobs, string time)
        {
            // Pins are made only for jobs with coordinates, and the numbering counts pinned jobs
            // only. Jobs A (with coordinates), B (without) and C (with) give pins "1" and "2".
            List<DispatchPin> pins = [];
            int index = 0;
            foreach (JsonElement j in jobs)
            {
                if (!DspCoord(j))
                    continue;
                index++;
                pins.Add(new DispatchPin(JsonFields.D(j, "lat"), JsonFields.D(j, "lng"), index.ToString(CultureInfo.InvariantCulture), time ?? "", "#111111"));
            }

            return pins;
        }

        static bool DspCoord(JsonElement j)
        {
            double lat = JsonFields.D(j, "lat");
            double lng = JsonFields.D(j, "lng");
            // Both coordinates must be more than 0.01 away from zero, so a missing or 0,0 location
            // counts as no location.
            return Math.Abs(lat) > 0.01 && Math.Abs(lng) > 0.01;
        }

        static IEnumerable<int> DspTeam(JsonElement job)
        {
            // Yields the positive integers in cleaner_ids in order, keeping duplicates. Strings,
            // zero, negatives and numbers outside the int range are skipped, and a missing or
            // non-array field yields nothing.
            foreach (JsonElement j in job.ValueKind == JsonValueKind.Object && job.TryGetProperty("cleaner_ids", out JsonElement ids) && ids.ValueKind == JsonValueKind.Array
                ? ids.EnumerateArray()
                : Enumerable.Empty<JsonElement>())
            {
                if (j.ValueKind == JsonValueKind.Number && j.TryGetInt32(out int n) && n > 0)
                    yield return n;
            }
        }

        static string DspShort(JsonElement c)
        {
            // A missing first name shows as "Cleaner". The last name is cut to its initial, so
            // "Sam" and "lee" give "Sam L.".
            string first = JsonFields.S(c, "first_name").Trim();
            if (first.Length == 0)
                first = "Cleaner";
            string last = JsonFields.S(c, "last_name").Trim();
            return last.Length > 0 ? first + " " + char.ToUpperInvariant(last[0]) + "." : first;
        }

        static string DspSliceTime(string raw)
        {
            // Text that has a space and AM or PM is kept as it is, and so is anything shorter than
            // five characters. Otherwise the first five characters are kept, so "14:30:00" becomes
            // "14:30".
            raw = raw.Trim();
            if ((raw.Contains(' ') && (raw.Contains("AM", StringComparison.OrdinalIgnoreCase) || raw.Contains("PM", StringComparison.OrdinalIgnoreCase))) || raw.Length < 5)
                return raw;
            return raw[..5];
        }

        static int DspJobMinutes(JsonElement j)
        {
            // The length is end minus start. For example, "9:00 AM" to "11:30 AM" gives 150. A
            // missing end_time parses as 480, so a 9:00 start gives -60, which falls back to 90.
            int start = DspParseClock(JsonFields.S(j, "start_time"));
            int end = DspParseClock(JsonFields.S(j, "end_time")) - start;
            // Lengths under 15 minutes or over 8 hours count as a 90-minute job.
            if (end < 15 || end > 480)
                return 90;
            return end;
        }

        static int DspParseClock(string raw)
        {
            // Missing or blank text means 8:00 AM, 480 minutes. An hour that fails to parse gives
            // the same result.
            raw = (raw ?? "").Trim();
            if (raw.Length == 0)
                return 8 * 60;
            string meridiem = "";
            // The AM or PM suffix is cut off before the split, so "7 PM" and "7:00pm" both parse.
            if (raw.EndsWith("AM", StringComparison.OrdinalIgnoreCase) || raw.EndsWith("PM", StringComparison.OrdinalIgnoreCase))
            {
                meridiem = raw[^2..].ToLowerInvariant();
                raw = raw[..^2].Trim();
            }
            string[] parts = raw.Split(':');
            if (!int.TryParse(parts[0], out int h))
                return 8 * 60;
            int m = parts.Length > 1 && int.TryParse(parts[1], out int parsedMinutes) ? parsedMinutes : 0;
            // For example, "12:15 am" gives 15, "7 PM" gives 1140, and "13:00 PM" stays at hour
            // 13.
            if (meridiem == "pm" && h < 12)
                h += 12;
            if (meridiem == "am" && h == 12)
                h = 0;
            // A 24-hour value over 23, such as "25:00", is reset to 8:00. Minutes are clamped, so
            // "3:75" gives 3*60 + 59 = 239.
            if (meridiem.Length == 0 && h > 23)
                h = 8;
            return Math.Clamp(h, 0, 23) * 60 + Math.Clamp(m, 0, 59);
        }

        static string DspClock(int mins)
        {
            // Values wrap into one day, and negative values are handled as well. For example, 1500
            // gives "1:00 am", -30 gives 1410 ("11:30 pm") and 0 gives "12:00 am".
            mins %= 1440;
            mins = mins < 0 ? mins + 1440 : mins;
            int h = mins / 60;
            string m = (mins % 60).ToString("00");
            string ap = h >= 12 ? "pm" : "am";
            int h12 = h % 12;
            if (h12 == 0)
                h12 = 12;
            return $"{h12}:{m} {ap}";
        }

        static async Task<DspOsrmResult> DspOsrm(List<JsonElement> stops)
        {
            // With no stops the result is the default, zero miles and zero minutes, and no request
            // is made.
            if (stops.Count == 0)
                return default;

            // Coordinates go in the router's longitude,latitude order with six decimals, joined by
            // semicolons. Stops without a location are left out.
            StringBuilder coords = new();
            foreach (JsonElement j in stops)
            {
                if (!DspCoord(j))
                    continue;
                if (coords.Length > 0)
                    coords.Append(';');
                coords.Append(JsonFields.D(j, "lng").ToString("0.000000", CultureInfo.InvariantCulture)).Append(',').Append(JsonFields.D(j, "lat").ToString("0.000000", CultureInfo.InvariantCulture));
            }

            (HttpResponseMessage resp, string err) = await DspHttp(reach: false, $"route/v1/driving/{coords}?overview=false");
            // Any request failure gives the default result, the same as an empty route.
            if (err is not null)
                return default;

            JsonElement data = await resp.Content.ReadFromJsonAsync<JsonElement>();
            // Only the first route is used. A reply with no routes gives 0 distance and 0
            // duration.
            JsonElement route = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("routes", out JsonElement rs) && rs.ValueKind == JsonValueKind.Array && rs.GetArrayLength() > 0 ? rs[0] : default;
            double distance = route.ValueKind == JsonValueKind.Object ? JsonFields.D(route, "distance") : 0;
            double duration = route.ValueKind == JsonValueKind.Object ? JsonFields.D(route, "duration") : 0;

            // The router reports metres and seconds. For example, 16093.44 m becomes 10 miles, and
            // 1740 s becomes 29 minutes.
            return new DspOsrmResult(Miles: distance / 1609.344, Minutes: (int)Math.Round(duration / 60.0));
        }
    }
}
