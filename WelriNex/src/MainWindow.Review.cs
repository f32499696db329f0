/*
 * Clears the review filter, then reloads reviews only while the reviews screen is showing.
 */
using System;
using Avalonia.Controls;

namespace WelriNex
{
    public partial class MainWindow : Window
    {
        private async System.Threading.Tasks.Task ReloadReviewsIfShown()
        {
            ClearReviewFilter();
            if (_deskScreen == "reviews") await ReloadReviews();
        }
    }
}
