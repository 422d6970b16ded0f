using System.Text.Json;

namespace SolvaLin;

/// <summary>Most-recently-used file list for the File > Open Recent menu, persisted to a JSON file in AppData.</summary>
public sealed class RecentFilesManager
{
    /// <summary>
    /// Ten entries fit the single-keystroke mnemonics 1-9 and 0 built in RebuildMenu.
    /// </summary>
    private const int MaxItems = 10;
    private readonly List<string> items = new();
    private readonly string storePath;
    private ToolStripMenuItem? recentMenu;
    private Action<string>? openAction;

    public RecentFilesManager(string appName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               appName.Replace(' ', '_'));
        // CreateDirectory does nothing if the folder exists, so Save can always write without
        // checking.
        Directory.CreateDirectory(dir);
        storePath = Path.Combine(dir, "recent.json");
        Load();
    }

    /// <summary>Hooks the menu; must be called once after the menu item is wired up.</summary>
    public void Attach(ToolStripMenuItem openRecentMenu, Action<string> onOpenFile)
    {
        recentMenu = openRecentMenu;
        openAction = onOpenFile;
        RebuildMenu();
    }

    public void Add(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Normalising to a full path lets relative and absolute spellings of one file collapse to
        // a single entry.
        path = Path.GetFullPath(path);
        // Drop any earlier copy before inserting, so a reopened file moves to the top instead of
        // appearing twice.
        items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        items.Insert(0, path);
        if (items.Count > MaxItems)
        {
            items.RemoveRange(MaxItems, items.Count - MaxItems);
        }

        Save();
        RebuildMenu();
    }

    private void RebuildMenu()
    {
        // Add and Remove may run before Attach; the list is kept and the menu is built when Attach
        // is called.
        if (recentMenu is null)
        {
            return;
        }

        recentMenu.DropDownItems.Clear();
        if (items.Count == 0)
        {
            var none = new ToolStripMenuItem("(Empty)") { Enabled = false };
            recentMenu.DropDownItems.Add(none);
            return;
        }

        var i = 1;
        foreach (var path in items)
        {
            // Items 1-9 get their digit as the access key and the tenth gets 0, e.g. "&3  run.csv"
            // opens with Alt+3.
            var label = (i <= 9 ? "&" + i : "&0") + "  " + Path.GetFileName(path);
            var item = new ToolStripMenuItem(label) { ToolTipText = path, Tag = path };
            item.Click += (s, e) =>
            {
                // Read the path from Tag rather than the loop variable so the handler acts on the
                // item that was clicked.
                var p = (string)((ToolStripMenuItem)s!).Tag!;
                if (!File.Exists(p))
                {
                    // A vanished file is pruned here, at click time, not at load, so a drive that
                    // is briefly offline only loses entries the user actually tries.
                    Remove(p);
                    MessageBox.Show("File not found. Removed from recent list.", "Open Recent",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                openAction?.Invoke(p);
            };
            recentMenu.DropDownItems.Add(item);
            i++;
        }

        recentMenu.DropDownItems.Add(new ToolStripSeparator());
        var clear = new ToolStripMenuItem("Clear List");
        clear.Click += (s, e) => { items.Clear(); Save(); RebuildMenu(); };
        recentMenu.DropDownItems.Add(clear);
    }

    private void Remove(string path)
    {
        items.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Save();
        RebuildMenu();
    }

    private void Load()
    {
        try
        {
            if (File.Exists(storePath))
            {
                var loaded = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(storePath)) ?? new();
                items.Clear();
                // Blank entries from a hand-edited file are skipped so they never become menu
                // items.
                items.AddRange(loaded.Where(p => !string.IsNullOrWhiteSpace(p)));
            }
        }
        catch
        {
            /* a corrupt file just starts fresh */
        }
    }

    private void Save()
    {
        try
        {
            var json = JsonSerializer.Serialize(items);
            File.WriteAllText(storePath, json);
        }
        catch
        {
            /* non-critical */
        }
    }
}
