using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;

namespace WelriNex;

// The desktop office. One window; screens swap in place.
public partial class MainWindow : Window
{
 private async Task DoLogin()
 {
  var tenant = (_tenantBox?.Text ?? "").Trim().ToLowerInvariant();
  var user = (_userBox?.Text ?? "").Trim();
  var pass = _passBox?.Text ?? "";
  if (tenant.Length == 0) throw new InvalidOperationException("Enter the company code.");
  if (user.Length == 0) throw new InvalidOperationException("Enter your username.");
  if (pass.Length == 0) throw new InvalidOperationException("Enter your password.");
  _api.Tenant = tenant;
  // Clears the cached legend so another company's entries are not reused after switching tenants.
  _legend.Clear();
  _legendReady = false;
  _legendTenant = "";
  var r = await _api.Call("login", new Dictionary<string, object?> { ["username"] = user, ["password"] = pass, ["tenant"] = _api.Tenant });
  _api.Token = JsonFields.S(r, "token");
  var t = JsonFields.S(r, "tenant");
  // A tenant returned by the server replaces the typed code.
  if (t.Length > 0) _api.Tenant = t;
  var u = r.TryGetProperty("user", out var uEl) ? uEl : default;
  var co = r.TryGetProperty("company", out var coEl) ? coEl : default;
  _userName = JsonFields.S(u, "name");
  if (_userName.Length == 0) _userName = JsonFields.S(u, "username");
  _userRole = JsonFields.S(u, "role");
  _canBackup = JsonFields.B(r, "can_backup");
  _companyName = JsonFields.S(co, "name");
  if (_companyName.Length == 0) _companyName = _api.Tenant;
  _companyZip = JsonFields.S(co, "zip");
  _companyPhone = JsonFields.S(co, "phone");
  _companyEmail = JsonFields.S(co, "email");
  _companyAddress = JsonFields.S(co, "address");
  // Empty parts are skipped, so city "Austin", state "TX" and no zip give "Austin, TX".
  _companyCity = string.Join(", ", new[] { JsonFields.S(co, "city"), JsonFields.S(co, "state"), _companyZip }.Where(s => s.Length > 0));
  ZipGeo.Office = _companyZip;
  _tz = JsonFields.S(co, "timezone");
  _today = JsonFields.S(co, "today");
  _dashDate = _today;
  _listDate = _today;
  _prefs.Tenant = _api.Tenant;
  _prefs.Username = (_saveUser?.IsChecked == true) ? user : "";
  _prefs.SaveUser = _saveUser?.IsChecked == true;
  _prefs.SavePassword = _savePass?.IsChecked == true;
  _prefs.Password = _prefs.SavePassword ? pass : "";
  // A missing or indeterminate checkbox counts as checked, so the company code is kept unless the
  // box is explicitly cleared.
  _prefs.SaveCompany = _saveCompany?.IsChecked != false;
  if (!_prefs.SaveCompany) _prefs.Tenant = "";
  _prefs.Save();
  _loginError = null;
  // If the shell cannot be built, the window returns to login before any timer is started.
  try { BuildShell(); }
  catch (Exception se) { BuildLogin("Could not open the office. " + se.Message); return; }
  await RefreshChrome();
  await ShowDashboard(_today);
  _clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
  _clock.Tick += (_, _) => UpdateClock();
  _clock.Start();
  _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
  _poll.Tick += async (_, _) => await Tick();
  _poll.Start();
  _hear = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
  _hear.Tick += async (_, _) => await HearTick();
  _hear.Start();
  StartLiveWatch();
  UpdateClock();
  ProbeUpdate();
  _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
  _updateTimer.Tick += (_, _) => ProbeUpdate();
  _updateTimer.Start();
 }
 private async Task DoLogout()
 {
  // Server errors are ignored so the local sign-out always completes.
  try { await _api.Call("logout"); } catch { }
  _api.Token = "";
  _legend.Clear(); _legendReady = false; _legendTenant = "";
  StopTimers();
  ClosePop();
  BuildLogin("Signed out.");
 }
 // Saves one generated PDF and shows it for printing; with print off it goes to the PDF viewer instead.
 private async Task PrintSaved(string b64, string file, bool print = true, string? job = null, string? note = null)
 {
  if (b64.Length == 0) throw new InvalidOperationException("No file came back.");
  if (file.Length == 0) file = "document.pdf";
  // Keeps only letters, digits, '-', '.' and '_', so "Invoice 12/3.pdf" becomes "Invoice123.pdf"
  // and path separators cannot leave the temp folder.
  var safe = new string(file.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
  if (safe.Length == 0) safe = "document.pdf";
  if (!print)
  {
   await OpenServerPdf(b64, file);
   return;
  }
  // The same name reuses one temp path, overwriting the earlier copy.
  var path = Path.Combine(Path.GetTempPath(), "print-" + safe);
  await System.IO.File.WriteAllBytesAsync(path, Convert.FromBase64String(b64));
  ShowPdfPrint(path, job, note);
 }
}
