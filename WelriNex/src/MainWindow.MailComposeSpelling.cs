/*
 * Backs three dialogs of the main window: a helpdesk reply, a new mail folder, and the mail
 * compose form with its spell checking. ReplyFlow posts the reply, fetches the ticket thread again
 * and reopens it in place of the reply window. FolderDialogHandlers sends the typed folder name,
 * closes the popup and redraws mail. ComposeState keeps the compose controls in fields. Focus,
 * typing or caret moves in a hooked box restart a timer whose tick runs RefreshSpelling once; that
 * call underlines flagged words in an overlay and offers suggestions for the word at the caret in
 * a bubble and a right-click menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class ReplyFlow
    {
        /// <summary>
        /// SendReplyAsync reads all six of these fields, so each must be set before it runs.
        /// </summary>
        public MainWindow Main;
        public JsonElement ticket;
        public TextBox reply;
        public Window win;
        public Window listWin;
        public TextBlock note;

        /// <summary>
        /// Order matters: the reply is posted first, so the thread fetched next already holds it;
        /// only then is the reply window closed and the thread reopened with the same list window.
        /// </summary>
        internal async Task SendReplyAsync()
        {
            await Main._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "reply", ["ticket_id"] = JsonFields.I(ticket, "id"), ["message"] = reply.Text ?? "" });
            note.Text = "Reply saved.";
            note.Foreground = BrushOf("#047857");
            var thread = await Main._api.Call("helpdesk", new Dictionary<string, object> { ["op"] = "thread", ["id"] = JsonFields.I(ticket, "id") });
            win.Close();
            Main.OpenTicketThread(thread, listWin);
        }
    }

    private sealed class FolderDialogHandlers
    {
        public MainWindow Window;
        public TextBox box;
        public Func<Task> GuardDelegate;

        internal async void OnCreateFolderClicked(object sender, RoutedEventArgs e)
        {
            // The ??= keeps the first delegate, so the same Func is handed to Guard on every later
            // click.
            await Window.Guard(GuardDelegate ??= CreateFolderAsync);
        }

        internal async Task CreateFolderAsync()
        {
            // An empty box sends an empty name; the popup closes before the mail view is rebuilt.
            await Window._api.Call("mail_folder", new Dictionary<string, object> { ["name"] = box.Text ?? "" });
            Window.ClosePop();
            await Window.RenderMail();
        }
    }

    private sealed partial class ComposeState
    {
        public MainWindow Owner;
        public List<JsonElement> titles;
        public ComboBox templates;
        public TextBox subBox;
        public TextBox bodyBox;
        /// <summary>
        /// Used as a debounce: every trigger stops and restarts it, and its tick stops it again.
        /// </summary>
        public DispatcherTimer timer;
        public TextBox spellBox;
        public TextBlock spellLine;
        /// <summary>
        /// Span of the caret word in spellBox, found by the last RefreshSpelling; ApplySuggestion
        /// replaces exactly this span.
        /// </summary>
        public int wordStart;
        public int wordEnd;
        public StackPanel bubble;
        public Border bubbleHost;
        public TextBlock spellView;
        public TextBox toBox;
        public TextBox ccBox;
        public int draftId;
        public List<Dictionary<string, object>> files;
        public TextBlock fileLine;
        public string savedSig;
        public TextBlock fromLine;
        public string body;
        public Button send;
        public TextBlock sendState;
        public Func<Task> SendTaskDelegate;
        public Func<Task> SaveTaskDelegate;

        internal void OnTemplateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An index outside the list, such as -1 with nothing selected, does nothing. An empty
            // subject or body in the template leaves that field as it is. A body is placed with
            // the caret at its end, and spelling is refreshed even when only the subject changed.
            int j = templates.SelectedIndex; if (j < 0 || j >= titles.Count) return; if (JsonFields.S(titles[j], "subject").Length > 0) subBox.Text = JsonFields.S(titles[j], "subject"); if (JsonFields.S(titles[j], "body").Length > 0) SetTextWithCaret(bodyBox, JsonFields.S(titles[j], "body"), JsonFields.S(titles[j], "body").Length); RefreshSpelling();
        }

        internal void WrapSelection(string open, string close)
        {
            string text = bodyBox.Text ?? "";
            // The bounds are ordered because a selection can run backwards, and clamped to the
            // text. Example: "hello world" selected from 11 back to 6 gives start 6, end 11,
            // picked "world".
            int start = Math.Clamp(Math.Min(bodyBox.SelectionStart, bodyBox.SelectionEnd), 0, text.Length);
            int end = Math.Clamp(Math.Max(bodyBox.SelectionStart, bodyBox.SelectionEnd), 0, text.Length);
            string picked = text[start..end];
            // With nothing selected a placeholder is wrapped, so ** and ** at caret 5 turn "hello
            // world" into "hello**text** world".
            if (picked.Length == 0) picked = "text";
            bodyBox.Text = text[..start] + open + picked + close + text[end..];
            // The selection is put back on the wrapped word inside the markers, so a second format
            // button wraps the same word.
            bodyBox.SelectionStart = start + open.Length;
            bodyBox.SelectionEnd = start + open.Length + picked.Length;
        }

        internal Button CreateFormatButton(string label, string open, string close)
        {
            // Each button gets its own closure holding this state and its marker pair for its
            // click handler.
            var format = new FormatClosure { Compose = this, open = open, close = close };
            var button = new Button { Content = label, Width = CalSlot, Height = 30, Background = Brushes.White, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6), FontWeight = FontWeight.Bold };
            button.Click += format.OnClick;
            return button;
        }

        internal void OnSpellTimerTick(object sender, EventArgs e)
        {
            // Stopping first makes each tick a one-shot until a hooked box restarts the timer.
            timer.Stop();
            RefreshSpelling();
        }

        internal void HookSpellBox(TextBox box)
        {
            // Each event also makes this box the spell target, so suggestions follow whichever
            // hooked box was last touched.
            box.GotFocus += (_, _) => { spellBox = box; timer.Stop(); timer.Start(); };
            box.TextChanged += (_, _) => { spellBox = box; timer.Stop(); timer.Start(); };
            box.PropertyChanged += (_, e) => { if (e.Property == TextBox.CaretIndexProperty) { spellBox = box; timer.Stop(); timer.Start(); } };
        }

        internal void RefreshSpelling()
        {
            string text = spellBox.Text ?? "";
            // The count covers the body and subject together, joined by a newline so words from
            // the two never merge.
            var n = Spellbook.Check(bodyBox.Text + "\n" + subBox.Text);
            // Only flagged words found in the body, ignoring case, are underlined, because the
            // overlay draws the body alone.
            RenderHighlightedText(bodyBox.Text ?? "", n.Where(h => (bodyBox.Text ?? "").Contains(h.Item1, StringComparison.OrdinalIgnoreCase)).Select(h => h.Item1).ToList());
            if (n.Count == 0) { spellLine.Text = "Spelling looks good."; spellLine.Foreground = BrushOf("#047857"); }
            else { spellLine.Foreground = BrushOf("#B45309"); spellLine.Text = n.Count + (n.Count == 1 ? " word underlined in red. Click a suggestion, or right-click the word." : " words underlined in red. Click a suggestion, or right-click the word."); }
            // Walks left and right over letters from the caret. Example: "teh cat" with caret 2
            // gives wordStart 0, wordEnd 3 and word "teh"; a caret between two spaces gives an
            // empty word.
            int pos = Math.Clamp(spellBox.CaretIndex, 0, text.Length); wordStart = pos; while (wordStart > 0 && char.IsLetter(text[wordStart - 1])) wordStart--; wordEnd = Math.Max(wordStart, pos); while (wordEnd < text.Length && char.IsLetter(text[wordEnd])) wordEnd++; string word = wordEnd <= wordStart ? "" : text[wordStart..wordEnd];
            bubble.Children.Clear();
            // Words under three letters get no suggestions, which hides the bubble and removes the
            // right-click menu.
            var potential = word.Length >= 3 ? Spellbook.Suggest(word, 4) : new List<string>();
            bubbleHost.IsVisible = potential.Count > 0;
            if (potential.Count == 0) { spellBox.ContextMenu = null; return; }
            // The word being replaced heads the bubble, struck through, above its suggestions.
            bubble.Children.Add(new TextBlock { Text = word, Foreground = BrushOf("#D93025"), FontSize = 12, FontWeight = FontWeight.SemiBold, Margin = new Thickness(8, 2), TextDecorations = TextDecorations.Strikethrough });
            bool first = true; foreach (var pick in potential)
            {
                var pickCopy = pick;
                // The first suggestion is shaded and bold.
                var button = new Button { Content = pick, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 5), Background = first ? BrushOf("#E8F0FE") : Brushes.White, BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(6), Foreground = BrushOf("#202124"), FontWeight = first ? FontWeight.Bold : FontWeight.Normal, FontSize = 14 };
                first = false;
                button.Click += (_, _) => ApplySuggestion(pickCopy);
                bubble.Children.Add(button);
            }
            // Right-clicking opens the same word list at the mouse.
            var cm = new ContextMenu();
            foreach (var pick in potential) { var pickCopy = pick; var item = new MenuItem { Header = pick }; item.Click += (_, _) => ApplySuggestion(pickCopy); cm.Items.Add(item); }
            spellBox.ContextMenu = cm;
        }

        internal bool IsMisspelled((string Word, string Why) h) => (bodyBox.Text ?? "").Contains(h.Word, StringComparison.OrdinalIgnoreCase);

        internal void RenderHighlightedText(string text, List<string> bad)
        {
            // Old runs are cleared first; with no inline collection nothing is drawn.
            spellView.Text = null; spellView.Inlines?.Clear(); if (spellView.Inlines is null) return;
            // Lowercased into a set so matching ignores case and each lookup is a hash check.
            var marked = bad.Select(w => w.ToLowerInvariant()).ToHashSet();
            // The words stay in the box. The red mark is drawn over the text itself.
            int i = 0;
            // Splits the text into alternating letter and non-letter runs. Every run is kept so
            // the overlay has the same layout as the text, but only flagged words are visible, red
            // and underlined; all else is transparent.
            while (i < text.Length)
            {
                int start = i; while (i < text.Length && char.IsLetter(text[i])) i++;
                if (i > start) { string w = text[start..i]; bool hit = marked.Contains(w.ToLowerInvariant()); spellView.Inlines.Add(new Run(w) { Foreground = hit ? BrushOf("#B91C1C") : Brushes.Transparent, TextDecorations = hit ? TextDecorations.Underline : null }); }
                int gap = i; while (i < text.Length && !char.IsLetter(text[i])) i++;
                if (i > gap) spellView.Inlines.Add(new Run(text[gap..i]) { Foreground = Brushes.Transparent });
                if (i == start) i++;
            }
        }

        internal void ApplySuggestion(string pick)
        {
            string text = spellBox.Text ?? "";
            // Clamping keeps the stored span in range if the text got shorter since the last
            // refresh. Example: "teh cat" with span 0..3 and pick "the" gives "the cat", caret at
            // 3.
            int start = Math.Clamp(wordStart, 0, text.Length);
            int end = Math.Clamp(wordEnd, start, text.Length);
            SetTextWithCaret(spellBox, text[..start] + pick + text[end..], start + pick.Length);
            RefreshSpelling();
        }

        internal void AutoCorrectBody(object sender, RoutedEventArgs e)
        {
            string text = bodyBox.Text ?? "";
            // Checks the body only. Each flagged word is swapped for its top suggestion at
            // whole-word boundaries, case-sensitively; a word with no suggestion stays.
            foreach (var hit in Spellbook.Check(text))
            {
                string fix = Spellbook.Suggest(hit.Item1, 1).FirstOrDefault();
                if (!string.IsNullOrEmpty(fix)) text = Regex.Replace(text, "\\b" + Regex.Escape(hit.Item1) + "\\b", fix);
            }
            // The caret goes to the end, since replacements can shift every earlier position.
            SetTextWithCaret(bodyBox, text, text.Length);
            RefreshSpelling();
        }

        internal Dictionary<string, object> BuildDraft()
        {
            // The files entry is the same list object this state holds, not a copy.
            return new Dictionary<string, object> { ["to"] = toBox.Text ?? "", ["cc"] = ccBox.Text ?? "", ["subject"] = subBox.Text ?? "", ["body"] = bodyBox.Text ?? "", ["id"] = draftId, ["files"] = files };
        }

        internal void RefreshFileLine()
        {
            // Each attachment shows its "name" value; a null name shows as empty.
            fileLine.Text = files.Count == 0 ? "" : "Attached: " + string.Join(", ", files.Select(f => f["name"]?.ToString()));
        }

        internal void GuardedSend()
        {
            Owner.Guard(SendDraftAsync);
        }

        internal void ShowSignatureEditor()
        {
            var signature = new SignatureClosure { Compose = this };
            // The editor starts from savedSig; the closure holds this state and the box, so its
            // save handler can read the edited text.
            signature.box = new TextBox { Text = savedSig, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 140, BorderBrush = BrushOf("#334155"), BorderThickness = new Thickness(1.5), Padding = new Thickness(8) };
            var save = new Button { Content = "Save signature", HorizontalAlignment = HorizontalAlignment.Left };
            save.Classes.Add("solid");
            save.Click += signature.OnSaveClick;
            Owner.ShowCard("Email signature", new StackPanel { Spacing = 8, Children = {
                new TextBlock { Text = "This is the company signature from settings. It is added at the end of new messages.", TextWrapping = TextWrapping.Wrap, Foreground = BrushOf("#475569") },
                signature.box,
                save } }, 520, false);
        }

        internal void OnSendButtonClick(object sender, RoutedEventArgs e)
        {
            GuardedSend();
        }

        internal void OnSignatureButtonClick(object sender, RoutedEventArgs e)
        {
            ShowSignatureEditor();
        }
    }
}
