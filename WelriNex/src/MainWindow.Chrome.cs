/*
 * Steps the cleaners chart month by month: a nonzero offset fetches that month's labels and
 * counts, offset zero clears them, and both redraw from the last dashboard data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task ShiftCleaners(int delta)
        {
            _cleanShift += delta;
            // With _cleanShift at -1 in March, month is the first of February; starting from day 1
            // avoids month-end clamping.
            DateTime month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(_cleanShift);
            if (_cleanShift == 0)
            {
                _cleanLabels = null;
                _cleanValues = null;
                RenderDashboard(_lastDash);
                return;
            }
            JsonElement d = await _api.Call("cleaners", new Dictionary<string, object>() { ["month"] = month.ToString("yyyy-MM") });
            _cleanLabels = JsonFields.Strings(d, "labels").ToArray();
            _cleanValues = JsonFields.Doubles(d, "counts").ToArray();
            RenderDashboard(_lastDash);
        }
    }
}
