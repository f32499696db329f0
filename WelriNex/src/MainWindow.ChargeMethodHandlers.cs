/*
 * Payment-dialog logic for the main window: ChargeContext sends "pay_charge" and "invoice_open"
 * requests through Owner._api and repaints the invoice from the reply. Small handler classes each
 * hold a ChargeContext plus one value (a method name, card id, client id or image slot) and
 * forward a UI event into it. The async void handlers catch exceptions themselves and show the
 * message in the context's status text and a toast. Responses that arrive after the dialog has
 * moved on are dropped by comparing the context's epoch with Owner._payEpoch. DayNavigator moves
 * the dispatch list back one day or opens the appointments screen for its day.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Threading;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace WelriNex;

public partial class MainWindow : Window
{
    // ===================================================== pay flows
    private sealed partial class ChargeContext
    {
        internal async Task PendingPaymentFlow()
        {
            var m=CurrentMethod();
            // A failed parse leaves amt at 0, which is then sent as the amount. Invariant culture
            // with NumberStyles.Any reads "1,250.5" as 1250.5.
            double.TryParse(amount.Text,NumberStyles.Any,CultureInfo.InvariantCulture,out var amt);
            // Check and cheque payments stop here, before any request is sent, when the check
            // number is blank.
            if(m=="check"||m=="cheque"){if(string.IsNullOrWhiteSpace(checkNo.Text))throw new InvalidOperationException("Check number is required for check payments.");}
            // The amount is rounded to two places, so 19.999 is sent as 20. The same auth text
            // goes out under both terminal_auth and confirmation.
            var r=await Owner._api.Call("pay_charge",new(){["id"]=id,["method"]="take",["pay_method"]=m,["amount"]=Math.Round(amt,2),
                ["notes"]=notes.Text??"",["check_number"]=checkNo.Text??"",["last4"]=last4.Text??"",
                ["terminal_auth"]=auth.Text??"",["confirmation"]=auth.Text??"",
                ["check_front_data"]=frontData,["check_back_data"]=backData,["terminal_receipt_data"]=receiptData});
            // The invoice is repainted from the server reply before the pay dialog is closed.
            Owner.PaintInvoice(r,false);
            Owner.ClosePay();
        }

        internal async Task OpenInvoiceStateMachine()
        {
            try
            {
                var r=await Owner._api.Call("invoice_open",new(){["id"]=id});
                // If another pay session started while awaiting, the epoch no longer matches and
                // this stale reply is not painted.
                if(epoch!=Owner._payEpoch)return;
                Owner.PaintInvoice(r,false);
            }
            catch{}
        }
    }

    private sealed partial class ConfirmDialogContext
    {
        public Border shade;
        public ChargeContext Context;
        public TaskCompletionSource<bool> tcs;
        /// <summary>
        /// The overlay is removed before the awaiting task completes. TrySetResult keeps only the
        /// first result if both buttons fire.
        /// </summary>
        internal void Close(bool ok){Context.host.Children.Remove(shade);tcs.TrySetResult(ok);}
        internal void OnCancel(object a, Avalonia.Interactivity.RoutedEventArgs b){Close(false);}
        internal void OnConfirm(object a, Avalonia.Interactivity.RoutedEventArgs b){Close(true);}
    }

    private sealed class ChargeActionRunner
    {
        public Func<Task> Action;
        public ChargeContext Context;
        /// <summary>
        /// Being async void, this handler must catch errors itself. Otherwise a failed action would
        /// escape the UI event.
        /// </summary>
        internal async void OnRun(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            try
            {
                await Action();
            }
            catch(Exception ex){Context.status.Text=ex.Message;Context.Owner.Toast(ex.Message);}
        }
    }

    private sealed class ChargeClientOpener
    {
        public int ClientId;
        public ChargeContext Context;
        /// <summary>
        /// The empty second argument is passed through as given.
        /// </summary>
        internal Task OpenClientEditor(){return Context.Owner.OpenClientEditor(ClientId,"");}
    }

    private sealed class MethodButtonHandler
    {
        public string picked;
        public ChargeContext Context;
        internal void OnSelect(object a, Avalonia.Interactivity.RoutedEventArgs b){Context.SelectMethod(picked,true);}
    }

    private sealed class FallbackMethodHandler
    {
        public string picked;
        public ChargeContext Context;
        /// <summary>
        /// Behaves exactly like MethodButtonHandler, forwarding its stored method with the same
        /// flag.
        /// </summary>
        internal void OnSelect(object a, Avalonia.Interactivity.RoutedEventArgs b){Context.SelectMethod(picked,true);}
    }

    private sealed class SavedCardHandler
    {
        public RadioButton Toggle;
        public string Method;
        public int CardId;
        public ChargeContext Context;
        internal void OnToggled(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // Only a checked toggle syncs the saved-card state, so unchecking changes nothing.
            if(Toggle.IsChecked.GetValueOrDefault())Context.SyncSavedCards(Method);
        }
        internal async void OnRemove(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            // The epoch is rechecked after the confirm dialog is awaited. If the pay dialog was
            // reset meanwhile, the card is not detached.
            if(!await Context.ShowConfirm("Remove this saved card?","Remove this saved card?","Remove","Cancel","#E11D48")||Context.epoch!=Context.Owner._payEpoch)return;
            // This is an async void handler, so a failed detach is caught here and shown in the
            // status line and a toast, as ChargeActionRunner does.
            try
            {
                await Context.Owner._api.Call("pay_charge",new(){["id"]=Context.id,["method"]="detach",["client_id"]=Context.clientId,["card_id"]=CardId});
                // The whole pay body is rebuilt after the detach, so the card list reflects the
                // server.
                await Context.Owner.RenderPayBodyAsync(Context.host,Context.page,Context.seed,Context.unpaidBanner);
            }
            catch(Exception ex){Context.status.Text=ex.Message;Context.Owner.Toast(ex.Message);}
        }
    }

    private sealed class ImageAttacher
    {
        public string title;
        public Action<string> set;
        public Avalonia.Controls.TextBlock cap;
        public ChargeContext Context;
        internal async void OnAttachClick(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            try
            {
                await PickImageAsync();
            }
            catch(Exception ex){Context.status.Text=ex.Message;Context.Owner.Toast(ex.Message);}
        }
        internal async void OnAttachTap(object a, Avalonia.Interactivity.RoutedEventArgs b)
        {
            try
            {
                await PickImageAsync();
            }
            catch(Exception ex){Context.status.Text=ex.Message;Context.Owner.Toast(ex.Message);}
        }
        internal async Task PickImageAsync()
        {
            // A single image is picked. Cancelling yields an empty list, and the next line returns
            // with nothing changed.
            var files=await Context.Owner.StorageProvider.OpenFilePickerAsync(new(){Title=title,AllowMultiple=false,
                FileTypeFilter=new[]{new Avalonia.Platform.Storage.FilePickerFileType("Image"){
                    Patterns=new[]{"*.jpg","*.jpeg","*.png","*.webp","*.gif"}}}});
            if(files.Count==0)return;
            await using(var s=await files[0].OpenReadAsync())
            using(var ms=new System.IO.MemoryStream())
            {
                await s.CopyToAsync(ms);
                byte[] bytes=ms.ToArray();
                // Files under 200 bytes are rejected, and the slot and caption are left unchanged.
                if(bytes.Length<200)throw new InvalidOperationException("Please choose an image file.");
                // Only a first byte of 0x89 gives "png". Every other file, including a picked webp
                // or gif, is labelled jpeg in the data URI.
                string mime=bytes.Length>4&&bytes[0]==0x89?"png":"jpeg";
                set("data:image/"+mime+";base64,"+Convert.ToBase64String(bytes));
                // The caption turns green only after the data URI has been stored through set.
                cap.Text="Image attached";cap.Foreground=BrushOf("#065F46");
            }
        }
    }

    private sealed class PickedMethodHandler
    {
        public string picked;
        public ChargeContext Context;
        /// <summary>
        /// Unlike the method handlers, this forwards its value to SelectProcessor.
        /// </summary>
        internal void OnSelect(object a, Avalonia.Interactivity.RoutedEventArgs b){Context.SelectProcessor(picked);}
    }

    private sealed partial class DayNavigator
    {
        public MainWindow Window;
        public JsonElement data;
        public string day;
        public IOrderedEnumerable<IGrouping<string,JsonElement>> groups;
        internal async Task GoToPreviousDayAsync()
        {
            // An empty day falls back to the window's _today before shifting back one day. The
            // dispatch screen then shows that date.
            Window._listDate=Shift(day.Length>0?day:Window._today,-1);
            await Window.ShowScreen("dispatch");
        }
        internal Task OpenAppointmentsScreen()
        {
            // The appointments screen opens with no second argument and this navigator's day.
            return Window.OpenScreen("appointments",null,day);
        }
    }
}
