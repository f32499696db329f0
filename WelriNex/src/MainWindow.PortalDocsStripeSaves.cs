/*
 * Sends settings-page actions for the customer portal, company documents, payment methods and the
 * Stripe processor, mostly through SettingsAct with values read straight from the page's controls.
 * A picked document is read into memory, size-checked and held base64-encoded in window fields
 * until DoUpload sends it, so PickUploadFile must succeed before an upload. ClearStripeKeys calls
 * the API directly, then closes the popup and reopens the processors page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace WelriNex;

public partial class MainWindow : Window
{
    private async Task SetPortal(int id)
        => await SettingsAct("portal", "toggle", new() { ["id"] = id });

    private async Task SetLinkedClient(int id, string cid)
        => await SettingsAct("portal", "link", new() { ["id"] = id, ["client_id"] = cid });

    // Company documents
    // The picked file waits here until Upload; fileCap is the page's caption that names it.
    private string fileB64 = "";
    private string fileName = "";
    private TextBlock fileCap = new();

    private async Task SaveEin(TextBox ein)
        => await SettingsAct("company_docs", "save_ein", new() { ["ein"] = ein.Text ?? "" });
    private async Task PickUploadFile(TextBox ein)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Company document", AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Documents")
                { Patterns = new[] { "*.pdf","*.png","*.jpg","*.jpeg","*.webp","*.doc","*.docx" } } }
        });
        // Cancelling the picker returns here and keeps any earlier pick.
        if (files.Count == 0) return;
        await using var s = await files[0].OpenReadAsync();
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms);
        var bytes = ms.ToArray();
        // The whole file is copied into memory first so its length is known; anything over
        // 8,388,608 bytes throws before the fields change, leaving the previous pick in place.
        if (bytes.Length > 8 * 1024 * 1024) throw new InvalidOperationException("File must be 8 MB or smaller.");
        fileB64 = Convert.ToBase64String(bytes);
        fileName = files[0].Name;
        fileCap.Text = fileName;
        // The caption turns green to show a file is waiting for Upload.
        fileCap.Foreground = BrushOf("#065F46");
    }
    private async Task DoUpload(ComboBox pick, List<string> keys, TextBox notes, TextBox exp)
    {
        // An empty fileB64 means no file has been picked yet.
        if (fileB64.Length == 0) throw new InvalidOperationException("Choose a file first.");
        int ix = pick.SelectedIndex;
        // The combo box index maps by position into keys; no selection (-1) or an index past the
        // list falls back to "ein".
        string dt = ix >= 0 && ix < keys.Count ? keys[ix] : "ein";
        await SettingsAct("company_docs", "upload", new() {
            ["doc_type"] = dt, ["filename"] = fileName, ["data_base64"] = fileB64,
            ["notes"] = notes.Text ?? "", ["expires_on"] = exp.Text ?? "" });
    }
    private async Task DoDelete(int id)
        => await SettingsAct("company_docs", "delete", new() { ["id"] = id });

    // Payment methods
    private async Task SavePayMethodsAlways(List<(string, CheckBox)> boxes, TextBox custom)
    {
        // Only boxes with IsChecked true are sent; null (indeterminate) counts as unchecked.
        var sel = boxes.Where(b => b.Item2.IsChecked == true).Select(b => b.Item1).ToList();
        // For example " Zelle, ,Check " yields the labels "Zelle" and "Check", each wrapped in its
        // own dictionary.
        var cus = (custom.Text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                     .Select(l => new Dictionary<string, object?> { ["label"] = l }).ToList();
        await SettingsAct("pay_methods", "save", new() { ["selected"] = sel, ["custom"] = cus });
    }

    // Stripe
    private async Task SaveStripe(CheckBox enabled, CheckBox test, TextBox pk, TextBox sk, TextBox lpk, TextBox lsk, TextBox wh, TextBox lwh, TextBox email)
    {
        // Empty text boxes are sent as empty strings.
        await SettingsAct("processors", "save", new() { ["enabled"] = enabled.IsChecked == true,
            ["test_mode"] = test.IsChecked == true, ["publishable_key"] = pk.Text ?? "", ["secret_key"] = sk.Text ?? "",
            ["live_publishable_key"] = lpk.Text ?? "", ["live_secret_key"] = lsk.Text ?? "",
            ["webhook_secret"] = wh.Text ?? "", ["live_webhook_secret"] = lwh.Text ?? "", ["account_email"] = email.Text ?? "" });
    }

    private async Task ClearStripeKeys()
    {
        await _api.Call("settings_page", new() { ["op"] = "clear", ["page"] = "processors" });
        Toast("Stripe keys removed.");
        ClosePop();
        // Reopening the page reloads it.
        await OpenSettingsPage("processors");
    }
}
