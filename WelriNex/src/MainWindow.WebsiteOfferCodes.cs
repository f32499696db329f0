/*
 * Small nested helper classes hold the controls and JSON snapshots that MainWindow's UI handlers
 * need, and each handler sends an op-tagged dictionary through _api to the "site" or
 * "mail_signature" endpoint. After adding a photo, saving an offer code or deleting an item, the
 * handler reloads the website extras into the shared host panel. CaptionEditor and
 * OfferCodeDeleter reach the window and that panel through their OfferEditor. LeadMenu builds
 * card-style buttons whose clicks are routed through a LeadMenuButtonHandler to a supplied task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class SignatureClosure
    {
        /// <summary>
        /// Saves the signature text, then closes the popup and reopens compose with the current
        /// recipient, subject, body and draft id, so the message in progress is carried over.
        /// </summary>
        internal async Task SaveSignatureAsync()
        {
            var s = await Compose.Owner._api.Call("mail_signature", new Dictionary<string, object?> { ["op"] = "save", ["plain"] = box.Text ?? "" });
            Compose.savedSig = JsonFields.S(s, "plain");
            // Falls back to the typed text when the response's plain field comes back empty.
            if (Compose.savedSig.Length == 0) Compose.savedSig = box.Text ?? "";
            Compose.Owner.ClosePop();
            Compose.Owner.Toast("Signature saved.");
            Compose.Owner.OpenCompose(Compose.toBox.Text ?? "", Compose.subBox.Text ?? "", Compose.bodyBox.Text ?? "", Compose.draftId);
        }
    }

    private sealed class OfferEditor
    {
        public MainWindow Window;

        public StackPanel host;

        public TextBox capNew;

        public TextBox code;

        public TextBox label;

        public TextBox PercentBox;

        public CheckBox active;

        public TextBlock log;

        /// <summary>
        /// Lets the user pick a single image, uploads it with the caption from capNew, and then
        /// reloads the extras section.
        /// </summary>
        internal async Task AddPhoto()
        {
            IReadOnlyList<IStorageFile> files = await Window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Gallery photo",
                AllowMultiple = false,
                FileTypeFilter = new FilePickerFileType[1]
                {
                    new FilePickerFileType("Photo")
                    {
                        Patterns = new string[4] { "*.jpg", "*.jpeg", "*.png", "*.webp" }
                    }
                }
            });
            // An empty list means the picker was cancelled, so nothing is uploaded.
            if (files.Count == 0)
            {
                return;
            }

            // The whole file is buffered in memory because the upload sends it as one base64
            // string.
            await using Stream stream = await files[0].OpenReadAsync();
            using MemoryStream buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            await Window._api.CallSlow("site", new Dictionary<string, object?>
            {
                ["op"] = "upload",
                ["caption"] = (capNew.Text ?? ""),
                ["filename"] = files[0].Name,
                ["data_base64"] = Convert.ToBase64String(buffer.ToArray())
            });
            Window.Toast("Photo added.");
            await Window.LoadWebsiteExtras(host);
        }

        internal async Task SaveOfferCode()
        {
            Dictionary<string, object?> args = new Dictionary<string, object?>
            {
                ["op"] = "code_save"
            };
            args["code"] = (code.Text ?? "");
            args["label"] = (label.Text ?? "");
            // The percentage goes to the server as raw text, with no parsing or range check here.
            args["pct"] = (PercentBox.Text ?? "");
            // An unchecked or indeterminate (null) checkbox both count as inactive.
            args["active"] = active.IsChecked == true;
            await Window._api.Call("site", args);
            Window.Toast("Offer code saved.");
            await Window.LoadWebsiteExtras(host);
        }

        internal async Task Regenerate()
        {
            // Shows a status line before the slow rebuild call, since the call may take a while.
            log.Text = "Rebuilding…";
            JsonElement result = await Window._api.CallSlow("site", new Dictionary<string, object?> { ["op"] = "regen" });
            // Joins the returned "lines" with newlines, so a result with no lines leaves an empty
            // string and triggers the fallback below.
            log.Text = string.Join("\n", JsonFields.Strings(result, "lines"));
            if (log.Text.Length == 0)
            {
                log.Text = "Finished.";
            }
        }
    }

    private sealed class CaptionEditor
    {
        /// <summary>
        /// JSON row for one gallery item; only its "id" field is read, to address that item on the
        /// server.
        /// </summary>
        public JsonElement snap;

        public TextBox cap;

        public OfferEditor Editor;

        /// <summary>
        /// Sends the new caption for this item; unlike deletion, it does not reload the section.
        /// </summary>
        internal async Task SaveCaption()
        {
            await Editor.Window._api.Call("site", new Dictionary<string, object?>
            {
                ["op"] = "caption",
                ["id"] = JsonFields.I(snap, "id"),
                ["caption"] = (cap.Text ?? "")
            });
            Editor.Window.Toast("Caption saved.");
        }

        /// <summary>
        /// Sends op "delete" for this item's id and then reloads the extras so the removed entry
        /// disappears.
        /// </summary>
        internal async Task DeleteCaption()
        {
            await Editor.Window._api.Call("site", new Dictionary<string, object?>
            {
                ["op"] = "delete",
                ["id"] = JsonFields.I(snap, "id")
            });
            await Editor.Window.LoadWebsiteExtras(Editor.host);
        }
    }

    private sealed class OfferCodeDeleter
    {
        /// <summary>
        /// JSON row for one offer code; its "id" selects the code to delete.
        /// </summary>
        public JsonElement snap;

        public OfferEditor Editor;

        internal async Task DeleteOfferCode()
        {
            await Editor.Window._api.Call("site", new Dictionary<string, object?>
            {
                ["op"] = "code_delete",
                ["id"] = JsonFields.I(snap, "id")
            });
            await Editor.Window.LoadWebsiteExtras(Editor.host);
        }
    }

    private sealed partial class LeadMenu
    {
        public MainWindow Window;

        public JsonElement data;
        /// <summary>
        /// Builds a fixed-width card button with a bold title and a wrapped hint. bg sets only the
        /// title colour, while the button background stays white. go is stored on a
        /// LeadMenuButtonHandler together with this menu, and that handler's HandleClick is what
        /// runs on click.
        /// </summary>
        internal Control CreateMenuButton(string title, string hint, string bg, Func<Task> go)
        {
            LeadMenuButtonHandler actionButtonContext = new LeadMenuButtonHandler();
            actionButtonContext.Actions = this;
            actionButtonContext.Action = go;
            Button button = new Button
            {
                Width = 150.0,
                MinHeight = 64.0,
                Margin = new Thickness(0.0, 0.0, 8.0, 8.0),
                Background = Brushes.White,
                BorderBrush = BrushOf("#334155"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10.0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(10.0, 6.0)
            };
            StackPanel stackPanel = new StackPanel
            {
                Spacing = 2.0
            };
            stackPanel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.Bold,
                FontSize = 13.0,
                Foreground = BrushOf(bg)
            });
            stackPanel.Children.Add(new TextBlock
            {
                Text = hint,
                FontSize = 11.0,
                Foreground = BrushOf("#64748B"),
                TextWrapping = TextWrapping.Wrap
            });
            button.Content = stackPanel;
            button.Click += actionButtonContext.HandleClick;
            return button;
        }

        /// <summary>
        /// Wraps the synchronous OpenNewLead call in a completed Task so it fits the
        /// Func&lt;Task&gt; that CreateMenuButton expects.
        /// </summary>
        internal Task OpenNewLeadAction()
        {
            Window.OpenNewLead();
            return Task.CompletedTask;
        }

        internal Task OpenLeadPickerAction()
        {
            // Passes the lead data held by this menu straight to the picker, along with the flag
            // true.
            Window.OpenLeadPicker(data, true);
            return Task.CompletedTask;
        }
    }
}
