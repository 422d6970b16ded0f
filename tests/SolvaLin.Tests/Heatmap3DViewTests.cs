using SolvaLin.Data;
using SolvaLin.UI;
using Xunit;

namespace SolvaLin.Tests;

/// <summary>The 3D table's RPM and load binning and its aggregates.</summary>
public class Heatmap3DViewTests
{
    private static string[][] Cells(DataGridView heat) =>
        Enumerable.Range(0, heat.RowCount)
            .Select(r => Enumerable.Range(0, heat.ColumnCount).Select(c => (string)heat[c, r].Value ?? "").ToArray())
            .ToArray();

    [Fact]
    public void SamplesAreBinnedByRpmStepAndLoadRowsWithTheChosenAggregate()
    {
        var table = LogLoader.Load(Ui.WriteLog("heat.csv",
            "RPM,Load,V\n1000,20,5\n1200,20,7\n1600,60,3\n2600,100,9\n"));
        Ui.Run(() =>
        {
            using var view = new Heatmap3DView(new AppSettings { Table3DLoadRows = 2 });
            view.SetTable(table);
            var heat = Ui.Find<DataGridView>(view, g => g is not RawGrid);

            // Four 500 rpm columns from 1000; the top load bin (60..100, holding the maximum) first.
            Assert.Equal(4, heat.ColumnCount);
            Assert.Equal(new[] { "80", "40" }, heat.Rows.Cast<DataGridViewRow>().Select(r => (string)r.HeaderCell.Value));
            Assert.Equal(new[] { new[] { "", "3", "", "9" }, new[] { "7", "", "", "" } }, Cells(heat));

            var show = Ui.Find<ComboBox>(view, c => c.Items.Contains("Mean"));
            show.SelectedItem = "Mean";
            Assert.Equal("6", Cells(heat)[1][0]);
            show.SelectedItem = "Count";
            Assert.Equal("2", Cells(heat)[1][0]);
            show.SelectedItem = "Min";
            Assert.Equal("5", Cells(heat)[1][0]);
        });
    }

    [Fact]
    public void EmptyLoadRowsAreDroppedAndAFlatLoadGivesOneRow()
    {
        var gap = LogLoader.Load(Ui.WriteLog("gap.csv", "RPM,MAP,V\n1000,0,1\n1000,100,2\n"));
        var flat = LogLoader.Load(Ui.WriteLog("flat.csv", "RPM,MAP,V\n1000,50,1\n3000,50,2\n"));
        Ui.Run(() =>
        {
            using var view = new Heatmap3DView(new AppSettings { Table3DLoadRows = 10 });
            var heat = Ui.Find<DataGridView>(view, g => g is not RawGrid);
            view.SetTable(gap);
            Assert.Equal(2, heat.RowCount);
            view.SetTable(flat);
            Assert.Equal(1, heat.RowCount);
            Assert.Equal(new[] { "1", "", "", "", "2" }, Cells(heat)[0]);
        });
    }
}
