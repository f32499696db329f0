/*
 * Files one books charge under a chosen category and optional class through the "books_save" call,
 * then stores a message saying how many other charges the server filed the same way and rerenders
 * the books screen. A line context holds one charge's JSON snapshot, its two pickers, its payee
 * and its books context, and hands splitting to the window's split routine.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace WelriNex;

public partial class MainWindow
{
    private sealed partial class BookRowState
    {
        /// <summary>Files the charge under the picked category and class; the server may file
        /// matching charges the same way.</summary>
        internal async Task CategorizeAsync()
        {
            // No selection, or an item whose Tag is not an int, reads as 0, and the next check
            // rejects it because category ids must be 1 or more.
            int catId = cat.SelectedItem is ComboBoxItem ci && ci.Tag is int v ? v : 0;
            if (catId < 1)
                throw new InvalidOperationException("Pick a category.");
            // The class is optional: 0 stands for none and is sent as an empty string.
            int clsId = cls.SelectedItem is ComboBoxItem sci && sci.Tag is int w ? w : 0;
            var select = await Owner.Owner._api.Call("books_save", new Dictionary<string, object>
            {
                ["op"] = "categorize",
                ["id"] = JsonFields.I(snap, "id"),
                ["account_id"] = catId,
                ["class_id"] = clsId > 0 ? (object)clsId : "",
                ["payee"] = payee,
            });
            // With "also" = 3 and "match" = "Coffee" the message reads "Saved. Also filed 3
            // matching charges the same way (Coffee)."; 1 drops the plural s, and 0 or less gives
            // the only-this-charge text.
            var also = JsonFields.I(select, "also");
            Owner.Owner._booksFlash = also > 0
                ? $"Saved. Also filed {also} matching charge{(also == 1 ? "" : "s")} the same way"
                  + (JsonFields.S(select, "match").Length > 0 ? $" ({JsonFields.S(select, "match")})." : ".")
                : "Saved. Only this charge was filed.";
            // The message goes into the window's flash field before the rerender rather than into
            // a toast.
            await Owner.Owner.RenderBooks();
        }
    }

    private sealed partial class BookLineContext
    {
        public JsonElement snap;
        public ComboBox CategoryBox;
        public ComboBox ClassBox;
        public string payee;
        public BooksContext Owner;

        /// <summary>
        /// Splitting uses the books context's account list, not this line's pickers.
        /// </summary>
        internal Task RunSplit() => Owner.Owner.SplitTxn(snap, Owner.accounts);
    }
}
