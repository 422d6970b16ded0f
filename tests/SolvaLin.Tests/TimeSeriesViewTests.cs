/*
 * Checks the chart's X clamping and Y fitting against a 200-row log whose Time runs from 0.0 to
 * 19.9 s and whose RPM rises from 1000 to 4980 in steps of 20; each test builds its chart through
 * the shared helper on the UI thread.
 */
using ScottPlot.WinForms;
using SolvaLin.Data;
using SolvaLin.UI;
using Xunit;

namespace SolvaLin.Tests;

/// <summary>The chart's view clamps and its Y fitting.</summary>
public class TimeSeriesViewTests
{
    private static TimeSeriesView Chart(LogTable table)
    {
        var chart = new TimeSeriesView { Size = new Size(800, 400) };
        chart.SetData(table, "Time", new[] { "RPM" });
        return chart;
    }

    [Fact]
    public void ZoomStopsAtFourSamplesPanStopsAtTheEndsAndZoomOutSnapsToTheWholeLog()
    {
        var table = LogLoader.Load(Ui.WriteLog("view.csv", Ui.HondaLog(200)));
        Ui.Run(() =>
        {
            using var chart = Chart(table);
            // A near-zero factor is clamped to four samples, 19.9 / 200 × 4 = 0.398 s, still
            // centred on 10.
            chart.ZoomAround(10, 1e-9);
            var (min, max) = Ui.ViewX(chart);
            Assert.Equal(19.9 / 200 * 4, max - min, 6);
            Assert.Equal(10, (min + max) / 2, 6);

            chart.ZoomAround(double.NaN, 1000);   // wider than the log
            Assert.Equal((0, 19.9), Ui.ViewX(chart));

            chart.ZoomAround(5, 0.25);
            // Panning right past the end stops with the right edge at 19.9 and keeps the 4.975 s
            // width.
            chart.PanBy(10);
            (min, max) = Ui.ViewX(chart);
            Assert.Equal(19.9, max, 6);
            Assert.Equal(19.9 / 4, max - min, 6);
        });
    }

    [Fact]
    public void LockYFitsTheWholeLogAndUnlockedFitsTheVisibleWindow()
    {
        var table = LogLoader.Load(Ui.WriteLog("lock.csv", Ui.HondaLog(200)));
        Ui.Run(() =>
        {
            using var chart = Chart(table);
            var plot = Ui.Find<FormsPlot>(chart).Plot;
            chart.ZoomAround(0, 0.1);             // the first 2 s: RPM 1000..1400
            var locked = plot.Axes.GetLimits();
            Assert.True(locked.Bottom < 1000 && locked.Top > 4980);

            // Unlocked, Y refits to the visible first 2 s, where RPM spans 1000 to 1380, plus a
            // margin.
            chart.LockY = false;
            var visible = plot.Axes.GetLimits();
            Assert.True(visible.Bottom < 1000 && visible.Bottom > 900);
            Assert.True(visible.Top > 1380 && visible.Top < 1500);
        });
    }
}
