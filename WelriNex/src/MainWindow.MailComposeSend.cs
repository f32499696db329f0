/*
 * Handles the compose popup's actions: sending, saving drafts, attaching a file, inserting the
 * signature and loading templates. Each action is a method on the nested ComposeState. Click
 * handlers pass a cached delegate to Owner.Guard, and the actions call Owner._api.Call with a
 * named operation. Send and draft build their payload with BuildDraft, close the popup on success,
 * and re-render the mail view when it is the current screen. The small holder classes keep a
 * string and a ComposeState so their OnClick can forward to WrapSelection or ApplySuggestion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Window = Avalonia.Controls.Window;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class ComposeState
    {
        internal async void OnSendClick(object? sender, RoutedEventArgs e)
        {
            // The delegate is created on the first click and reused on later clicks.
            await Owner.Guard(SendTaskDelegate ??= SendDraftAsync);
        }

        internal async Task SendDraftAsync()
        {
            // Disabling the button stops a second send while the call is pending. It is re-enabled
            // only in the catch, because on success the popup closes.
            send.IsEnabled = false;
            send.Content = "Sending…";
            sendState.Text = "Sending…";
            sendState.Foreground = BrushOf("#5B21B6");
            try
            {
                await Owner._api.Call("mail_send", BuildDraft());
                send.Content = "Sent";
                sendState.Text = "Sent.";
                sendState.Foreground = BrushOf("#047857");
                // The short pause keeps "Sent" visible before the popup closes.
                await Task.Delay(500);
                Owner.ClosePop();
                // Switches the mailbox to the sent folder with no message selected, so the refresh
                // and render that follow show it.
                Owner._mailFolder = "sent";
                Owner._mailId = 0;
                await Owner.RefreshChrome();
                if (Owner._screen == "mail") await Owner.RenderMail();
            }
            catch (Exception e)
            {
                // Any exception from BuildDraft, the call or the refresh lands here, restores the
                // button and shows the message.
                send.IsEnabled = true;
                send.Content = "Send";
                sendState.Text = "Failed. " + e.Message;
                sendState.Foreground = BrushOf("#B91C1C");
            }
        }

        internal async void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            await Owner.Guard(SaveTaskDelegate ??= DiscardAsync);
        }

        internal async Task AttachFileAsync()
        {
            var picked = await Owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Attach a file",
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType("Office files") { Patterns = new[]
                    { "*.pdf", "*.png", "*.jpg", "*.jpeg", "*.gif", "*.webp", "*.txt", "*.csv", "*.doc", "*.docx", "*.xls", "*.xlsx" } } }
            });
            // A cancelled picker returns no items, and nothing is added.
            if (picked.Count == 0) return;
            await using var stream = await picked[0].OpenReadAsync();
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            // The whole file is copied into memory before the size check. Anything over 1048576
            // bytes throws and leaves files unchanged; for example, a 2,000,000-byte file throws.
            if (ms.Length > 1048576) throw new InvalidOperationException("Attachment must be 1 MB or smaller");
            // Each attachment is a name plus its base64 content, so 3 bytes become 4 characters.
            files.Add(new Dictionary<string, object?> { ["name"] = picked[0].Name, ["data_base64"] = Convert.ToBase64String(ms.ToArray()) });
            RefreshFileLine();
        }

        internal async Task InsertSignatureAsync()
        {
            // The signature is fetched only while savedSig is empty. An empty reply means the next
            // click fetches again.
            if (savedSig.Length == 0)
            {
                var j = await Owner._api.Call("mail_signature", new Dictionary<string, object?> { ["op"] = "get" });
                savedSig = JsonFields.S(j, "plain");
                Owner.ApplyMailbox(fromLine, JsonFields.S(j, "from"));
            }
            if (savedSig.Length == 0)
            {
                Owner.Toast("No signature is saved yet. Use Edit signature.");
                return;
            }
            string text = bodyBox.Text ?? "";
            // If the signature already appears anywhere in the body, nothing is appended, so
            // repeated clicks add no copies.
            if (!text.Contains(savedSig))
            {
                // Trailing whitespace is trimmed and a blank line separates the signature, with
                // the caret set at the end.
                string next = text.TrimEnd() + "\n\n" + savedSig;
                SetTextWithCaret(bodyBox, next, next.Length);
            }
            RefreshSpelling();
        }

        internal async Task SaveDraftAsync()
        {
            await Owner._api.Call("mail_draft", BuildDraft());
            Owner.ClosePop();
            Owner.Toast("Draft saved.");
            // The folder counts take the new draft in, as a send does.
            if (Owner._screen == "mail") await Owner.RenderMail();
        }

        internal async Task ApplySignatureAsync()
        {
            try
            {
                var j = await Owner._api.Call("mail_signature", new Dictionary<string, object?> { ["op"] = "get" });
                savedSig = JsonFields.S(j, "plain");
                Owner.ApplyMailbox(fromLine, JsonFields.S(j, "from"));
                if (savedSig.Length > 0 && !(bodyBox.Text ?? "").Contains(savedSig))
                {
                    // The signature is appended only when body is empty. Otherwise next is just
                    // the trimmed text, so trailing whitespace is dropped without adding the
                    // signature.
                    string next = (bodyBox.Text ?? "").TrimEnd() + (body.Length == 0 ? "\n\n" + savedSig : "");
                    SetTextWithCaret(bodyBox, next, next.Length);
                }
            }
            catch { }
        }

        internal async Task LoadTemplatesAsync()
        {
            try
            {
                var j = await Owner._api.Call("mail_templates", null);
                // titles keeps the full template objects while the list shows only their titles,
                // so list positions match titles positions.
                titles = JsonFields.List(j, "templates");
                templates.ItemsSource = titles.Select(t => JsonFields.S(t, "title")).ToList();
            }
            catch
            {
                // If templates cannot load, the picker is hidden instead of being left empty.
                templates.IsVisible = false;
            }
        }

        internal async Task DiscardAsync()
        {
            await Owner.EnsureMailbox();
            // The from line is overwritten only when a non-empty identity is known.
            if (Owner._mailIdentity.Length > 0) fromLine.Text = Owner._mailIdentity;
            await SaveDraftAsync();
        }
    }

    /// <summary>
    /// open and close must be set before a click; they are passed unchanged to WrapSelection.
    /// </summary>
    private sealed class FormatClosure
    {
        public string open = "";
        public string close = "";
        public ComposeState Compose = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            Compose.WrapSelection(open, close);
        }
    }

    private sealed class ItemPickHandler
    {
        public string pick = "";
        public ComposeState Compose = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            Compose.ApplySuggestion(pick);
        }
    }

    /// <summary>
    /// Behaves the same as ItemPickHandler: the stored pick goes to ApplySuggestion.
    /// </summary>
    private sealed class FolderPickHandler
    {
        public string pick = "";
        public ComposeState Compose = null!;

        internal void OnClick(object? sender, RoutedEventArgs e)
        {
            Compose.ApplySuggestion(pick);
        }
    }

    private sealed partial class SignatureClosure
    {
        public TextBox box = null!;
        public ComposeState Compose = null!;
        public Func<Task>? SaveDelegate;

        internal async void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            // As with sending, the SaveSignatureAsync delegate is created on the first click and
            // reused.
            await Compose.Owner.Guard(SaveDelegate ??= SaveSignatureAsync);
        }
    }
}
