using ScottPlot.WinForms;
using SolvaLin.Data;
using SolvaLin.UI;
using Xunit;

namespace SolvaLin.Tests;

/// <summary>Each job of the main window, done through the window as a user would.</summary>
public class MainFormTests
{
    private static MainForm Open(string? path)
    {
        var form = new MainForm(path);
        form.Show();
        if (path != null) Ui.WaitFor(() => form.Text.EndsWith(Path.GetFileName(path)), "the log to open");
        return form;
    }

    private static string Log(string name, int rows = 200) =>
        Ui.WriteLog(Path.Combine(name.Split('/')), Ui.HondaLog(rows));

    private static void FreshSettings() => File.Delete(AppSettings.FilePath);

    private static string Status(Form f) =>
        string.Join(" | ", Ui.Find<StatusStrip>(f).Items.Cast<ToolStripItem>().Select(i => i.Text));

    private static ToolStripMenuItem Menu(Form f, params string[] path)
    {
        ToolStripItemCollection items = f.MainMenuStrip!.Items;
        ToolStripMenuItem item = null!;
        foreach (var name in path)
        {
            item = items.OfType<ToolStripMenuItem>().First(i => i.Text.Replace("&", "").StartsWith(name));
            items = item.DropDownItems;
        }
        return item;
    }

    private static List<FormsPlot> Plots(Form f) => Ui.All(Ui.Find<TimeSeriesView>(f)).OfType<FormsPlot>().ToList();

    private static void Click(Form f, string button) => Ui.Find<Button>(f, b => b.Text == button).PerformClick();

