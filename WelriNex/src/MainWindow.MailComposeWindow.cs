/*
 * Builds the compose-mail card inside the main window. OpenCompose creates a fresh ComposeState
 * for each call, fills it with the From line, address, subject and body editors, a suggestion
 * bubble, a template picker, the attachment line and the action buttons, wires their events to
 * ComposeState handlers, and shows the finished layout through ShowCard. EnsureMailbox loads the
 * sender identity and company address from /api/users into the fields that OpenCompose and
 * ApplyMailbox read, so the From line only shows them if that call has already filled them.
 * BringForward restores and raises the window.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace WelriNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Every argument is optional: empty strings leave the To, Subject and body boxes empty so
    /// their watermarks show, and a draftId of 0 marks a new message, so the header reads "Edit
    /// draft" only when draftId is greater than 0.
    /// </summary>
    void OpenCompose(string to = "", string subject = "", string body = "", int draftId = 0)
    {
        var state = new ComposeState();
        state.Owner = this;
        state.draftId = draftId;
        state.body = body;
        // Shows _mailIdentity when it is non-empty and otherwise the fixed text "Company mailbox";
        // ApplyMailbox can replace this text later.
        state.fromLine = new TextBlock { Text = _mailIdentity.Length > 0 ? _mailIdentity : "Company mailbox", FontFamily = new Avalonia.Media.FontFamily("Consolas, Cascadia Mono, monospace"), FontSize = 13, Foreground = BrushOf("#0F172A"), TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        state.toBox = new TextBox { Text = to, Watermark = "one@email.com, two@email.com", MinHeight = 34, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4) };
        state.ccBox = new TextBox { Watermark = "Cc — optional, comma-separated", MinHeight = 34, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4) };
        state.subBox = new TextBox { Text = subject, Watermark = "Subject", MinHeight = 34, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 4) };
        // The editor has no border and a transparent background so that spellView, placed under it
        // in the same Grid cell, shows through; the selection brush uses alpha 56 of 255, so
        // selected text stays readable.
        state.bodyBox = new TextBox { Text = state.body, AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap, MinHeight = 220, BorderThickness = new Thickness(0), Background = Avalonia.Media.Brushes.Transparent, Foreground = BrushOf("#111827"), SelectionBrush = new global::Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromArgb(56, 0x93, 0xC5, 0xFD), 1.0), SelectionForegroundBrush = BrushOf("#111827"), Padding = new Thickness(8, 6), FontSize = 14, FontFamily = new Avalonia.Media.FontFamily("Segoe UI, Inter, sans-serif"), CaretBrush = BrushOf("#111827") };
        state.bodyBox.Classes.Add("compose");
        // This block copies the editor's font, size and wrapping, and its margin matches the
        // editor's padding of 8,6, so its lines fall exactly under the editor's text; its own
        // glyphs are transparent, and because it ignores hit testing, clicks and typing reach
        // bodyBox.
        state.spellView = new TextBlock { Text = state.body, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 14, FontFamily = new Avalonia.Media.FontFamily("Segoe UI, Inter, sans-serif"), Foreground = Avalonia.Media.Brushes.Transparent, Margin = new Thickness(8, 6, 8, 6), IsHitTestVisible = false };
        var composeEditor = new Border { MinHeight = 220, Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8),
            Child = new Grid { Children = { state.spellView, state.bodyBox } } };
        state.spellLine = new TextBlock { FontSize = 12, Foreground = BrushOf("#B45309"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        state.bubble = new StackPanel { Spacing = 2 };

        // Starts hidden; its content is the bubble StackPanel, and it is capped at 280 pixels
        // wide.
        state.bubbleHost = new Border { IsVisible = false, Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#DADCE0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(4, 4), BoxShadow = Avalonia.Media.BoxShadows.Parse("0 8 20 0 #33000000"), Child = state.bubble, MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
        state.templates = new ComboBox { PlaceholderText = "Choose a template", HorizontalAlignment = HorizontalAlignment.Stretch, MinHeight = 34 };
        state.titles = new List<JsonElement>();
        // spellBox starts out pointing at the body editor before either box is hooked below.
        state.spellBox = state.bodyBox;
        // Not awaited: the call returns at its first await, and OpenCompose keeps building and
        // shows the card while templates and the signature load.
        state.StartBodyWorkAsync();
        state.templates.SelectionChanged += state.OnTemplateSelectionChanged;
        // The timer is only created and given its 80 ms interval and Tick handler here; nothing in
        // this method starts it.
        state.timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        state.timer.Tick += state.OnSpellTimerTick;
        state.HookSpellBox(state.bodyBox);
        state.HookSpellBox(state.subBox);

        var fix = new Button { Content = "Fix spelling", Background = BrushOf("#FEF3C7"), BorderBrush = BrushOf("#92400E"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 4) };
        fix.Click += state.AutoCorrectBody;

        state.files = new List<Dictionary<string, object>>();
        state.fileLine = new TextBlock { FontSize = 12, Foreground = BrushOf("#5B21B6"), TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var attach = new Button { Content = new TextBlock { Text = "Attach", Foreground = BrushOf("#111827"), FontWeight = Avalonia.Media.FontWeight.Bold }, Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 5) };
        attach.Click += state.OnAttachFileClick;
        state.savedSig = "";

        state.send = new Button { Classes = { "solid" }, Content = "Send" };
        var saveDraftBtn = new Button { Content = new TextBlock { Text = "Save draft", Foreground = BrushOf("#111827"), FontWeight = Avalonia.Media.FontWeight.Bold }, Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#111827"), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 7) };
        state.sendState = new TextBlock { FontSize = 12, Foreground = BrushOf("#475569"), VerticalAlignment = VerticalAlignment.Center };
        state.send.Click += state.OnSendClick;
        saveDraftBtn.Click += state.OnSaveClick;
        var sigAdd = new Button { Content = new TextBlock { Text = "Signature", Foreground = BrushOf("#5B21B6"), FontWeight = Avalonia.Media.FontWeight.Bold }, Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#C4B5FD"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 6) };
        // Unlike the other buttons, this one goes through a lambda so that InsertSignatureAsync
        // runs inside the owner's Guard wrapper.
        sigAdd.Click += (_, _) => Guard(state.InsertSignatureAsync);
        var sigEdit = new Button { Content = new TextBlock { Text = "Edit signature", Foreground = BrushOf("#111827"), FontWeight = Avalonia.Media.FontWeight.Bold }, Background = Avalonia.Media.Brushes.White, BorderBrush = BrushOf("#CBD5E1"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 6) };
        sigEdit.Click += state.OnSignatureButtonClick;
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Each format button gets a label plus an opening and a closing string; the bullet button
        // passes an empty closing string, so it only inserts a new line and a bullet.
        toolbar.Children.Add(state.CreateFormatButton("B", "<b>", "</b>"));
        toolbar.Children.Add(state.CreateFormatButton("I", "<i>", "</i>"));
        toolbar.Children.Add(state.CreateFormatButton("U", "<u>", "</u>"));
        toolbar.Children.Add(state.CreateFormatButton("•", "\n• ", ""));
        toolbar.Children.Add(fix);
        var formatTools = new Border { Background = BrushOf("#F5F3FF"), BorderBrush = BrushOf("#E2E8F0"), BorderThickness = new Thickness(0, 0, 0, 1), CornerRadius = new CornerRadius(10, 10, 0, 0), Padding = new Thickness(10, 6),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = Ico(0xE3C9), FontFamily = IconFont, FontSize = 14, Foreground = BrushOf("#7C3AED"), VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = state.draftId > 0 ? "Edit draft" : "New message", FontSize = 14, FontWeight = Avalonia.Media.FontWeight.ExtraBold, Foreground = BrushOf("#0F172A"), VerticalAlignment = VerticalAlignment.Center } } } };
        // Both refreshes run once before the card is shown, so the spelling line and the
        // attachment line start out matching the initial body and the still-empty file list.
        state.RefreshSpelling();
        state.RefreshFileLine();
        string composeTitle = "Compose";
        var doc = new StackPanel { Spacing = 8 };
        doc.Children.Add(formatTools);
        doc.Children.Add(new TextBlock { Text = "FROM", FontSize = 10, FontWeight = Avalonia.Media.FontWeight.Black, Foreground = BrushOf("#0F172A") });
        doc.Children.Add(state.fromLine);
        doc.Children.Add(state.templates);
        doc.Children.Add(Label("To")); doc.Children.Add(state.toBox);
        doc.Children.Add(Label("Cc")); doc.Children.Add(state.ccBox);
        doc.Children.Add(Label("Subject")); doc.Children.Add(state.subBox);
        // The bubble host and the spelling line are added right after the editor, so suggestions
        // appear directly below the message text.
        doc.Children.Add(Label("Message")); doc.Children.Add(toolbar); doc.Children.Add(composeEditor); doc.Children.Add(state.bubbleHost); doc.Children.Add(state.spellLine);
        doc.Children.Add(attach);
        doc.Children.Add(state.fileLine);
        var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actionsRow.Children.Add(sigAdd); actionsRow.Children.Add(sigEdit); actionsRow.Children.Add(saveDraftBtn); actionsRow.Children.Add(state.send); actionsRow.Children.Add(state.sendState); doc.Children.Add(actionsRow);
        // The card is shown at a width of 680 under the title "Compose".
        ShowCard(composeTitle, doc, 680, false);
    }

    void ApplyMailbox(TextBlock fromLine, string hinted)
    {
        if (_mailIdentity.Length > 0) { fromLine.Text = _mailIdentity; return; }
        if (hinted.Length > 0 && !string.Equals(hinted, _companyEmail, StringComparison.OrdinalIgnoreCase)) fromLine.Text = hinted;
    }

    async Task EnsureMailbox()
    {
        // Any failure is swallowed. If the request fails, both fields keep their old values, and
        // the fields are assigned one after the other, so an error while reading the second value
        // leaves only _mailIdentity updated.
        try { var u = await Api.Call("GET", "/api/users"); _mailIdentity = Api.Str(u, "mailIdentity"); _companyEmail = Api.Str(u, "companyEmail"); } catch { }
    }

    /// <summary>
    /// Restores a minimized window, shows it if it is hidden, then activates it. Setting Topmost to
    /// true and then straight back to false lifts the window above the others without leaving it
    /// pinned on top.
    /// </summary>
    public void BringForward()
    {
        if (WindowState == Avalonia.Controls.WindowState.Minimized) WindowState = Avalonia.Controls.WindowState.Normal;
        if (!IsVisible) Show();
        Activate();
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Exposes the _sheets grid as a read-only property.
    /// </summary>
    public Grid SheetLayer => _sheets;

    private sealed partial class ComposeState
    {
        // Fills the template picker and adds the saved signature to a new message.
        internal async Task StartBodyWorkAsync()
        {
            // The signature step starts only after the templates finish loading, so the two run
            // one after the other and never overlap.
            await LoadTemplatesAsync();
            await ApplySignatureAsync();
        }

        /// <summary>
        /// Written as async void because it must match the Click event signature; AttachFileAsync
        /// runs through the owner's Guard wrapper.
        /// </summary>
        internal async void OnAttachFileClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await Owner.Guard(AttachFileAsync);
    }
}
