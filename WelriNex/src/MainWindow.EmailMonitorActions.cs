/*
 * Drives two modal flows and an email monitor from code-behind, with helper classes holding the
 * state that their event handlers share. The appointment confirmation dialog sends an email and/or
 * text confirmation one after the other, then swaps its buttons for a results list and a Close
 * button. The monitor context fetches a snapshot of one mailbox or all of them and fills the
 * inbound, outbound and delivered panels. Manual refreshes, box changes and timer ticks all go
 * through one pull routine. A navigation token and an interlocked flag make sure stale or
 * overlapping pulls are dropped.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Controls.Primitives;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class FormEntry
    {
        /// <summary>
        /// Asks the staff API for this form's file as docx and hands the returned base64 content
        /// and file name to the window's OpenServerPdf.
        /// </summary>
        internal async Task OpenDocxFileAsync()
        {
            var res = await Window._api.Call("staff", new Dictionary<string, object>
            {
                ["op"] = "form_file",
                ["form_id"] = JsonFields.I(snap, "id"),
                ["ext"] = "docx"
            });
            await Window.OpenServerPdf(JsonFields.S(res, "file_base64"), JsonFields.S(res, "filename"));
        }

        /// <summary>
        /// Same request as the docx variant except for the "ext" value, so both rely on the server
        /// to pick the file by extension.
        /// </summary>
        internal async Task OpenPdfFileAsync()
        {
            var res = await Window._api.Call("staff", new Dictionary<string, object>
            {
                ["op"] = "form_file",
                ["form_id"] = JsonFields.I(snap, "id"),
                ["ext"] = "pdf"
            });
            await Window.OpenServerPdf(JsonFields.S(res, "file_base64"), JsonFields.S(res, "filename"));
        }
    }

    private sealed class ApptConfirmDialog
    {
        /// <summary>
        /// The overlay element that hosts the dialog. It is null once removed.
        /// </summary>
        public Border? shade;
        public MainWindow Owner = null!;
        public ToggleSwitch emailSwitch = null!;
        public ToggleSwitch textSwitch = null!;
        public TextBlock warn = null!;
        /// <summary>
        /// Set when sending starts and never cleared here. After that, pressing the backdrop does
        /// nothing and only the Close button dismisses the dialog.
        /// </summary>
        public bool busy;
        public Button send = null!;
        public Button cancel = null!;
        public int apptId;
        public StackPanel results = null!;
        public StackPanel buttons = null!;

        /// <summary>
        /// Nulling shade after removal turns any later call into a no-op, so Close, Cancel and a
        /// backdrop press can all call this safely.
        /// </summary>
        internal void RemoveShade()
        {
            if (shade != null && Owner._overlay != null)
                Owner._overlay.Children.Remove(shade);
            shade = null;
        }

        /// <summary>
        /// Only hides the warning once either switch is on. Showing the warning is left to
        /// OnSendClicked when both switches are off.
        /// </summary>
        internal void RefreshWarning()
        {
            if (emailSwitch.IsChecked.GetValueOrDefault() || textSwitch.IsChecked.GetValueOrDefault())
                warn.IsVisible = false;
        }

        internal void OnWantEmailToggled(object? sender, RoutedEventArgs e) => RefreshWarning();

        internal void OnWantTextToggled(object? sender, RoutedEventArgs e) => RefreshWarning();

        internal void OnDismissClicked(object? sender, RoutedEventArgs e) => RemoveShade();

        /// <summary>
        /// The busy check blocks a second click while the awaits below are still pending, because
        /// this async void handler returns to the UI at its first await.
        /// </summary>
        internal async void OnSendClicked(object? sender, RoutedEventArgs e)
        {
            var panel = new ConfirmResultsPanel { Owner = this };
            if (busy)
                return;

            panel.wantEmail = emailSwitch.IsChecked.GetValueOrDefault();
            panel.wantText = textSwitch.IsChecked.GetValueOrDefault();
            if (!panel.wantEmail && !panel.wantText)
            {
                warn.IsVisible = true;
                return;
            }

            // Every input is locked before any request goes out, so the switch values copied above
            // are the ones the results panel later reports.
            warn.IsVisible = false;
            busy = true;
            send.IsEnabled = false;
            cancel.IsEnabled = false;
            emailSwitch.IsEnabled = false;
            textSwitch.IsEnabled = false;
            send.Content = "Sending...";
            panel.emailText = "";
            panel.textText = "";

            // Email and text are sent one after the other, each in its own try. A failed email
            // still lets the text attempt run, and each channel keeps its own result string.
            if (panel.wantEmail)
            {
                try
                {
                    panel.emailText = await SendConfirmation(1, 0, "email");
                }
                catch (Exception ex)
                {
                    // Builds the failure text from the exception. For example, a message of "
                    // timeout " becomes "Not sent timeout", while an empty message becomes "Not
                    // sent Could not send".
                    var msg = (ex.Message ?? "").Trim();
                    panel.emailText = "Not sent " + (msg.Length > 0 ? msg : "Could not send");
                }
            }

            if (panel.wantText)
            {
                try
                {
                    panel.textText = await SendConfirmation(0, 1, "sms");
                }
                catch (Exception ex)
                {
                    var msg = (ex.Message ?? "").Trim();
                    panel.textText = "Not sent " + (msg.Length > 0 ? msg : "Could not send");
                }
            }

            // ShowResults changes controls, so it runs directly when already on the UI thread and
            // is marshalled there otherwise.
            if (Dispatcher.UIThread.CheckAccess())
                panel.ShowResults();
            else
                await Dispatcher.UIThread.InvokeAsync(new Action(panel.ShowResults));
        }

        /// <summary>
        /// emailOn and smsOn are sent as 1/0 flags, so each call asks for exactly one channel. key
        /// is passed on to DescribeSendResult to label the server response.
        /// </summary>
        internal async Task<string> SendConfirmation(int emailOn, int smsOn, string key)
        {
            var res = await Owner._api.PostApp("estimate_schedule_api.php", new Dictionary<string, object>
            {
                ["action"] = "send_appt_confirm",
                ["appointment_id"] = apptId,
                ["email"] = emailOn,
                ["sms"] = smsOn
            });
            return DescribeSendResult(res, key);
        }

        internal void OnCloseClicked(object? sender, RoutedEventArgs e) => RemoveShade();

        /// <summary>
        /// Comparing the event source with the shade itself means a press that bubbles up from
        /// inside the dialog card does not close it.
        /// </summary>
        internal void OnShadePressed(object? sender, PointerPressedEventArgs e)
        {
            if (ReferenceEquals(e.Source, shade) && !busy)
                RemoveShade();
        }
    }

    private sealed class ConfirmResultsPanel
    {
        public bool wantEmail;
        public string emailText = "";
        public bool wantText;
        public string textText = "";
        public ApptConfirmDialog Owner = null!;

        /// <summary>
        /// Adds a result line only for each channel the user chose, then replaces Send and Cancel
        /// with a single Close button wired back to the dialog's close handler.
        /// </summary>
        internal void ShowResults()
        {
            if (wantEmail)
                Owner.results.Children.Add(ResultText("Email confirmation", emailText));
            if (wantText)
                Owner.results.Children.Add(ResultText("Text confirmation", textText));
            Owner.results.IsVisible = true;
            Owner.buttons.Children.Clear();
            var close = MakePrimaryButton("Close", "#1E293B");
            close.Click += Owner.OnCloseClicked;
            Owner.buttons.Children.Add(close);
        }
    }

    private sealed class ActionContext
    {
        /// <summary>
        /// These three flags freeze the inbound, outbound and delivered panels during timer polls.
        /// Forced refreshes ignore them.
        /// </summary>
        public bool pauseIn;
        public bool pauseOut;
        public bool pauseDel;
        public MainWindow Owner = null!;
        public ComboBox boxPick = null!;
        /// <summary>
        /// The window's navigation token captured when the monitor opened. Any mismatch with
        /// Owner._navToken means the user has left the page.
        /// </summary>
        public int token;
        public string boxSlug = "";
        public StackPanel InboundPanel = null!;
        public StackPanel outb = null!;
        public StackPanel del = null!;
        public TextBlock Timestamp = null!;
        public TextBlock queue = null!;
        public TextBlock viewing = null!;

        internal bool GetInboundPaused() => pauseIn;

        internal void SetInboundPaused(bool v) => pauseIn = v;

        internal bool GetOutboundPaused() => pauseOut;

        internal void SetOutboundPaused(bool v) => pauseOut = v;

        internal bool GetDeletePaused() => pauseDel;

        internal void SetDeletePaused(bool v) => pauseDel = v;

        /// <summary>
        /// Shows a confirmation card whose button calls the handler's purge method. Nothing is
        /// removed until that button is pressed.
        /// </summary>
        internal void OnRemoveStuckMailClicked(object? sender, RoutedEventArgs e)
        {
            var handler = new PurgeStuckHandler { Owner = this };
            handler.yes = new Button
            {
                Content = "Remove stuck mail",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            handler.yes.Classes.Add("solid");
            handler.yes.Click += handler.OnPurgeStuckClick;
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(handler.yes);
            Owner.ShowCard("Remove Exim messages that have been undeliverable for 24 hours or more?", body, 460, false);
        }

        internal void OnSpeakNewMailClicked(object? sender, RoutedEventArgs e) => Owner.SpeakNewMail();

        internal Task OpenSystemMonitor() => Owner.Navigate("sysmon");

        internal Task OpenSqlMonitor() => Owner.Navigate("sqlmon");

        /// <summary>
        /// Falls back to "ALL BOXES" when nothing is selected or the item has no content.
        /// </summary>
        internal string SelectedBoxName()
        {
            if (boxPick.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? "ALL BOXES";
            return "ALL BOXES";
        }

        /// <summary>
        /// Clears the host first, so an empty list shows only the empty message rather than
        /// leftover rows.
        /// </summary>
        internal void FillRows(StackPanel host, List<JsonElement> rows, string empty, bool inbound)
        {
            host.Children.Clear();
            if (rows.Count == 0)
            {
                ShowLog(host, empty);
                return;
            }
            foreach (var row in rows)
                host.Children.Add(Owner.EmRow(row, inbound));
        }

        /// <summary>
        /// Interlocked.Exchange lets only one pull run at a time across timer ticks, box changes
        /// and manual refreshes. A call made while another is running returns at once and is not
        /// queued, even when forced.
        /// </summary>
        internal async Task PullMail(bool force)
        {
            if (token != Owner._navToken || Interlocked.Exchange(ref Owner._emPulling, 1) == 1)
                return;

            try
            {
                if (force)
                {
                    var name = boxSlug == "all" ? "ALL BOXES" : SelectedBoxName();
                    ShowLog(InboundPanel, "Loading " + name + "…");
                    ShowLog(outb, "Loading " + name + "…");
                    ShowLog(del, "Loading " + name + "…");
                }

                // Sends box="all" or a specific slug. The reply carries the box list, timestamp,
                // queue count and the three row lists.
                var data = await Owner._api.Call("emailmon", new Dictionary<string, object>
                {
                    ["op"] = "snap",
                    ["box"] = boxSlug
                });
                // Checked again after the await so that a reply arriving after navigation never
                // touches the old page's controls.
                if (token != Owner._navToken)
                    return;
                // Only stops when ok is false and an error text is present. A false ok with no
                // error text still goes on to render.
                if (!JsonFields.B(data, "ok") && JsonFields.S(data, "error").Length > 0)
                {
                    ShowLog(InboundPanel, JsonFields.S(data, "error"));
                    return;
                }

                UpdateBoxList(data);
                Timestamp.Text = JsonFields.S(data, "ts");
                var count = JsonFields.S(data, "queue_count");
                queue.Text = count.Length > 0 ? count : "n/a";
                viewing.Text = SelectedBoxName();
                // With boxSlug "sales" shown as "Sales", an empty inbound list reads "No incoming
                // mail for Sales". For all boxes there is no suffix.
                var suffix = boxSlug == "all" ? "" : " for " + SelectedBoxName();
                if (force || !pauseIn)
                    FillRows(InboundPanel, JsonFields.List(data, "inbound"), "No incoming mail" + suffix, true);
                if (force || !pauseOut)
                    FillRows(outb, JsonFields.List(data, "outbound"), "No outgoing mail" + suffix, false);
                if (force || !pauseDel)
                    FillRows(del, JsonFields.List(data, "delivered"), "No deliveries in the last 48 hours" + suffix, false);
            }
            catch (Exception ex)
            {
                if (token == Owner._navToken)
                    ShowLog(InboundPanel, ex.Message.Length > 0 ? ex.Message : "Could not read mail.");
            }
            finally
            {
                // Released in finally so that an exception or early return cannot leave pulls
                // blocked for good.
                Interlocked.Exchange(ref Owner._emPulling, 0);
            }
        }

        /// <summary>
        /// The list always starts with the "all" entry. Boxes without a slug are skipped, and a box
        /// with no name is shown by its slug.
        /// </summary>
        internal void UpdateBoxList(JsonElement data)
        {
            var boxes = new List<(string Slug, string Name)> { ("all", "ALL BOXES") };
            foreach (var box in JsonFields.List(data, "boxes"))
            {
                var slug = JsonFields.S(box, "slug");
                if (slug.Length == 0)
                    continue;
                var name = JsonFields.S(box, "name");
                boxes.Add((slug, name.Length > 0 ? name : slug));
            }

            // Compares slugs position by position. For example, existing all,a,b against server
            // all,a,c differs at the third item and forces a rebuild. An identical list leaves the
            // ComboBox and its selection untouched.
            var same = boxPick.Items.Count == boxes.Count;
            if (same)
            {
                for (var i = 0; i < boxes.Count; i++)
                {
                    if (boxPick.Items[i] is not ComboBoxItem item || item.Tag as string != boxes[i].Slug)
                    {
                        same = false;
                        break;
                    }
                }
            }
            if (same)
                return;

            // The handler is detached while rebuilding so that clearing the items and setting
            // SelectedIndex do not start another pull.
            boxPick.SelectionChanged -= OnBoxSelectionChanged;
            boxPick.Items.Clear();
            var selected = 0;
            for (var i = 0; i < boxes.Count; i++)
            {
                boxPick.Items.Add(new ComboBoxItem { Content = boxes[i].Name, Tag = boxes[i].Slug });
                if (boxes[i].Slug == boxSlug)
                    selected = i;
            }
            // If the current slug is no longer offered, the first entry ("ALL BOXES") is selected,
            // while boxSlug keeps its old value.
            boxPick.SelectedIndex = selected;
            boxPick.SelectionChanged += OnBoxSelectionChanged;
        }

        internal void OnBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Pulls only when the slug really changes, which ignores the events fired by
            // programmatic reselection of the same box.
            if (boxPick.SelectedItem is ComboBoxItem item && item.Tag is string slug && slug != boxSlug)
            {
                boxSlug = slug;
                Owner.Guard(() => PullMail(true));
            }
        }

        internal Task RefreshMail() => PullMail(true);

        /// <summary>
        /// A tick after navigation stops the shared timer instead of polling. A tick while all
        /// three panels are paused skips the request entirely.
        /// </summary>
        internal void OnPollTick(object? sender, EventArgs e)
        {
            if (token != Owner._navToken)
            {
                Owner._emTimer?.Stop();
                return;
            }
            if (pauseIn & pauseOut & pauseDel)
                return;
            Owner.Guard(PollMail);
        }

        /// <summary>
        /// Non-forced, so each panel whose pause flag is set keeps its current rows.
        /// </summary>
        internal Task PollMail() => PullMail(false);
    }

    private sealed partial class PurgeStuckHandler
    {
        /// <summary>
        /// The confirmation button built in OnRemoveStuckMailClicked, whose click runs the purge.
        /// </summary>
        public Button yes = null!;
        public ActionContext Owner = null!;
    }
}
