/*
 * Collects input from popup forms for the books area, including a new employee, a pay run, the
 * setup wizard and expense re-filing. Each form sends one or more "books_save" operations through
 * the owning window's _api, then closes the popup and redraws or queues the books view. Numbers
 * are parsed with an invariant-then-current-culture fallback and sent as invariant strings, so the
 * server sees the same format whatever the user's locale. Each form keeps a reference to its
 * window and calls back into it for ClosePop, Toast, RenderBooks and related steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WelriNex;

public partial class MainWindow : Window
{
	private sealed partial class EmployeeForm
	{
		/// <summary>
		/// Only non-blank text that fails both parses throws. A blank rate leaves rate at 0,
		/// because a failed TryParse sets its out value to 0, and the employee is saved with that
		/// rate. Name and email are trimmed, and the pay type falls back to "hourly" when nothing
		/// is selected.
		/// </summary>
		internal async Task SaveEmployee()
		{
			double rate;
			// Amounts here are read invariant without group separators first, so a decimal comma
			// ("18,50") falls to the user's culture instead of reading as 1850.
			if (!double.TryParse(this.rate.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out rate)
				&& !double.TryParse(this.rate.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out rate)
				&& !string.IsNullOrWhiteSpace(this.rate.Text))
				throw new InvalidOperationException("Enter the pay rate.");
			await Window._api.Call("books_save", new Dictionary<string, object> { ["op"] = "add_employee", ["name"] = name.Text?.Trim() ?? "", ["pay_type"] = kind.SelectedItem?.ToString() ?? "hourly", ["rate"] = rate.ToString(CultureInfo.InvariantCulture), ["email"] = email.Text?.Trim() ?? "" });
			Window.ClosePop();
			Window.Toast("Person saved.");
			await Window.RenderBooks();
		}
	}

	private sealed class PayRunDialog
	{
		public TextBox gross;
		public TextBox withhold;
		public TextBox hours;
		public TextBox net;
		public ComboBox who;
		public MainWindow Owner;
		public TextBox date;

		/// <summary>
		/// Gross pay is the only required number. Withholding and hours quietly become 0 when
		/// unparseable, since the out value of a failed TryParse is 0.
		/// </summary>
		internal async Task SavePayRun()
		{
			double g;
			if (!double.TryParse(gross.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out g)
				&& !double.TryParse(gross.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out g))
				throw new InvalidOperationException("Enter the gross pay.");
			double wtax;
			if (!double.TryParse(withhold.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out wtax))
				double.TryParse(withhold.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out wtax);
			double worked;
			if (!double.TryParse(hours.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out worked))
				double.TryParse(hours.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out worked);
			// When net is blank or unreadable it is derived from the other two amounts, so a gross
			// of 1000 with 150 withheld sends a net of 850. A blank withholding gives a net equal
			// to gross.
			double takeHome;
			if (!double.TryParse(net.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out takeHome)
				&& !double.TryParse(net.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out takeHome))
				takeHome = g - wtax;
			// The employee id stays 0 when no item is picked or when the picked item's Tag is not
			// an int. The run is still sent with id 0.
			int eid;
			var pickedItem = who.SelectedItem as ComboBoxItem;
			if (pickedItem != null)
			{
				var tag = pickedItem.Tag;
				if (tag is int employeeId) {
					eid = employeeId;
				} else {
					eid = 0;
				}
			} else {
				eid = 0;
			}
			await Owner._api.Call("books_save", new Dictionary<string, object>
			{
				["op"] = "add_payrun", ["employee_id"] = eid,
				["gross"] = g.ToString(CultureInfo.InvariantCulture),
				["withhold"] = wtax.ToString(CultureInfo.InvariantCulture),
				["net"] = takeHome.ToString(CultureInfo.InvariantCulture),
				["hours"] = worked.ToString(CultureInfo.InvariantCulture),
				["date"] = date.Text?.Trim() ?? ""
			});
			Owner.ClosePop();
			Owner.Toast("Pay run saved.");
			await Owner.RenderBooks();
		}
	}

	private sealed class BooksWizardForm
	{
		public MainWindow Owner;
		public string setupUrl;

		internal async Task SkipWizardAndRender()
		{
			await Owner._api.Call("books_save", new Dictionary<string, object> { ["op"] = "skip_wizard" });
			Owner.ClosePop();
			await Owner.RenderBooks();
		}

		/// <summary>
		/// _booksTab is set before RenderBooks so the redraw lands on the bank tab. The import
		/// starts only after that render completes.
		/// </summary>
		internal async Task OpenBooksBankTab()
		{
			Owner.ClosePop();
			Owner._booksTab = "bank";
			await Owner.RenderBooks();
			await Owner.ImportBooks();
		}

		/// <summary>
		/// The web address is opened through the shell, and the wizard is then marked skipped so it
		/// does not return. Unlike the skip path, the books view is not redrawn here.
		/// </summary>
		internal async Task OpenBankSetup()
		{
			if (setupUrl.Length == 0)
				throw new InvalidOperationException("This company has no web address for bank setup.");
			Process.Start(new ProcessStartInfo { FileName = setupUrl, UseShellExecute = true });
			await Owner._api.Call("books_save", new Dictionary<string, object> { ["op"] = "skip_wizard" });
			Owner.ClosePop();
		}
	}

	private sealed class ExpenseRefileState
	{
		public List<(JsonElement t, ComboBox combo)> lines;
		public MainWindow Owner;

		/// <summary>
		/// Sends one categorize call per changed line, in order, awaiting each in turn. Only after
		/// all of them finish is the "grok" job queued.
		/// </summary>
		internal async Task CategorizeAndQueue()
		{
			foreach (var line in lines)
			{
				var pick = line.combo.SelectedItem as ComboBoxItem;
				var pickedId = pick?.Tag is int id ? id : 0;
				// Lines with no pick, a non-int Tag or a pick equal to the current account_id are
				// skipped, so unchanged rows send nothing.
				if (pickedId < 1 || pickedId == JsonFields.I(line.t, "account_id")) continue;
				await Owner._api.Call("books_save", new Dictionary<string, object>
				{
					["op"] = "categorize", ["id"] = JsonFields.I(line.t, "id"), ["account_id"] = pickedId,
					["payee"] = JsonFields.S(line.t, "payee")
				});
			}
			await Owner.QueueBooks("grok");
			Owner.ClosePop();
		}

		/// <summary>
		/// Uses the same per-line rule as CategorizeAndQueue but redraws the books view instead of
		/// queuing work.
		/// </summary>
		internal async Task CategorizeAndRender()
		{
			foreach (var line in lines)
			{
				var pick = line.combo.SelectedItem as ComboBoxItem;
				var pickedId = pick?.Tag is int id ? id : 0;
				if (pickedId < 1 || pickedId == JsonFields.I(line.t, "account_id")) continue;
				await Owner._api.Call("books_save", new Dictionary<string, object>
				{
					["op"] = "categorize", ["id"] = JsonFields.I(line.t, "id"), ["account_id"] = pickedId,
					["payee"] = JsonFields.S(line.t, "payee")
				});
			}
			Owner.ClosePop();
			await Owner.RenderBooks();
		}
	}

	private sealed class BooksBarButtonHandler
	{
		public MainWindow Owner;
		public Func<Task> work;

		/// <summary>
		/// Uses async void because an event handler must return void. The work delegate is handed
		/// to Owner.Guard rather than awaited directly.
		/// </summary>
		internal async void HandleClick(object? sender, RoutedEventArgs e)
		{
			await Owner.Guard(work);
		}
	}

	private sealed partial class SearchResult
	{
		public Border wrap;
		public MainWindow Owner;
		public Func<Task> Action;

		// Redraws the week behind the opened editor, on the hit's day.
		internal Task RunWrapped() => Owner.RenderWeek(0);
	}
}
