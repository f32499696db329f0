/*
 * Keeps the window in step with the server. It reloads lists for the open screen, polls the shell
 * for badges, sticky notes and the logo, and redraws the dashboard or week view when another
 * session raises the live revision. OnApiLive takes revision notices on the UI thread, keeps the
 * highest revision per tenant, and starts LiveRefresh only for changes from elsewhere. LiveRefresh
 * lets one run proceed at a time; calls made during a run set _liveAgain, so that run loops once
 * more. Staff removal and cold-call release are small server calls with their own follow-up UI.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;


namespace WelriNex;

public partial class MainWindow : Window
{
    async Task ReloadPackets()
    {
        try
        {
            // On failure the grid already shown stays.
            var r = await _api.Call("packet", new Dictionary<string, object?> { ["op"] = "list" });
            // The screen is checked after the await, so a reply that lands after the user has left
            // marketing is dropped and does not paint over another screen.
            if (_deskScreen == "marketing")
                PaintPackets(r);
        }
        catch { }
    }

    async Task ReloadReviews()
    {
        if (_deskScreen == "reviews")
        {
            var extra = new Dictionary<string, object?> { ["op"] = "list", ["q"] = _revQuery };
            // only_id is sent only when a filter is set.
            if (_revOnly.Length > 0) extra["only_id"] = _revOnly;
            var r = await _api.Call("review", extra);
            // This is checked again after the await for the same reason as before the call. The
            // second argument stays true until _revSitesBuilt is set.
            if (_deskScreen == "reviews")
                PaintReviewLists(r, !_revSitesBuilt);
        }
    }

    async Task QueueBooks(string op)
    {
        var r = await _api.Call("books_save", new Dictionary<string, object?>
        {
            ["op"] = op, ["from"] = _booksShownFrom, ["to"] = _booksShownTo
        });
        var n = JsonFields.S(r, "note");
        // The server's note is flashed if it sent one, otherwise "Queued."; the re-render then
        // shows it.
        _booksFlash = n.Length > 0 ? n : "Queued.";
        await RenderBooks();
    }

    // ---------------- shell polling (badges / notifications) ----------------
    async Task RefreshChrome()
    {
        var s = await _api.Call("shell");
        // The value is only overwritten when the key is present, so a reply without it keeps the
        // earlier setting.
        if (s.TryGetProperty("can_backup", out _)) _canBackup = JsonFields.B(s, "can_backup");
        var bagd = s.TryGetProperty("badges", out var b0) ? b0 : default;
        SetBadge(_mailBadge, _mailBadgeText, JsonFields.I(bagd, "mail"));
        SetBadge(_msgBadge, _msgBadgeText, JsonFields.I(bagd, "messages"));
        // If the sticky call fails, the list is emptied, so the nag count is 0 and the bell is
        // still painted.
        try
        {
            var r = await _api.Call("sticky_list");
            _stickies = JsonFields.List(r, "notes");
        }
        catch { _stickies = new List<JsonElement>(); }

        int nagc = 0;
        foreach (var n in _stickies)
            if (JsonFields.B(n, "is_nag")) nagc++;

        // For example, 3 notifications and 2 nag stickies put 5 on the bell.
        var total = JsonFields.I(bagd, "notifications") + nagc;
        SetBadge(_bellBadge, _bellBadgeText, total);

        var logo = JsonFields.S(s, "logo");
        // The logo is reapplied only when it is non-empty and differs from the one already shown.
        if (logo.Length > 0 && logo != _logoB64) ApplyLogo(logo);

        PaintStickies();
        HearNotes();

        var bk = JsonFields.I(bagd, "bookings");
        // A count is added only above zero: 4 gives "Bookings (4)", 0 gives "Bookings".
        if (_railBtns.TryGetValue("bookings", out var bb))
            ToolTip.SetTip(bb, bk > 0 ? $"Bookings ({bk})" : "Bookings");

        if (_companyText != null) _companyText.Text = Short(_companyName, 18);
        if (_status != null && _screen == "dashboard") _status.Text = SignedLine();
    }

    // ---------------- live appointment feed ----------------
    async Task RefreshOpenAppts()
    {
        CloseApptMenu();
        if (_screen == "dashboard") await ShowDashboard(_dashDate);
        else await RenderWeek(0);
    }

    async Task LiveRefresh()
    {
        // Exchange returns the old value. A 1 means a run is already active, so it is told to loop
        // again and this call returns.
        if (Interlocked.Exchange(ref _liveBusy, 1) == 1) { _liveAgain = true; return; }
        try
        {
            do
            {
                _liveAgain = false;
                int tok = _navToken;
                if (_api.Token.Length == 0 || tok != _navToken) break;
                if (LiveHold()) break;

                if (_screen == "dashboard")
                {
                    // The scroll offset is saved before the redraw. It is restored at Loaded
                    // priority after layout, but only past 1 pixel and only if the user has not
                    // navigated.
                    var ys = _dashScroll?.Offset.Y ?? 0;
                    await ShowDashboard(string.IsNullOrEmpty(_dashDate) ? _today : _dashDate);
                    if (ys > 1 && _dashScroll != null && tok == _navToken)
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (_dashScroll != null)
                                _dashScroll.Offset = new Vector(_dashScroll.Offset.X, ys);
                        }, DispatcherPriority.Loaded);
                }
                else if (_screen == "appointments")
                {
                    _liveQuiet = true;
                    var moved = await RenderWeek(0);
                    // The toast only shows if RenderWeek reports a change and the user is still on
                    // the week view.
                    if (moved && tok == _navToken && _screen == "appointments")
                        Toast("Schedule updated");
                }
            } while (_liveAgain && _api.Token.Length > 0);
        }
        catch (MvAuthException a) when (a.Status == 401 && _api.Token.Length > 0)
        {
            // Because the filter requires a non-empty token, this logout runs once even if several
            // refreshes fail with 401.
            _api.Token = "";
            StopTimers();
            BuildLogin("Sign in required.");
        }
        catch { }
        finally { _liveBusy = 0; }
    }

    // Every answer carries the server's live revision (MvApi.LiveSeen). The first one for a company
    // only sets the mark; a later, higher one written by another session redraws the open screen.
    // This session's own writes only move the mark, since the screen that wrote has redrawn already.
    void OnApiLive(string tenant, long rev, string area, bool self, string action)
    {
        // The call reposts itself, so _liveRev and the screens are only touched on the UI thread.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => OnApiLive(tenant, rev, area, self, action));
            return;
        }
        bool known = _liveRev.TryGetValue(tenant, out var last);
        // With a last mark of 10, revisions 9 or 10 are ignored. Revision 11 is stored and redraws
        // unless it came from this session.
        if (known && rev <= last) return;
        _liveRev[tenant] = rev;
        if (!known || self) return;
        _ = LiveRefresh();
    }

    // ---------------- cold-call location lock ----------------
    async Task ReleaseColdCall(int id)
    {
        // This skips ids below 1 and signed-out sessions, and ignores any failure.
        if (id < 1 || _api.Token.Length == 0) return;
        try
        {
            await _api.Call("cold_call_release", new Dictionary<string, object?> { ["id"] = id });
        }
        catch { }
    }

    async Task RemoveStaff(int id, string name)
    {
        if (id < 1) throw new InvalidOperationException("This person has no id.");
        // Deletion only happens from this button. RemoveStaff itself only opens the confirmation
        // card.
        var removeButton = DeskBtn("Remove", "#BE123C", () => DeleteStaffAsync(id, name));
        ShowCard("Remove " + name, new StackPanel { Spacing = 8,
            Children = { new TextBlock { Text = "Remove " + name + " from staff? Their past jobs stay on the calendar.", TextWrapping = TextWrapping.Wrap }, removeButton } }, 420);
        await Task.CompletedTask;
    }

    async Task DeleteStaffAsync(int id, string name)
    {
        // If this call throws, the card stays open and no toast is shown.
        await _api.Call("staff", new Dictionary<string, object?> { ["op"] = "delete", ["id"] = id });
        ClosePop();
        Toast("Removed " + name);
        await RenderStaffBoard();
    }

    // A live redraw waits while a sheet or popup is open, so it never pulls the page out from
    // under an edit.
    bool LiveHold() => _sheetOn || _pop is { IsOpen: true };

    // Cuts text to max characters, ending with an ellipsis when something was cut.
    static string Short(string text, int max) => (text ?? "").Length <= max ? text ?? "" : text[..Math.Max(0, max - 1)] + "…";
}
