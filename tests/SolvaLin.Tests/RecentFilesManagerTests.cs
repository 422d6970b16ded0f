/*
 * Exercises the recent-files list on the UI thread. One manager records eleven logs and re-adds
 * one. A second manager with the same name reads the saved list back into a menu, and the test
 * then opens, prunes and clears entries through that menu.
 */
using Xunit;

namespace SolvaLin.Tests;

/// <summary>The recent-files list's limit, order, persistence and pruning.</summary>
public class RecentFilesManagerTests
{
    [Fact]
    public void KeepsTheTenNewestAcrossRunsPrunesAVanishedFileAndClears()
    {
        var files = Enumerable.Range(1, 11).Select(i => Ui.WriteLog($"r{i}.csv", "a,b\n1,2\n")).ToList();
        Ui.Run(() =>
        {
            var first = new RecentFilesManager("Recent Test");
            foreach (var f in files) first.Add(f);
            // Re-adding r5 moves it to the front. r1 already fell off when the eleventh file was
            // added, so the list reads r5, r11, r10 and on down to r2.
            first.Add(files[4]);

            var menu = new ToolStripMenuItem();
            var opened = new List<string>();
            new RecentFilesManager("Recent Test").Attach(menu, opened.Add);
            var entries = menu.DropDownItems.Cast<ToolStripItem>().Where(i => i.Tag is string).ToList();
            Assert.Equal(10, entries.Count);
            Assert.Equal(new[] { "&1  r5.csv", "&2  r11.csv", "&3  r10.csv" }, entries.Take(3).Select(i => i.Text));
            Assert.Equal("&0  r2.csv", entries[9].Text);

            entries[0].PerformClick();
            Assert.Equal(new[] { files[4] }, opened);

            File.Delete(files[10]);
            Ui.Dialogs.Clear();
            // r11 no longer exists, so clicking it raises the Open Recent dialog and drops the
            // entry.
            using (Ui.Answer(DialogResult.OK)) menu.DropDownItems[1].PerformClick();
            Assert.Equal(new[] { "Open Recent" }, Ui.Dialogs);
            Assert.Equal(9, menu.DropDownItems.Cast<ToolStripItem>().Count(i => i.Tag is string));

            menu.DropDownItems.Cast<ToolStripItem>().Last().PerformClick();
            Assert.Equal("(Empty)", Assert.Single(menu.DropDownItems.Cast<ToolStripItem>()).Text);
        });
    }
}
