/*
 * Builds the messages pop-out and the new-text popup, with small context classes holding the
 * controls and state that event handlers need. OpenMessages shows a placeholder, then
 * LoadThreadsAsync fetches the threads and hands them to MessagesBody, which builds the list rows
 * and the chat pane. Row presses go through ThreadItemContext to ThreadListContext, which
 * highlights the row and loads that conversation. Sending a reply, deleting a thread or sending a
 * new text calls the API and then rebuilds or reloads the affected view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private sealed partial class MessagesContext
        {
            /// <summary>
            /// Fetches the thread list and puts it in the pop-out's body, opening the first thread.
            /// </summary>
            internal async Task LoadThreadsAsync()
            {
                try
                {
                    JsonElement threads = await Owner._api.Call("im_threads");
                    // The result is written only if the "messages" window is still the one this
                    // context opened, so a slow load cannot overwrite a window opened later.
                    if (Owner._floatWins.TryGetValue("messages", out MainWindow.FloatWin floatWin) && floatWin == win)
                        floatWin.BodyHost.Child = Owner.MessagesBody(threads, 0, SmsButton);
                }
                catch (Exception ex)
                {
                    if (Owner._floatWins.TryGetValue("messages", out MainWindow.FloatWin floatWin) && floatWin == win)
                    {
                        Border bodyHost = floatWin.BodyHost;
                        TextBlock message = new TextBlock { Text = ex.Message, Margin = new Thickness(12), Foreground = MainWindow.BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap };
                        bodyHost.Child = message;
                    }
                    // The error is shown in the window and then rethrown, so the caller still sees
                    // the failure.
                    throw;
                }
            }
        }

        // The messages pop-out: a floating window with the conversations on the left and the open
        // one on the right. anchor is the button it opens from, or null.
        internal void OpenMessages(Control? anchor)
        {
            var messages = new MessagesContext { Owner = this };
            // The window is kept under the "messages" key, which LoadThreadsAsync checks before
            // writing its result.
            messages.win = EnsureWin("messages", "Messages", "#1E3A8A", "#BFDBFE", 780, 560, 0, messages.AddSmsButton);
            Reveal(messages.win, anchor);
            // The placeholder stays until LoadThreadsAsync replaces it with the list or an error.
            messages.win.BodyHost.Child = new TextBlock { Text = "Loading…", Margin = new Thickness(12), Foreground = BrushOf("#111827") };
            // Loading is not awaited, so the window appears at once.
            _ = Guard(messages.LoadThreadsAsync);
        }

        // The conversation list beside the open conversation; selected picks the one to open
        // (0 opens the first).
        private Control MessagesBody(JsonElement data, int selected, Button? smsButton)
        {
            // One context is shared by every row built below, so a row press can reach the list,
            // the chat pane and the current selection.
            var list = new ThreadListContext { Owner = this, selected = selected, list = new StackPanel { Spacing = 2 }, chatHost = new Border(), threads = JsonFields.List(data, "threads") };
            // With no threads, only a message is shown and no chat pane is built.
            if (list.threads.Count == 0)
                return new TextBlock { Text = "No conversations yet. Use Send text to start one.", Margin = new Thickness(12), Foreground = BrushOf("#64748B"), TextWrapping = TextWrapping.Wrap };
            foreach (var t in list.threads)
            {
                var item = new ThreadItemContext { ThreadId = JsonFields.I(t, "id"), ThreadList = list };
                string name = JsonFields.S(t, "customer_name");
                // The label falls back from the customer name to the SMS phone, then to
                // "Conversation" if both are empty.
                if (name.Length == 0) name = JsonFields.S(t, "sms_phone");
                var del = new Button { Content = "✕", FontSize = 11, Padding = new Thickness(6, 2), Background = Brushes.Transparent, Foreground = BrushOf("#9F1239"), VerticalAlignment = VerticalAlignment.Center };
                ToolTip.SetTip(del, "Delete this conversation");
                del.Click += item.OnDeleteClick;
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                row.Children.Add(new StackPanel { Children =
                {
                    new TextBlock { Text = name.Length > 0 ? name : "Conversation", FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A"), TextTrimming = TextTrimming.CharacterEllipsis },
                    new TextBlock { Text = JsonFields.S(t, "channel") == "sms" ? "Text · " + JsonFields.S(t, "sms_phone") : "Portal", FontSize = 11, Foreground = BrushOf("#64748B") },
                } });
                Grid.SetColumn(del, 1); row.Children.Add(del);
                // The thread id in Tag is how SelectThread finds the row to highlight.
                var rowBox = new Border { Tag = item.ThreadId, Background = Brushes.White, Padding = new Thickness(8, 6), CornerRadius = new CornerRadius(8), Cursor = new Cursor(StandardCursorType.Hand), Child = row };
                rowBox.PointerPressed += item.OnThreadPressed;
                list.list.Children.Add(rowBox);
            }
            var body = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*") };
            body.Children.Add(new ScrollViewer { Content = list.list, Margin = new Thickness(6) });
            Grid.SetColumn(list.chatHost, 1); body.Children.Add(list.chatHost);
            // Runs only after the chat pane is in the grid, so the first conversation loads into a
            // placed host.
            list.RefreshSelection();
            return body;
        }

        /// <summary>
        /// Selection state for one conversation list; selected holds a thread id, not a list
        /// position.
        /// </summary>
        private sealed class ThreadListContext
        {
            public int selected;
            public StackPanel list;
            public Border chatHost;
            public MainWindow Owner;
            public List<JsonElement> threads;
            /// <summary>
            /// Highlights the row whose Tag equals id, clears the rest, and loads that conversation
            /// into chatHost without awaiting it.
            /// </summary>
            internal void SelectThread(int id)
            {
                selected = id;
                foreach (Control child in list.Children)
                {
                    if (child is Border b && b.Tag is int tid)
                        b.Background = tid == id ? MainWindow.BrushOf("#DBEAFE") : Brushes.White;
                }
                if (chatHost != null) _ = Owner.ShowExchangeThread(chatHost, id);
            }

            /// <summary>
            /// A positive selected is taken as a thread id; otherwise the first thread's id is
            /// used. For example, selected 0 with threads of ids 17 and 9 selects 17.
            /// </summary>
            internal void RefreshSelection()
            {
                if (selected > 0) SelectThread(selected);
                else if (threads.Count > 0) SelectThread(JsonFields.I(threads[0], "id"));
            }
        }

        /// <summary>
        /// Per-row handlers; each row keeps its own thread id.
        /// </summary>
        private sealed class ThreadItemContext
        {
            public int ThreadId;
            public MainWindow.ThreadListContext ThreadList;
            internal async void OnDeleteClick(object sender, RoutedEventArgs e) { await ThreadList.Owner.Guard(DeleteThreadAsync); }
            /// <summary>
            /// After deleting, the whole pop-out is reopened so the list is fetched again without
            /// the deleted thread.
            /// </summary>
            internal async Task DeleteThreadAsync() { await ThreadList.Owner._api.Call("im_delete", new Dictionary<string, object?> { ["thread_id"] = ThreadId }); ThreadList.Owner.OpenMessages(null); }

            internal void OnThreadPressed(object sender, PointerPressedEventArgs e)
            {
                // A press that starts on the delete button must not also open the thread.
                if (e.Source is Button) return;
                ThreadList.SelectThread(ThreadId);
            }
        }

        /// <summary>
        /// State for the reply box of one open conversation; host is the pane reloaded after a
        /// send.
        /// </summary>
        private sealed class ClientPanelHost
        {
            public MainWindow Owner;
            public TextBox box;
            public TextBlock note;
            public int ThreadId;
            public Border host;
            internal async void OnSendClick(object sender, RoutedEventArgs e) { await SendMessageAsync(); }
            /// <summary>
            /// Enter sends. Marking the key handled stops the box from processing it further.
            /// </summary>
            internal async void OnKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await SendMessageAsync(); } }
            internal async Task SendMessageAsync()
            {
                // A reply that is empty after trimming is dropped without a call.
                var t = box.Text?.Trim() ?? "";
                if (t.Length == 0) return;
                note.IsVisible = false;
                try
                {
                    await Owner._api.Call("im_send", new Dictionary<string, object?> { ["thread_id"] = ThreadId, ["text"] = t });
                    box.Text = "";
                    // After a successful send the box is cleared, then the chrome and this
                    // conversation are reloaded so the new message appears.
                    await Owner.RefreshChrome();
                    await Owner.ShowExchangeThread(host, ThreadId);
                }
                catch (Exception e)
                {
                    // On failure the typed text stays in the box, and the error is shown in the
                    // note.
                    note.Text = e.Message; note.IsVisible = true;
                }
            }
        }

        private sealed class PhotoContext
        {
            public int threadId;
            public int mid;
            public MainWindow.ClientPanelHost Owner;
            internal async void OnPhotoPressed(object sender, PointerPressedEventArgs e)
            {
                // Marked handled so the press does not also reach handlers on enclosing controls.
                e.Handled = true;
                try { await Owner.Owner.OpenSmsPhoto(threadId, mid); }
                catch (Exception ex) { Owner.Owner.Toast(ex.Message.Length > 0 ? ex.Message : "This photo could not be shown."); }
            }
        }

        // The new-text popup run by SearchClosure. A given phone is the number the text goes to
        // until a customer is picked from the search.
        internal void OpenSmsComposer(string phone, string text = "")
        {
            // contactId starts empty, so a text sent before any search result is picked goes only
            // by phone number.
            var c = new SearchClosure { Owner = this, contactId = "", phone = phone ?? "" };
            c.SearchBox = new TextBox { Text = c.phone, Watermark = "Customer name or phone" };
            c.results = new StackPanel();
            c.chosen = new TextBlock { Text = c.phone, FontWeight = FontWeight.Bold, Foreground = BrushOf("#0F172A") };
            c.body = new TextBox { Text = text, Watermark = "Text message…", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90 };
            c.status = new TextBlock { IsVisible = false, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            c.send = new Button { Content = "Send text", Classes = { "solid" } };
            // The handler is attached to KeyUp, so each released key runs a new search.
            c.SearchBox.KeyUp += c.OnPopupKeyDown;
            c.send.Click += c.OnSendSmsClick;
            ShowCard("New text", new StackPanel { Spacing = 8, Children = { c.SearchBox, c.results, c.chosen, c.body, c.status, c.send } });
        }

        private sealed partial class SearchClosure
        {
            public MainWindow Owner;
            public TextBox SearchBox;
            public StackPanel results;
            public string contactId;
            public string phone;
            public TextBlock chosen;
            public TextBox body;
            public TextBlock status;
            public Button send;
            internal async void OnPopupKeyDown(object sender, KeyEventArgs e)
            {
                // Any keystroke clears the picked contact and phone, because the typed text may no
                // longer match them.
                contactId = ""; phone = ""; chosen.Text = "";
                try { await Search(); }
                catch { }
            }

            internal async void OnSendSmsClick(object sender, RoutedEventArgs e)
            {
                var typed = SearchBox.Text?.Trim() ?? "";
                // A picked phone wins. Otherwise the typed text is used only if it has a digit:
                // "Ann 555" becomes the target, while "Ann" leaves it empty.
                string target = phone.Length > 0 ? phone : (typed.Any(char.IsDigit) ? typed : "");
                var text = body.Text?.Trim() ?? "";
                // The message text is checked before the recipient, so an empty message is
                // reported first.
                if (text.Length == 0) { status.Text = "Write a message."; status.IsVisible = true; return; }
                if (target.Length == 0) { status.Text = "Choose a customer or type a phone number."; status.IsVisible = true; return; }
                // The button stays disabled during the call and is enabled again only on failure;
                // on success the popup closes.
                send.IsEnabled = false; status.IsVisible = true;
                status.Foreground = MainWindow.BrushOf("#475569"); status.Text = "Sending…";
                try
                {
                    await Owner._api.Call("im_sms", new Dictionary<string, object?> { ["contact_id"] = contactId, ["phone"] = target, ["text"] = text });
                    // On success the popup closes and the messages pop-out reopens, so the new
                    // thread appears in the list.
                    Owner.ClosePop();
                    await Owner.RefreshChrome();
                    Owner.OpenMessages(null);
                    Owner.Toast("Text sent.");
                }
                catch (Exception ex)
                {
                    status.Foreground = MainWindow.BrushOf("#9F1239"); status.Text = ex.Message;
                    send.IsEnabled = true;
                }
            }
        }
    }
}