    [Fact]
    public void StartOpensTheLogNamedOnTheCommandLineAndClosingSavesTheSettings()
    {
        var path = Log("start.csv");
        FreshSettings();
        string? title = null;
        Ui.Run(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (form == null || !form.Text.EndsWith("start.csv")) return;
                timer.Stop();
                title = form.Text;
                form.Close();
            };
            timer.Start();
            typeof(MainForm).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { path } });
        });
        Assert.Equal("TN Log Viewer — start.csv", title);
        Assert.Equal(new[] { "RPM" }, AppSettings.Load().LastCheckedY);
    }

    [Fact]
    public void DroppingALogOpensItAndAFailedLoadKeepsTheLogShown()
    {
        var first = Log("first.csv");
        var dropped = Log("dropped.csv", 50);
        var empty = Ui.WriteLog("empty.csv", "");
        Ui.Run(() =>
        {
            using var form = Open(first);
            void Drop(string file) => Ui.Raise(form, "OnDragDrop", new DragEventArgs(
                new DataObject(DataFormats.FileDrop, new[] { file }), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
            Drop(dropped);
            Ui.WaitFor(() => Status(form).Contains("50 rows · 5 columns"), "the dropped log");
            Assert.StartsWith("dropped.csv", Status(form));

            Ui.Dialogs.Clear();
            using (Ui.Answer(DialogResult.OK))
            {
                Drop(empty);
                Ui.WaitFor(() => Ui.Dialogs.Contains("Error"), "the failure message");
            }
            Assert.Contains("50 rows · 5 columns", Status(form));
            Assert.EndsWith("dropped.csv", form.Text);
        });
    }

    [Fact]
    public void ChannelListTicksRpmFiltersAndLeavesOutTheXColumnWhoseChangeKeepsTheZoom()
    {
        var path = Log("channels.csv");
        FreshSettings();
        Ui.Run(() =>
        {
            using var form = Open(path);
            var list = Ui.Find<CheckedListBox>(form);
            Assert.Equal(new[] { "RPM", "MAP", "ECT", "AFR" }, list.Items.Cast<string>());
            Assert.Equal(new[] { "RPM" }, list.CheckedItems.Cast<string>());

            Ui.Find<TextBox>(form).Text = "ma";
            Assert.Equal(new[] { "MAP" }, list.Items.Cast<string>());
            Ui.Find<TextBox>(form).Text = "";

            Click(form, "Zoom +");
            var (min, max) = Ui.ViewX(form);
            Ui.Find<ComboBox>(form).SelectedItem = "MAP";
            Assert.Equal(new[] { "Time", "RPM", "ECT", "AFR" }, list.Items.Cast<string>());
            var (newMin, newMax) = Ui.ViewX(form);
            Assert.Equal(max - min, newMax - newMin, 6);

            Click(form, "Clear all");
            Assert.Empty(list.CheckedItems);
            Ui.WaitFor(() => Plots(form).Count == 0, "the chart to empty");
        });
    }

    [Fact]
    public void StackedPanelsOnePerChannelAndSingleViewWithRpmLeftAndTheRestRight()
    {
        var path = Log("views.csv");
        FreshSettings();
        Ui.Run(() =>
        {
            using var form = Open(path);
            var list = Ui.Find<CheckedListBox>(form);
            list.SetItemChecked(list.Items.IndexOf("MAP"), true);
            Ui.WaitFor(() => Plots(form).Count == 2, "two stacked panels");

            Ui.Find<CheckBox>(form, c => c.Text == "Single view").Checked = true;
            Assert.True(Menu(form, "View", "Single View").Checked);
            var plot = Assert.Single(Plots(form)).Plot;
            var series = plot.GetPlottables<ScottPlot.Plottables.SignalXY>().ToList();
            Assert.Same(plot.Axes.Left, series[0].Axes.YAxis);
            Assert.Same(plot.Axes.Right, series[1].Axes.YAxis);
        });
    }

    [Fact]
    public void DragZoomsToTheRangeUnderTheMouseAndDoubleClickResets()
    {
        var path = Log("drag.csv");
        Ui.Run(() =>
        {
            using var form = Open(path);
            var fp = Plots(form)[0];
            fp.Refresh();
            var area = fp.Plot.LastRender.DataRect;
            int x1 = (int)(area.Left + area.Width / 4), x2 = (int)(area.Left + area.Width * 3 / 4), y = (int)area.VerticalCenter;
            double from = fp.Plot.GetCoordinates(x1, y).X, to = fp.Plot.GetCoordinates(x2, y).X;
            Assert.Equal(19.9 / 4, from, 1);

            Ui.Raise(fp, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x1, y, 0));
            Ui.Raise(fp, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, x2, y, 0));
            Ui.Raise(fp, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x2, y, 0));
            Assert.Equal((from, to), Ui.ViewX(form));

            Ui.Raise(fp, "OnDoubleClick", EventArgs.Empty);
            Assert.Equal((0, 19.9), Ui.ViewX(form));
            Click(form, "Zoom +");
            Assert.Equal(19.9 / 2, Ui.ViewX(form).Max - Ui.ViewX(form).Min, 6);
        });
    }

    [Fact]
    public void RawGridShowsEveryRowCentresTheChartOnASelectedRowAndFollowsTheHover()
    {
        var path = Log("grid.csv");
        FreshSettings();
        Ui.Run(() =>
        {
            using var form = Open(path);
            var grid = Ui.Find<RawGrid>(form);
            Assert.Equal((200, 5), (grid.RowCount, grid.ColumnCount));
            Assert.Equal("1200", grid[1, 10].Value);

            Click(form, "Zoom +");
            grid.CurrentCell = grid[0, 100];              // t = 10.0 s
            var (min, max) = Ui.ViewX(form);
            Assert.Equal(10, (min + max) / 2, 6);

            var fp = Plots(form)[0];
            fp.Refresh();
            var px = fp.Plot.GetPixel(new ScottPlot.Coordinates(12.0, 0));
            Ui.Raise(fp, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, (int)Math.Round(px.X), (int)fp.Plot.LastRender.DataRect.VerticalCenter, 0));
            Assert.Equal(120, grid.SelectedRows[0].Index);
            Assert.Equal((min, max), Ui.ViewX(form));        // the hover does not move the chart back
        });
    }

    [Fact]
    public void ThreeDTableTabShowsTheHeatMapAndAHoveredCellBringsUpItsFirstSample()
    {
        var path = Log("heat.csv");
        FreshSettings();
        Ui.Run(() =>
        {
            using var form = Open(path);
            var tabs = Ui.Find<DarkTabStrip>(form);
            int second = TextRenderer.MeasureText("Standard View", tabs.Font).Width + 60;
            Ui.Raise(tabs, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, second, tabs.Height / 2, 0));
            var page = Ui.Find<Heatmap3DView>(form);
            Assert.True(page.Visible);
            Ui.WaitFor(() => page.Height > 0, "the 3D page");

            var heat = Ui.Find<DataGridView>(page, g => g is not RawGrid);
            Assert.Equal(new[] { "RPM", "MAP", "Time" }, Ui.All(page).OfType<ComboBox>().Take(3).Select(c => (string)c.SelectedItem));
            var cell = heat.GetCellDisplayRectangle(2, 0, false);        // RPM 2000..2500, the highest load row
            Ui.Raise(heat, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, cell.X + 5, cell.Y + 5, 0));
            var raw = Ui.Find<RawGrid>(page);
            int row = raw.SelectedRows[0].Index;
            var table = LogLoader.Load(path);
            // The top of 20 load rows over MAP 30..89 starts at 86.05.
            var first = Enumerable.Range(0, table.RowCount).First(i =>
                table.Value(i, "RPM") >= 2000 && table.Value(i, "RPM") < 2500 && table.Value(i, "MAP") >= 87);
            Assert.Equal(first, row);
        });
    }

    [Fact]
    public void ExportDrawsEveryPanelIntoOneImage()
    {
        var path = Log("export.csv");
        FreshSettings();
        Ui.Run(() =>
        {
            using var form = Open(path);
            var list = Ui.Find<CheckedListBox>(form);
            list.SetItemChecked(list.Items.IndexOf("AFR"), true);
            Ui.WaitFor(() => Plots(form).Count == 2, "two panels");
            using var image = Ui.Find<TimeSeriesView>(form).RenderToBitmap()!;
            var plots = Plots(form);
            Assert.Equal(plots.Max(p => p.Width), image.Width);
            Assert.Equal(plots.Sum(p => p.Height), image.Height);
            Assert.NotEqual(image.GetPixel(5, 5), image.GetPixel(image.Width / 2, plots[0].Height + plots[1].Height / 2));
        });
    }

    [Fact]
    public void CopiedChartImageCanStillBeReadFromTheClipboard()
    {
        var path = Log("copy.csv");
        Ui.Run(() =>
        {
            using var form = Open(path);
            Menu(form, "File", "Copy Chart Image").PerformClick();
            Clipboard.GetImage();
        });
    }

    [Fact]
    public void WatchedFolderOffersANewLogAndOpensItOnYes()
    {
        var path = Log("watch/first.csv");
        Ui.Run(() =>
        {
            using var form = Open(path);
            Assert.EndsWith("Watching: watch", Status(form));
            Ui.Dialogs.Clear();
            using (Ui.Answer(DialogResult.Yes))
            {
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(path)!, "notes.dat"), "x");
                Log("watch/second.csv", 30);
                Ui.WaitFor(() => form.Text.EndsWith("second.csv"), "the new log to open");
            }
            Assert.Equal(new[] { "New file found" }, Ui.Dialogs);

            // A logger that keeps writing past the six-second wait is offered once it stops.
            using (Ui.Answer(DialogResult.Yes))
            {
                using (var live = new StreamWriter(Path.Combine(Path.GetDirectoryName(path)!, "live.csv")))
                {
                    live.Write(Ui.HondaLog(0));
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    Ui.WaitFor(() => { live.WriteLine("1,1000,30,80,14.7"); live.Flush(); return clock.Elapsed.TotalSeconds > 8; }, "the logger");
                }
                Ui.WaitFor(() => form.Text.EndsWith("live.csv"), "the live log to open");
            }

            Ui.Find<StatusStrip>(form).Items[2].PerformClick();
            Assert.EndsWith("Not watching", Status(form));
        });
    }

    [Fact]
    public void OpenRecentOpensALogFromAnEarlierRun()
    {
        var path = Log("recent.csv");
        Ui.Run(() =>
        {
            using (var earlier = Open(path)) earlier.Close();
            using var form = Open(null);
            var item = Menu(form, "File", "Open Recent").DropDownItems[0];
            Assert.Equal("&1  recent.csv", item.Text);
            item.PerformClick();
            Ui.WaitFor(() => form.Text.EndsWith("recent.csv"), "the recent log");
        });
    }

    [Fact]
    public void ViewChoicesChannelsAnd3DChoicesAreKeptAcrossRuns()
    {
        var path = Log("settings.csv");
        FreshSettings();
        Ui.Run(() =>
        {
            using (var before = Open(path))
            {
                Ui.Find<CheckBox>(before, c => c.Text == "Single view").Checked = true;
                Ui.Find<CheckBox>(before, c => c.Text == "Lock Y range").Checked = false;
                var list = Ui.Find<CheckedListBox>(before);
                list.SetItemChecked(list.Items.IndexOf("ECT"), true);
                Ui.Find<ComboBox>(before, c => c.Items.Contains("Mean")).SelectedItem = "Mean";
                Ui.WaitFor(() => true, "the checks to apply");
                before.Close();
            }
            using var after = Open(path);
            Assert.True(Ui.Find<TimeSeriesView>(after).SingleView);
            Assert.False(Ui.Find<TimeSeriesView>(after).LockY);
            Assert.Equal(new[] { "RPM", "ECT" }, Ui.Find<CheckedListBox>(after).CheckedItems.Cast<string>());
            Assert.Equal("Mean", Ui.Find<ComboBox>(after, c => c.Items.Contains("Mean")).SelectedItem);
        });
    }

    [Fact]
    public void HelpShowsTheChartControls()
    {
        Ui.Run(() =>
        {
            using var form = Open(null);
            Ui.Dialogs.Clear();
            using (Ui.Answer(DialogResult.OK)) Menu(form, "Help", "Chart Controls").PerformClick();
            Assert.Equal(new[] { "TN Log Viewer — Controls" }, Ui.Dialogs);
        });
    }
}
