/*
 * Opens the invoice screen: it arms the back target when arriving from another screen, shows a
 * busy page, asks the API to open an invoice by id or by appointment, then paints the result. A
 * navigation token captured before the await lets a late reply or error be dropped.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task OpenInvoiceDeskAsync()
    {
        if (_host == null)
        {
            return;
        }
        if (_invBackKind.Length == 0 && _screen != "accounting")
        {
            ArmInvoiceBack("screen", 0, "");
        }
        Mark("accounting");
        int navToken = _navToken;
        ShowBusyPage("invoices");
        try
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            // An invoice id wins over an appointment id; with neither set, the call is sent with
            // an empty dictionary.
            if (_billInvoice > 0)
            {
                dictionary["id"] = _billInvoice;
            }
            else if (_billAppt > 0)
            {
                dictionary["appointment_id"] = _billAppt;
            }
            JsonElement result = await _api.Call("invoice_open", dictionary);
            if (navToken != _navToken || _host == null)
            {
                return;
            }
            // The pending billing values are read, then cleared, so a later open does not reuse
            // them.
            bool pay = _billPay;
            _billPay = false;
            _billAppt = 0;
            _billInvoice = 0;
            PaintInvoice(result, pay);
        }
        catch (Exception ex)
        {
            // Failures after a token change are ignored.
            if (navToken == _navToken)
            {
                ShowFail("Invoices", ex);
            }
        }
    }
}
