/*
 * Handles the checklist editor's sections and items: it adds sections in memory, creates items
 * through the "checklist" API call, saves the groups and reloads them from the server. It also
 * rebuilds the library list by searching with an empty query. Click handlers run their work
 * through Owner.Guard, each with a delegate cached in a field on first use. The methods share the
 * groups and library lists, the checklist id and name, and the text boxes. Creating an item is
 * always followed by a refresh: ReloadChecklist for the open checklist, or ConfirmDiscard for the
 * library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace WelriNex;

public partial class MainWindow : Window
{
    private sealed partial class ActionMenu
    {
        /// <summary>
        /// A null or empty answer stops here. Otherwise the name goes into newSec so later items
        /// target it. A group is added only if none already matches under the filter's
        /// MatchesSection.
        /// </summary>
        internal async Task AddSection()
        {
            GroupFilter filter = new GroupFilter();
            filter.section = await Owner.ClAskText("New section", "Section name", "New section");
            if (filter.section == null || filter.section.Length == 0)
            {
                return;
            }

            // Set even when a matching group already exists, so the box still switches to that
            // section.
            newSec.Text = filter.section;
            if (!groups.Any(filter.MatchesSection))
            {
                groups.Add(new ClGroup
                {
                    Title = filter.section
                });
                RenderEditor();
            }
        }

        internal async void ArchiveClick(object sender, RoutedEventArgs e)
        {
            // The ??= creates the delegate on the first click, and later clicks reuse the same
            // instance from the field.
            await Owner.Guard(PrintAction ??= new Func<Task>(PrintChecklistPlain));
        }

        internal async void GuardedReload(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(ClearAction ??= new Func<Task>(PrintChecklistDetailed));
        }

        internal async Task AddItem()
        {
            // Library items are created without an id, and an empty section becomes "Custom"
            // rather than "General".
            string text = libNew.Text?.Trim() ?? "";
            if (text.Length == 0)
            {
                return;
            }

            string section = newSec.Text?.Trim() ?? "";
            if (section.Length == 0)
            {
                section = "Custom";
            }

            await Owner._api.Call("checklist", new Dictionary<string, object>
            {
                ["op"] = "create_item",
                ["text"] = text,
                ["section"] = section
            });
            // Cleared only after the call returns, so if the call throws the typed text remains.
            libNew.Text = "";
            // Refreshes the library list after the new item is created.
            await ConfirmDiscard();
        }

        internal async Task AddItemFromInput()
        {
            string text = newItem.Text?.Trim() ?? "";
            if (text.Length == 0)
            {
                return;
            }

            string section = newSec.Text?.Trim() ?? "";
            // An empty section box sends "General". newItem is cleared only after the create and
            // the reload finish.
            await AddItemToSection(text, section.Length == 0 ? "General" : section);
            newItem.Text = "";
        }

        internal async void AddSectionClick(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(CopyAction ??= new Func<Task>(AddSection));
        }

        internal async void AddLibraryClick(object sender, RoutedEventArgs e)
        {
            await Owner.Guard(ArchiveAction ??= new Func<Task>(PrintChecklistPlain));
        }

        /// <summary>
        /// Unlike AddItem, this sends the checklist id. Text and section are trimmed, and a blank
        /// section becomes "General". For example, "  Milk " in " Food " is sent as "Milk" in
        /// "Food".
        /// </summary>
        internal async Task AddItemToSection(string text, string section)
        {
            text = text.Trim();
            if (text.Length == 0)
            {
                return;
            }

            if (section.Trim().Length == 0)
            {
                section = "General";
            }

            await Owner._api.Call("checklist", new Dictionary<string, object>
            {
                ["op"] = "create_item",
                ["id"] = id,
                ["text"] = text,
                ["section"] = section.Trim()
            });
            await ReloadChecklist();
        }

        internal async Task ConfirmDiscard()
        {
            JsonElement result = await Owner._api.Call("checklist", new Dictionary<string, object>
            {
                ["op"] = "search_items",
                ["q"] = ""
            });
            // Rebuilt from scratch on every call, with entries that have empty text skipped.
            library.Clear();
            foreach (JsonElement item in JsonFields.List(result, "items"))
            {
                string text = JsonFields.S(item, "text");
                if (text.Length == 0)
                {
                    continue;
                }

                string sec = JsonFields.S(item, "section");
                if (sec.Length == 0)
                {
                    sec = "General";
                }

                // Dedupes case-insensitively on both section and text. For ("Food","milk")
                // followed by ("food","Milk"), only the first is kept.
                if (!library.Any((x) => x.Item1.Equals(sec, StringComparison.OrdinalIgnoreCase) && x.Item2.Equals(text, StringComparison.OrdinalIgnoreCase)))
                {
                    library.Add((sec, text));
                }
            }

            RenderLibrary();
        }

        internal async Task SaveChecklist()
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (ClGroup group in groups)
            {
                // Blank items are dropped and text is trimmed. Only text is sent, not item ids.
                List<Dictionary<string, object>> items = (from i in @group.Items.Where((i) => i.Text.Trim().Length > 0)
                                                          select new Dictionary<string, object>
                                                          {
                                                              ["text"] = i.Text.Trim()
                                                          }).ToList();
                // Groups with no remaining items are left out of the save, including sections
                // added only locally.
                if (items.Count != 0)
                {
                    list.Add(new Dictionary<string, object>
                    {
                        ["title"] = group.Title,
                        ["items"] = items
                    });
                }
            }

            await Owner._api.Call("checklist", new Dictionary<string, object>
            {
                ["op"] = "save",
                ["id"] = id,
                ["name"] = name,
                ["sections"] = list
            });
        }

        internal async Task ReloadChecklist()
        {
            JsonElement result = await Owner._api.Call("checklist", new Dictionary<string, object>
            {
                ["op"] = "get",
                ["id"] = id
            });
            // Without a "template" property, the method returns and leaves the name, the groups
            // and the view untouched.
            if (!result.TryGetProperty("template", out var value))
            {
                return;
            }

            name = JsonFields.S(value, "name");
            title.Text = name;
            // Captured before groups is cleared, so locally added empty sections can be restored
            // after the server data replaces the list.
            List<string> titlesWithNoLines = groups.Where((ClGroup g) => g.Items.Count == 0).Select((ClGroup g) => g.Title).ToList();
            groups.Clear();
            foreach (JsonElement current in JsonFields.List(value, "sections"))
            {
                string text = JsonFields.S(current, "title");
                ClGroup group = new ClGroup
                {
                    Title = ((text.Length > 0) ? JsonFields.S(current, "title") : "General")
                };
                foreach (JsonElement line in JsonFields.List(current, "items"))
                {
                    group.Items.Add(new ClLine
                    {
                        Id = JsonFields.I(line, "id"),
                        Text = JsonFields.S(line, "text")
                    });
                }

                groups.Add(group);
            }

            // Each saved empty title is appended after the server's groups unless a server group
            // already has that title case-insensitively. For example, a local "Snacks" is not
            // added again if the server returns "snacks".
            foreach (string titleLeft in titlesWithNoLines)
            {
                TitleMatchClosure match = new TitleMatchClosure
                {
                    titleLeft = titleLeft
                };
                if (!groups.Any(match.IsTitleMatch))
                {
                    groups.Add(new ClGroup
                    {
                        Title = titleLeft
                    });
                }
            }

            RenderEditor();
        }
    }

    private sealed class TitleMatchClosure
    {
        public string titleLeft;

        internal bool IsTitleMatch(ClGroup g)
        {
            // Comparison ignores case, matching the dedupe rule used for the library.
            return g.Title.Equals(titleLeft, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class LibraryFilterScope
    {
        public string Query;
        public ActionMenu Owner;

        internal bool MatchesSearch((string Section, string Text) x)
        {
            // An empty query matches everything. Otherwise section and text are joined with a
            // space and searched case-insensitively, so "food mi" matches ("Food","Milk") because
            // "Food Milk" contains it.
            return Query.Length == 0 || (x.Section + " " + x.Text).Contains(Query, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed partial class AddButtonClickHandler
    {
        /// <summary>
        /// Holds one library entry's section and text, its Add button, the filter scope in use and
        /// a Task-returning delegate.
        /// </summary>
        public string sec;

        public string text;

        public Button add;

        public LibraryFilterScope Filter;

        public Func<Task> GuardedAction;
    }
}
