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
            internal async Task LoadThreadsAsync()
            {
                try
                {
                    JsonElement threads = await Owner._api.Call("im_threads");
                    // Only replace the body if the "messages" window is still the same one that
                    // started this load; if it was closed or reopened meanwhile, the result is
                    // dropped.
                    if (Owner._floatWins.TryGetValue("messages", out MainWindow.FloatWin floatWin) && floatWin == win)
                        floatWin.BodyHost.Child = Owner.MessagesBody(threads, 0, SmsButton);
                }
                catch (Exception ex)
                {
                    // Same check as above, so an error never overwrites a newer window's content.
                    if (Owner._floatWins.TryGetValue("messages", out MainWindow.FloatWin floatWin) && floatWin == win)
                    {
                        Border bodyHost = floatWin.BodyHost;
                        TextBlock message = new TextBlock { Text = ex.Message, Margin = new Thickness(12), Foreground = MainWindow.BrushOf("#9F1239"), TextWrapping = TextWrapping.Wrap };
                        bodyHost.Child = message;
                    }
                    // Rethrow after showing the error so the caller still sees the failure.
                    throw;
                }
            }
        }

        private sealed class ThreadListContext
        {
            public int selected;
            public StackPanel list;
            public Border chatHost;
            public MainWindow Owner;
            public List<JsonElement> threads;
            internal void SelectThread(int id)
            {
                selected = id;
                foreach (Control child in list.Children)
                {
                    // Only rows tagged with an int thread id are recoloured.
                    if (child is Border b && b.Tag is int tid)
                        b.Background = tid == id ? MainWindow.BrushOf("#DBEAFE") : Brushes.White;
                }
                if (chatHost != null) Owner.LoadThread(chatHost, id);
            }

            internal void RefreshSelection()
            {
                // Keeps the current selection when there is one; otherwise picks the first thread.
                // With no threads, nothing is selected.
                if (selected > 0) SelectThread(selected);
                else if (threads.Count > 0) SelectThread(JsonFields.I(threads[0], "id"));
            }
        }

        private sealed class ThreadItemContext
        {
            public int ThreadId;
            public MainWindow.ThreadListContext ThreadList;
            internal async void OnDeleteClick(object sender, RoutedEventArgs e) { await ThreadList.Owner.Guard(DeleteThreadAsync); }
            /// <summary>
            /// Reopening the window rebuilds the thread list without the deleted thread.
            /// </summary>
            internal async Task DeleteThreadAsync() { await ThreadList.Owner._api.Call("im_delete", new Dictionary<string, object?> { ["thread_id"] = ThreadId }); ThreadList.Owner.OpenMessages(null); }

            internal void OnThreadPressed(object sender, PointerPressedEventArgs e)
            {
                // A press on the row's delete button must not also select the thread.
                if (e.Source is Button) return;
                ThreadList.SelectThread(ThreadId);
            }
        }

        private sealed class ClientPanelHost
        {
            public MainWindow Owner;
            public TextBox box;
            public TextBlock note;
            public int ThreadId;
            public Border host;
            internal async void OnSendClick(object sender, RoutedEventArgs e) { await SendMessageAsync(); }
            /// <summary>
            /// Marked handled so Enter is not processed further after sending.
            /// </summary>
            internal async void OnKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { e.Handled = true; await SendMessageAsync(); } }
            internal async Task SendMessageAsync()
            {
                var t = box.Text?.Trim() ?? "";
                if (t.Length == 0) return;
                note.IsVisible = false;
                try
                {
                    await Owner._api.Call("im_send", new Dictionary<string, object?> { ["thread_id"] = ThreadId, ["text"] = t });
                    // Cleared only after a successful send, so failed text stays in the box for a
                    // retry.
                    box.Text = "";
                    await Owner.RefreshChrome();
                    await Owner.LoadThread(host, ThreadId);
                }
                catch (Exception e)
                {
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
                // Handled so the press on the photo is not treated as a press on anything around
                // it.
                e.Handled = true;
                try { await Owner.Owner.OpenSmsPhoto(threadId, mid); }
                catch (Exception ex) { Owner.Owner.ShowSmsPhotoError(ex); }
            }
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
                // Any key in the search box drops the previously chosen customer, so the edited
                // search never sends to the old choice.
                contactId = ""; phone = ""; chosen.Text = "";
                try { await ResetPopupAsync(); }
                catch { }
            }

            internal async void OnSendSmsClick(object sender, RoutedEventArgs e)
            {
                var typed = SearchBox.Text?.Trim() ?? "";
                // A chosen customer's phone wins. Typed search text is used only if it contains a
                // digit, so a plain name is never sent as a number.
                string target = phone.Length > 0 ? phone : (typed.Any(char.IsDigit) ? typed : "");
                var text = body.Text?.Trim() ?? "";
                if (text.Length == 0) { status.Text = "Write a message."; status.IsVisible = true; return; }
                if (target.Length == 0) { status.Text = "Choose a customer or type a phone number."; status.IsVisible = true; return; }
                // Disabled to block a second send while this one runs. It is re-enabled only on
                // failure, because success closes the popup.
                send.IsEnabled = false; status.IsVisible = true;
                status.Foreground = MainWindow.BrushOf("#475569"); status.Text = "Sending…";
                try
                {
                    await Owner._api.Call("im_sms", new Dictionary<string, object?> { ["contact_id"] = contactId, ["phone"] = target, ["text"] = text });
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
