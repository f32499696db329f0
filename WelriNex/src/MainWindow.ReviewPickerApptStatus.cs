/*
 * Starts review emails, either resuming a saved queue once the user agrees or building a new queue
 * from the checked customers and review sites, stopping with a prompt when either list is empty;
 * it also sets an appointment status and redraws the week.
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
        private async System.Threading.Tasks.Task StartReviewPicker()
        {
            // Offer to resume an unfinished selection instead of picking again.
            RevQueue prior = RevQueueLoad();
            if (prior != null)
            {
                string go = await AskChoice("Resume review emails?",
                    "Resume unfinished review emails (" + (prior.Ids.Count - prior.I) + " left)? Cancel starts a new selection.",
                    ("yes", "Resume", "#6D28D9"), ("no", "Start new", "#64748B"));
                if (go == "yes")
                {
                    _revQ = prior;
                    await OpenCurrentReview();
                    return;
                }
            }

            // Only picks whose Item3 flag is true and whose checkbox is checked contribute their
            // Item1 value.
            var chosen = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(_revPicks, p => p.Item3 && p.Item2.IsChecked == true), p => p.Item1));
            var chosenSiteIds = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Where(_revSitePicks, p => p.Item2.IsChecked == true), p => p.Item1));
            if (chosen.Count == 0)
            {
                await AskChoice("Select customers", "Select one or more customers first.", ("ok", "OK", "#6D28D9"));
                return;
            }
            if (chosenSiteIds.Count == 0)
            {
                await AskChoice("Select a site", "Check at least one review site.", ("ok", "OK", "#6D28D9"));
                return;
            }
            StartReviewQueue(chosen, chosenSiteIds, "review-20-off", false);
        }

        private async System.Threading.Tasks.Task SetAppointmentStatus(int id, string status)
        {
            // The popup closes and the week redraws only after the call returns, so a throwing
            // call skips both.
            await _api.Call("appt_status", new Dictionary<string, object>() { ["id"] = id, ["status"] = status });
            ClosePop();
            await RenderWeek(0);
        }
    }
}
