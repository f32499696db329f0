using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WelriNex;

public partial class MainWindow : Window
{
    private static Button RevMini(string label)
    {
        return new Button
        {
            Content = new TextBlock
            {
                Text = label,
                FontSize = 10,
                FontWeight = FontWeight.Black,
                Foreground = BrushOf("#5B21B6"),
            },
            Background = Brushes.White,
            BorderBrush = BrushOf("#C4B5FD"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 2),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    private static TextBox RevField(string text)
    {
        return new TextBox
        {
            Text = text,
            MinHeight = CalSlot,
            FontSize = 14,
            Background = Brushes.White,
            Foreground = BrushOf("#0F172A"),
            BorderBrush = BrushOf("#DDD6FE"),
            BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10, 6),
        };
    }

    // Review platform mark.
    private static Control RevMark(string icon)
    {
        // A null icon is treated as empty, and matching ignores case. Anything not listed,
        // including empty, falls back to a star.
        string key = (icon ?? "").ToLowerInvariant();
        string glyph = key switch
        {
            "google" => "G",
            "apple" => "A",
            "facebook" => "f",
            "yelp" => "y",
            "angi" => "A",
            "bbb" => "B",
            "nextdoor" => "N",
            "tripadvisor" => "T",
            _ => "★",
        };
        return new TextBlock
        {
            Text = glyph,
            FontSize = 12,
            FontWeight = FontWeight.Black,
            Foreground = BrushOf("#4C1D95"),
            VerticalAlignment = VerticalAlignment.Center,
            Width = 14,
            TextAlignment = TextAlignment.Center,
        };
    }

    private async Task OpenSettingsPage(string page, string slug = "")
        => await LoadSettingsPage(page, slug);

    // An action body from key/value pairs, in the dictionary form MvApi.Keys takes as it is.
    private static class Json
    {
        public static Dictionary<string, object?> O(params (string Key, object? Value)[] pairs)
        {
            var d = new Dictionary<string, object?>();
            foreach (var (k, v) in pairs) d[k] = v;
            return d;
        }
    }

    // The error sheet's width and its "Try again" colour.
    private const double PostingWidth = 480;
    private const string SlateDk = "#334155";

    private void PaintSettings(JsonElement data, string page, string slug)
    {
        string kind = JsonFields.S(data, "kind");
        // Picks the editor from the server's "kind". An unknown kind falls through to a plain
        // message instead of throwing.
        Control content = kind switch
        {
            "company" => CompanySettings(data),
            "form" => FormSettings(data, page, slug),
            "colors" => ColorSettings(data, page),
            "templates" => TemplateSettings(data),
            "rates" => RateSettings(data),
            "duration" => DurationSettings(data),
            "services" => ServiceSettings(data),
            "names" => NameSettings(data, page),
            "comms" => CommsSettings(data),
            "messages" => MessageSettings(data, page, slug),
            "users" => UserSettings(data),
            "links" => LinkSettings(data),
            "review_request" => ReviewAskSettings(data),
            "portal" => PortalSettings(data),
            "docs" => DocSettings(data),
            "pay_methods" => PayMethodSettings(data),
            "stripe" => StripeSettings(data),
            _ => new TextBlock
            {
                Text = "This settings page did not come back in a form the office can edit.",
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            },
        };

        var stack = new StackPanel { Spacing = 8, Margin = new Thickness(2) };
        stack.Children.Add(new TextBlock
        {
            Text = JsonFields.S(data, "title"),
            FontSize = 18,
            FontWeight = FontWeight.Black,
            Foreground = BrushOf("#111827"),
        });
        string blurb = JsonFields.S(data, "blurb");
        // The blurb line is only added when the server sent non-empty text, so no blank gap is
        // left.
        if (blurb.Length > 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = blurb,
                FontSize = 12,
                Foreground = BrushOf("#475569"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        stack.Children.Add(content);
        // MaxHeight keeps long forms such as company or duration scrolling inside the 760-wide
        // sheet.
        var scroller = new ScrollViewer { Content = stack, MaxHeight = 700 };
        ShowSheet(scroller, 760, true);
    }

    private async Task SettingsAct(string page, string op, Dictionary<string, object> data, string slug = "", bool reopen = true)
    {
        JsonElement response = await Native.PostActionAsync(new Dictionary<string, object>
        {
            ["a"] = "settings_post",
            ["page"] = page,
            ["op"] = op,
            ["arg"] = slug,
            ["data"] = data,
        });
        // Any status other than "error", including a missing one, counts as success.
        if (JsonFields.S(response, "status") != "error")
        {
            if (reopen)
            {
                // The server may hand back a new slug (e.g. for a newly created record); the
                // caller's slug is used only when the response has none.
                await OpenSettingsPage(page, JsonFields.S(response, "slug", slug));
            }
            return;
        }
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new TextBlock
        {
            Text = JsonFields.S(response, "reason", "Could not save that change."),
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#991B1B"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        // Each per-field error is listed under the main reason, indented by a leading space.
        foreach (JsonElement field in JsonFields.List(response, "errors"))
        {
            stack.Children.Add(new TextBlock
            {
                Text = " " + JsonFields.S(field, "message"),
                FontSize = 11,
                Foreground = BrushOf("#991B1B"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        // Try again reopens the page from the server with the original slug, so edits the user
        // typed before the failure are not carried over.
        stack.Children.Add(DeskBtn("Try again", SlateDk, () => OpenSettingsPage(page, slug)));
        ShowSheet(stack, PostingWidth, true);
    }

    private static TextBox SetBox(string text, bool area = false)
    {
        // area turns on Enter for new lines, wrapping and a taller 72 minimum height. Single-line
        // boxes do not wrap and are 32 high.
        var box = new TextBox { Text = text, AcceptsReturn = area };
        box.TextWrapping = area ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap;
        box.MinHeight = area ? 72 : 32;
        box.Background = Brushes.White;
        box.Foreground = BrushOf("#111827");
        box.BorderBrush = BrushOf("#334155");
        box.BorderThickness = new Thickness(1.5);
        box.CornerRadius = new CornerRadius(8);
        box.Padding = new Thickness(8, 4);
        return box;
    }

    private static StackPanel SetLabeled(string label, Control box)
    {
        var stack = new StackPanel { Spacing = 2 };
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = BrushOf("#334155"),
        });
        stack.Children.Add(box);
        return stack;
    }

    private Control CompanySettings(JsonElement data)
    {
        // When "fields" is missing, a default JsonElement is used and every box is read from that.
        JsonElement f = data.TryGetProperty("fields", out var v) ? v : default;
        var map = new Dictionary<string, TextBox>();
        var stack = new StackPanel { Spacing = 8 };
        void AddLabeledBox(string key, string label, bool area)
        {
            TextBox box = SetBox(JsonFields.S(f, key), area);
            map[key] = box;
            stack.Children.Add(SetLabeled(label, box));
        }

        AddLabeledBox("company_name", "Company name", false);
        AddLabeledBox("company_phone", "Phone", false);
        AddLabeledBox("company_email", "Email", false);
        AddLabeledBox("company_reply_to", "Reply-to email", false);
        AddLabeledBox("company_service_email", "Service inbox", false);
        AddLabeledBox("company_address", "Street", false);
        AddLabeledBox("company_city", "City", false);
        AddLabeledBox("company_state", "State", false);
        AddLabeledBox("company_zip", "ZIP", false);
        AddLabeledBox("company_website", "Website", false);
        AddLabeledBox("timezone", "Timezone", false);
        AddLabeledBox("owner_notify_phone", "Owner notify phone", false);
        var notify = new CheckBox { Content = "Text the owner", IsChecked = JsonFields.B(f, "owner_notify_on") };
        stack.Children.Add(notify);
        foreach (string key in new[] { "social_facebook", "social_instagram", "social_tiktok",
            "social_youtube", "social_linkedin", "social_x", "social_yelp", "social_google", "social_nextdoor" })
        {
            // The label is built from the key itself, e.g. "social_facebook" becomes "Social ·
            // facebook".
            AddLabeledBox(key, key.Replace("social_", "Social · "), false);
        }
        if (JsonFields.B(f, "logo_set"))
        {
            stack.Children.Add(new TextBlock
            {
                Text = "A logo is already on file. Replace it from the web logo page if you need a new image.",
                FontSize = 11,
                Foreground = BrushOf("#64748B"),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        stack.Children.Add(DeskBtn("Save company", "#059669", async () =>
        {
            var data = new Dictionary<string, object>();
            // The map keys are the server field names, so each box is posted under the key it was
            // loaded from.
            foreach ((string key, TextBox box) in map)
            {
                data[key] = box.Text ?? "";
            }
            // The notify flag is sent as a bool here, unlike the "1"/"0" strings that FormSettings
            // posts.
            data["owner_notify_on"] = notify.IsChecked == true;
            await SettingsAct("form:company", "save", data, reopen: true);
        }));
        return stack;
    }

    private Control FormSettings(JsonElement data, string page, string slug)
    {
        var stack = new StackPanel { Spacing = 8 };
        var boxes = new Dictionary<string, TextBox>();
        var checks = new Dictionary<string, CheckBox>();
        foreach (JsonElement field in JsonFields.List(data, "fields"))
        {
            string key = JsonFields.S(field, "key");
            string type = JsonFields.S(field, "type");
            if (type == "check")
            {
                var checkBox = new CheckBox
                {
                    Content = JsonFields.S(field, "label"),
                    IsChecked = JsonFields.S(field, "value") is "1" or "true",
                };
                checks[key] = checkBox;
                stack.Children.Add(checkBox);
            }
            else
            {
                TextBox box = SetBox(JsonFields.S(field, "value"), type == "area");
                boxes[key] = box;
                stack.Children.Add(SetLabeled(JsonFields.S(field, "label"), box));
            }
        }
        stack.Children.Add(DeskBtn("Save", "#059669", async () =>
        {
            var postData = new Dictionary<string, object>();
            foreach ((string key, TextBox box) in boxes)
            {
                postData[key] = box.Text ?? "";
            }
            foreach ((string key, CheckBox checkBox) in checks)
            {
                // Checkboxes are posted as "1"/"0", matching the "1" or "true" that is accepted
                // when the page is read.
                postData[key] = checkBox.IsChecked == true ? "1" : "0";
            }
            // reopen is false, so a successful save leaves the sheet as it is; only a failure
            // replaces it with the error sheet.
            await SettingsAct(page, "save", postData, slug, reopen: false);
        }));
        return stack;
    }

    private Control ColorSettings(JsonElement data, string page)
    {
        var stack = new StackPanel { Spacing = 6 };
        var rows = new List<(JsonElement item, TextBox box)>();
        foreach (JsonElement item in JsonFields.List(data, "items"))
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 2),
            };
            grid.Children.Add(new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = JsonFields.S(item, "label"), FontWeight = FontWeight.Bold },
                    new TextBlock { Text = JsonFields.S(item, "note"), FontSize = 11, Foreground = BrushOf("#64748B") },
                },
            });
            var box = SetBox(JsonFields.S(item, "color"));
            box.Width = 110;
            var swatch = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(6),
                Background = BrushOf(JsonFields.S(item, "color").Length > 0 ? JsonFields.S(item, "color") : "#7C3AED"),
                Margin = new Thickness(8, 0),
            };
            // BrushOf is wrapped in try/catch so a half-typed colour (e.g. "#7C3") that fails to
            // parse leaves the swatch showing its last good colour instead of throwing out of the
            // typing handler.
            box.TextChanged += (_, _) =>
            {
                try
                {
                    swatch.Background = BrushOf(box.Text ?? "#7C3AED");
                }
                catch
                {
                }
            };
            Grid.SetColumn(swatch, 1);
            Grid.SetColumn(box, 2);
            grid.Children.Add(swatch);
            grid.Children.Add(box);
            stack.Children.Add(grid);
            rows.Add((item, box));
        }
        stack.Children.Add(DeskBtn("Save colors", "#059669", async () =>
        {
            var values = new Dictionary<string, string>();
            foreach ((JsonElement item, TextBox box) in rows)
            {
                // Colours are keyed by each item's "key"; if two items share a key, the later
                // row's text is the one posted.
                values[JsonFields.S(item, "key")] = box.Text ?? "";
            }
            // This posts straight through Native rather than SettingsAct, so no error sheet is
            // shown and the page is not reopened after saving.
            await Native.PostActionAsync(Json.O(("a", "brand_colors_save"), ("colors", values), ("page", page)));
        }));
        return stack;
    }

    private Control TemplateSettings(JsonElement data)
    {
        var stack = new StackPanel { Spacing = 8 };
        var rows = new List<(string slug, TextBox title, TextBox body, RadioButton check)>();
        string groupName = "est-default";
        foreach (JsonElement row in JsonFields.List(data, "rows"))
        {
            var title = SetBox(JsonFields.S(row, "title"));
            var body = SetBox(JsonFields.S(row, "body"), true);
            // All rows share one GroupName, so checking Default on one template clears it on the
            // others.
            var check = new RadioButton { Content = "Default", GroupName = groupName, IsChecked = JsonFields.B(row, "is_default") };
            stack.Children.Add(new Border
            {
                BorderBrush = BrushOf("#DDD6FE"),
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10),
                Child = new StackPanel { Spacing = 6, Children = { title, check, body } },
            });
            rows.Add((JsonFields.S(row, "slug"), title, body, check));
        }
        // The rows go out together to estimate_templates, the page they are read from (TemplateSaveList, MainWindow.SettingsSaveLists.cs).
        stack.Children.Add(DeskBtn("Save templates", "#059669", () => TemplateSaveList(rows)));
        return stack;
    }

    private Control RateSettings(JsonElement data)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock
        {
            Text = "From sqft    To sqft    $ / sqft    Min job",
            FontSize = 11,
            Foreground = BrushOf("#64748B"),
        });
        // One band: its heading and the from/to/rate/minimum boxes, filled from the first row of that kind
        // (the rows RateRows in MainWindow.SettingsSaveLists.cs reads: sqft_min, sqft_max, rate_per_sqft, flat_fee).
        TextBox[] BuildBandSection(string kind, string heading)
        {
            var rows = JsonFields.List(data, kind);
            var r = rows.Count > 0 ? rows[0] : default;
            var boxes = new[] { "sqft_min", "sqft_max", "rate_per_sqft", "flat_fee" }
                .Select(k => SetBox(r.ValueKind == JsonValueKind.Object ? JsonFields.S(r, k) : "")).ToArray();
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i].Margin = new Thickness(0, 0, i < 3 ? 4 : 0, 0);
                Grid.SetColumn(boxes[i], i);
                g.Children.Add(boxes[i]);
            }
            stack.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeight.Bold });
            stack.Children.Add(g);
            return boxes;
        }
        var office = BuildBandSection("office", "Office / Business");
        var rest = BuildBandSection("restaurant", "Restaurant / Kitchen");
        stack.Children.Add(new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                DeskBtn("Save table", "#059669", async () =>
                {
                    // Office is posted before restaurant, one SettingsAct per section; boxes[0..3]
                    // must stay in the from, to, rate, minimum order that the header line above
                    // shows.
                    foreach ((string kind, TextBox[] boxes) in new[] { ("office", office), ("restaurant", rest) })
                    {
                        await SettingsAct("commercial_rates", "save", new Dictionary<string, object>
                        {
                            ["kind"] = kind,
                            ["from"] = boxes[0].Text ?? "",
                            ["to"] = boxes[1].Text ?? "",
                            ["rate"] = boxes[2].Text ?? "",
                            ["minimum"] = boxes[3].Text ?? "",
                        });
                    }
                }),
                DeskGhost("Restore defaults", ResetIndustryBands),
            },
        });
        return stack;
    }

    private Control DurationSettings(JsonElement data)
    {
        var stack = new StackPanel { Spacing = 6 };
        var bands = new List<(int id, TextBox label, TextBox minimum, TextBox maximum, TextBox minutes)>();
        foreach (JsonElement band in JsonFields.List(data, "bands"))
        {
            // The label column is twice as wide as each of the three number columns.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,*,*,*") };
            TextBox labelBox = SetBox(JsonFields.S(band, "label"));
            TextBox minimumBox = SetBox(JsonFields.S(band, "sqft_min"));
            TextBox maximumBox = SetBox(JsonFields.S(band, "sqft_max"));
            TextBox minutesBox = SetBox(JsonFields.S(band, "minutes"));
            Grid.SetColumn(minimumBox, 1);
            Grid.SetColumn(maximumBox, 2);
            Grid.SetColumn(minutesBox, 3);
            minimumBox.Margin = maximumBox.Margin = minutesBox.Margin = new Thickness(4, 0, 0, 0);
            grid.Children.Add(labelBox);
            grid.Children.Add(minimumBox);
            grid.Children.Add(maximumBox);
            grid.Children.Add(minutesBox);
            stack.Children.Add(grid);
            // The band id is kept as an int and sent back as a string in "band_id".
            bands.Add((JsonFields.I(band, "id"), labelBox, minimumBox, maximumBox, minutesBox));
        }
        JsonElement extras = data.TryGetProperty("extras", out var extrasValue) ? extrasValue : default;
        var extraBoxes = new Dictionary<string, TextBox>();
        void AddExtraField(string key, string label)
        {
            TextBox box = SetBox(JsonFields.S(extras, key));
            extraBoxes[key] = box;
            stack.Children.Add(SetLabeled(label, box));
        }

        AddExtraField("team_size", "Team size");
        AddExtraField("per_bedroom", "+ min / extra bedroom");
        AddExtraField("per_full_bath", "+ min / extra full bath");
        AddExtraField("per_half_bath", "+ min / half bath");
        AddExtraField("deep_extra", "Deep clean extra");
        AddExtraField("office_per_1000", "Office min / 1,000 sqft");
        AddExtraField("restaurant_per_1000", "Restaurant min / 1,000 sqft");
        AddExtraField("addon_oven", "Oven");
        AddExtraField("addon_fridge", "Fridge");
        AddExtraField("addon_laundry", "Laundry");
        AddExtraField("addon_windows", "Windows");
        AddExtraField("addon_biohazard", "Biohazard");
        TextBox notesBox = SetBox(JsonFields.S(extras, "notes"), true);
        stack.Children.Add(SetLabeled("Notes", notesBox));
        stack.Children.Add(new TextBlock
        {
            Text = "Example 3 bed / 2 bath / 1,800 sqft estimates " + JsonFields.I(data, "sample") + " minutes right now.",
            FontSize = 12,
            Foreground = BrushOf("#475569"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        // The bands and extras go out together to job_duration, the page they are read from (DurSave, MainWindow.SettingsSaveLists.cs).
        stack.Children.Add(DeskBtn("Save table", "#059669", () => DurSave(bands, extraBoxes, notesBox)));
        return stack;
    }
}

/// <summary>
/// The settings pages' bridge: each request names its sub-action in "a". settings_open is the
/// settings_page get, settings_post the settings_page op it carries (arg is the slug); any other
/// sub-action goes to settings_page as its op with the keys as they are. A refusal comes back as
/// {"status": "error", "reason": ...}, the shape the settings sheets read.
/// </summary>
internal static class Native
{
    public static Task<JsonElement> Action(object request) => PostActionAsync(request);

    public static async Task<JsonElement> PostActionAsync(object request)
    {
        var keys = MvApi.Keys(request);
        keys.Remove("a", out var a);
        if ($"{a}" == "settings_open") keys["op"] = "get";
        else if ($"{a}" != "settings_post") keys["op"] = a;
        if (keys.Remove("arg", out var slug)) keys["slug"] = slug;
        try { return await MvApi.Current.Call("settings_page", keys); }
        catch (MvAuthException ex) { return JsonSerializer.SerializeToElement(new { status = "error", reason = ex.Message }); }
    }
}
