/*
 * Drives the backup panel and the live dashboard of the main window. BackupPanel turns
 * backup_status JSON into a one-line status and rebuilds its archive list from backup_list. Each
 * archive row gets an ArchiveItem whose Download and Restore buttons reach the window through
 * BackupPanel.Owner. RestoreDialog checks the typed word before sending backup_restore, then
 * closes the popup and reopens the backup desk. DashboardState holds the dashboard's controls and
 * values: its resize handlers redraw the CPU and SQL bars, and its tenant helpers remember recent
 * activity per slug.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelriNex
{
	public partial class MainWindow : Window
	{
	private sealed partial class BackupPanel
	{
		public MainWindow Owner;

		public TextBlock status;

		public StackPanel list;

		public int gen;

		internal void UpdateStatus(JsonElement st)
		{
			// Joins only the non-empty parts with a middle dot; pct appears only when above zero,
			// and " MB" is added only when mb is present. Example: state "running", phase "copy",
			// pct 40 and nothing else gives "running  ·  copy  ·  40%".
			status.Text = string.Join("  ·  ", new string[]
			{
				JsonFields.S(st, "state"),
				JsonFields.S(st, "phase"),
				JsonFields.I(st, "pct") > 0 ? JsonFields.I(st, "pct").ToString() + "%" : "",
				JsonFields.S(st, "current"),
				JsonFields.S(st, "mb").Length > 0 ? JsonFields.S(st, "mb") + " MB" : ""
			}.Where((string s) => s.Length > 0));
			// Every part was empty, so a fixed idle text is shown instead.
			if (status.Text.Length == 0)
			{
				status.Text = "Ready.";
			}
		}

		internal async Task RefreshBackupList()
		{
			JsonElement result = await Owner._api.Call("backup_list", null, default(CancellationToken));
			// The list is cleared only after the call returns, so a call that throws leaves the
			// previous rows on screen.
			list.Children.Clear();
			foreach (JsonElement current in JsonFields.List(result, "backups"))
			{
				// Each row gets its own ArchiveItem, so its Download and Restore buttons act on
				// that row's file.
				ArchiveItem item = new ArchiveItem();
				item.Owner = this;
				item.file = JsonFields.S(current, "file");
				StackPanel stackPanel = new StackPanel
				{
					Orientation = Orientation.Horizontal,
					Spacing = 6.0
				};
				stackPanel.Children.Add(new TextBlock
				{
					Text = item.file + "  ·  " + JsonFields.S(current, "mb") + " MB",
					VerticalAlignment = VerticalAlignment.Center,
					TextWrapping = TextWrapping.Wrap,
					MaxWidth = 360.0
				});
				stackPanel.Children.Add(Owner.DeskGhost("Download", item.Download));
				stackPanel.Children.Add(Owner.DeskGhost("Restore", item.Restore));
				list.Children.Add(stackPanel);
			}
			// Nothing was added from the response, so a placeholder line keeps the list from
			// looking blank.
			if (list.Children.Count == 0)
			{
				list.Children.Add(new TextBlock
				{
					Text = "No archives yet.",
					Foreground = MainWindow.BrushOf("#64748B")
				});
			}
		}

		internal async Task RunFullBackup()
		{
			// Passes the panel's gen value, its status text and RefreshBackupList to the window's
			// StartBackup; the two backup methods differ only in the mode string.
			await Owner.StartBackup("full", gen, status, RefreshBackupList);
		}

		internal async Task RunQuickBackup()
		{
			await Owner.StartBackup("quick", gen, status, RefreshBackupList);
		}

		internal async Task PollBackupStatus()
		{
			// Each poll updates the status line and also rebuilds the whole archive list.
			JsonElement result = await Owner._api.Call("backup_status", null, default(CancellationToken));
			UpdateStatus(result);
			await RefreshBackupList();
		}
	}

	private sealed class ArchiveItem
	{
		public string file;

		public BackupPanel Owner;

		internal async Task Download()
		{
			JsonElement result = await Owner.Owner._api.Call("backup_download", new Dictionary<string, object>
			{
				["file"] = file
			}, default(CancellationToken));
			string text = JsonFields.S(result, "url");
			if (text.Length == 0)
			{
				// A response without a url stops here, before any browser is opened.
				throw new InvalidOperationException("No download link.");
			}
			// A url starting with "http" in any case is used as given. Otherwise it is joined to
			// MvApi.BaseUrl with exactly one slash: "files/a.zip" and "/files/a.zip" both become
			// BaseUrl + "/files/a.zip".
			if (!text.StartsWith("http", StringComparison.OrdinalIgnoreCase))
			{
				text = MvApi.BaseUrl + (text.StartsWith("/") ? text : ("/" + text));
			}
			OpenBrowser(text);
			Owner.Owner.Toast("Download opened in the browser.");
		}

		internal async Task Restore()
		{
			await Owner.Owner.ConfirmRestore(file);
		}
	}

	private sealed class RestoreDialog
	{
		public TextBox word;

		public MainWindow Owner;

		public string file;

		public TextBox pass;

		internal async Task RestoreBackup()
		{
			// After trimming, the text must match the word exactly, case included. Nothing is sent
			// until it does, and a null password goes out as an empty string.
			if (!string.Equals((word.Text ?? "").Trim(), "RESTORE", StringComparison.Ordinal))
			{
				throw new InvalidOperationException("Type the word RESTORE.");
			}
			await Owner._api.Call("backup_restore", new Dictionary<string, object>
			{
				["file"] = file,
				["confirm"] = "RESTORE",
				["password"] = (pass.Text ?? "")
			}, default(CancellationToken));
			// These steps run only after the restore call returns without throwing.
			Owner.Toast("Restore started.");
			Owner.ClosePop();
			await Owner.OpenBackupDesk();
		}
	}

	private sealed partial class DashboardState
	{
		public Grid cpuTrack;

		public Border cpuMask;

		public double cpuPct;

		public Grid sqlTrack;

		public Border sqlMask;

		public double sqlPct;

		public bool paused;

		public Button pauseBtn;

		public MainWindow Owner;

		public Button bakBtn;

		public Dictionary<string, DateTime> lastHot;

		public Dictionary<string, JsonElement> qIndex;

		public StackPanel tenants;

		public string filter;

		public JsonElement last;

		public StackPanel live;

		public TextBlock liveTitle;

		public TextBlock liveMeta;

		public HashSet<string> seen;

		public List<JsonElement> logRows;

		public StackPanel log;

		public TextBlock Timestamp;

		public TextBlock counts;

		public TextBlock cpuPctText;

		public TextBlock cpuLoad;

		public TextBlock cpuCores;

		public TextBlock sqlPctText;

		public TextBlock sqlRun;

		public TextBlock SqlQueriesPerSecond;

		public TextBlock sqlConn;

		public int token;

		public Func<Task> QuickAction;

		public Func<Task> FullAction;

		internal void OnCpuTrackSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Reapplies the stored cpuPct each time the track is resized.
			MainWindow.SetBarFill(cpuTrack, cpuMask, cpuPct);
		}

		internal void OnSqlTrackSizeChanged(object sender, SizeChangedEventArgs e)
		{
			MainWindow.SetBarFill(sqlTrack, sqlMask, sqlPct);
		}

		internal void OnPauseClicked(object sender, RoutedEventArgs e)
		{
			paused = !paused;
			pauseBtn.Content = (paused ? "Resume" : "Pause");
		}

		/// <summary>
		/// Dashboard backups go through StartBackupAsync with only a mode, unlike BackupPanel,
		/// which uses StartBackup.
		/// </summary>
		internal Task RunQuickBackup()
		{
			return Owner.StartBackupAsync("quick");
		}

		internal Task RunFullBackup()
		{
			return Owner.StartBackupAsync("full");
		}

		internal Task OpenEmailMonitor()
		{
			return Owner.Navigate("emailmon");
		}

		internal Task OpenSystemMonitor()
		{
			return Owner.Navigate("sysmon");
		}

		internal bool IsTenantHot(JsonElement tenant)
		{
			string text = JsonFields.S(tenant, "slug");
			// Any running or recent work marks the tenant hot now and stamps lastHot. With zero
			// counts it stays hot for 4 seconds after the last stamp: activity at t and zero
			// counts at t+3s is still hot, but at t+5s it is not.
			int num = JsonFields.I(tenant, "running") + JsonFields.I(tenant, "recent");
			if (num > 0)
			{
				lastHot[text] = DateTime.UtcNow;
			}
			DateTime value;
			return num > 0 || lastHot.TryGetValue(text, out value) && DateTime.UtcNow - value < TimeSpan.FromSeconds(4.0);
		}

		internal int GetActiveCount(JsonElement tenant)
		{
			// Prefers running, then recent. Example: running 0 and recent 2 gives 2. Only a tenant
			// that is still hot with neither count gets 1, and that check may update lastHot.
			int num = JsonFields.I(tenant, "running");
			if (num < 1 && JsonFields.I(tenant, "recent") > 0)
			{
				num = JsonFields.I(tenant, "recent");
			}
			if (num < 1 && IsTenantHot(tenant))
			{
				num = 1;
			}
			return num;
		}

		internal void IndexTenant(JsonElement query)
		{
			// Queries are stored by id; an empty id is skipped, and a repeated id replaces the
			// earlier entry.
			string text = JsonFields.S(query, "id");
			if (text.Length > 0)
			{
				qIndex[text] = query;
			}
		}
	}
	}
}
