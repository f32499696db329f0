/*
 * Handlers for window actions: most run their work through Guard, opening a screen or redrawing
 * the week calendar. The two paging handlers step _clientPage, refill the client rows and show any
 * exception message with Toast. The print handler fetches a PDF from the "packet" call and hands
 * it to the system print verb.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task ShowNotesRead()
    {
        await Guard(MarkNotificationsReadThenNotesAsync);
    }

    private async Task ShowAccRefund()
    {
        CloseRefund();
        await Guard(async () => await OpenScreen("accounting"));
    }

    private async Task ShowAccPrevWeek()
    {
        // Page 1 is the floor: on page 1 nothing changes and no refill happens.
        if (_clientPage > 1)
        {
            _clientPage -= 1;
            try { await FillClientRows(); } catch (Exception ex) { Toast(ex.Message); }
        }
    }
    private async Task ShowAccNextWeek()
    {
        // No upper bound is checked here.
        _clientPage += 1;
        try { await FillClientRows(); } catch (Exception ex) { Toast(ex.Message); }
    }

    private async Task ShowMarketingPrintDirect()
    {
        var r = await _api.Call("packet", new Dictionary<string, object?> { ["op"] = "print" });
        string pdfB64 = JsonFields.S(r, "pdf_base64");
        string fn = JsonFields.S(r, "filename"); if (fn.Length == 0) fn = "marketing-packets.pdf";
        // Keeps only letters, digits, '.', '_' and '-', so "Q3 packets/v2.pdf" becomes
        // "Q3packetsv2.pdf" and the path stays inside the temp folder.
        var safe = new string(fn.Where(c => char.IsLetterOrDigit(c) || c == '.' || c == '_' || c == '-').ToArray());
        string tmp = Path.Combine(Path.GetTempPath(), "print-" + safe);
        await File.WriteAllBytesAsync(tmp, Convert.FromBase64String(pdfB64));
        try
        {
            // Verb only takes effect with UseShellExecute on; if starting the print fails, the
            // catch opens the PDF instead, using the unfiltered name.
            var psi = new ProcessStartInfo(tmp) { UseShellExecute = true, Verb = "print" };
            Process.Start(psi);
        }
        catch
        {
            await OpenServerPdf(pdfB64, fn);
        }
    }

    private async Task ShowWeb()
    {
        await OpenWebReport("");
    }

    private async Task ShowDashDispatch()
    {
        await Guard(async () => await OpenScreen("dispatch", date: _dashDate));
    }

    private async Task ShowDashAppts()
    {
        await Guard(async () => await OpenScreen("appointments", date: _dashDate));
    }

    private async Task ShowLogout()
    {
        await Guard(DoLogout);
    }

    private async Task ShowDashboard()
    {
        await Guard(async () => await OpenScreen("dashboard"));
    }

    private async Task DashCalGo()
    {
        await Guard(async () =>
        {
            // The flash is set only when today is known, but _listDate is set either way.
            if (_today.Length > 0) _flashYmd = _today;
            _listDate = _today;
            await RenderWeek(1);
        });
    }

    private async Task DashCalToggle()
    {
        await Guard(async () =>
        {
            // Any value other than "map", including "week", switches to "map".
            _calMode = (_calMode == "map" ? "week" : "map");
            await RenderWeek(2);
        });
    }

    private async Task ShowListDispatch()
    {
        await Guard(async () => await OpenScreen("dispatch", date: _listDate));
    }

    private async Task ShowNewAppt()
    {
        await Guard(OpenFreshEstimate);
    }
}
