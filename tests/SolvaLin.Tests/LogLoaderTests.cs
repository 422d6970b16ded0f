using System.Text;
using SolvaLin.Data;
using Xunit;

namespace SolvaLin.Tests;

/// <summary>Format detection, header clean-up, the units row and number parsing.</summary>
public class LogLoaderTests
{
    [Fact]
    public void VcmScannerHeadersLoseTheirPipeSuffixAndRepeatsAreNumbered()
    {
        var t = LogLoader.Load(Ui.WriteLog("vcm.csv",
            "Time|s,Engine RPM|rpm,Boost|psi,Boost|kPa,\n0.0,1000,1.5,10,\n0.1,1010,1.6,11,\n"));
        Assert.Equal(new[] { "Time", "Engine RPM", "Boost", "Boost (2)" }, t.Columns);
        Assert.Equal(2, t.RowCount);
        Assert.Equal(1010, t.Value(1, "Engine RPM"));
        Assert.Equal("Engine RPM", t.FindRpmColumn());
    }

    [Fact]
    public void HondaLogSkipsThePreambleTheUnitsRowAndTextLines()
    {
        var text = Ui.HondaLog(3) + "-- logging paused --\n";
        var t = LogLoader.Load(Ui.WriteLog("honda.csv", text));
        Assert.Equal(new[] { "Time", "RPM", "MAP", "ECT", "AFR" }, t.Columns);
        Assert.Equal(3, t.RowCount);
        Assert.Equal("1000", t.Text(0, 1));
        Assert.All(t.Columns, c => Assert.True(t.IsNumeric(c)));
        Assert.Equal("Time", t.TimeColumn);
    }

    [Fact]
    public void ExcelSepLineNamesTheDelimiterAndLatin1DecodesWithDecimalCommas()
    {
        var t = LogLoader.Load(Ui.WriteLog("sep.txt",
            "sep=;\nZeit;Drehzahl;Temp °C\n0;800;20,5\n1;820;21,5\n", Encoding.GetEncoding(28591)));
        Assert.Equal(new[] { "Zeit", "Drehzahl", "Temp °C" }, t.Columns);
        Assert.Equal(21.5, t.Value(1, "Temp °C"));
        Assert.Equal("Zeit", t.TimeColumn);
    }

    [Fact]
    public void GenericCsvFindsTabsAndNamesBlankOrRepeatedHeaders()
    {
        var t = LogLoader.Load(Ui.WriteLog("tabs.tsv", "Speed\t\tSpeed\nfast\t2\t3\nslow\t5\t6\n"));
        Assert.Equal(new[] { "Speed", "Column2", "Speed_1" }, t.Columns);
        Assert.False(t.IsNumeric("Speed"));
        Assert.Equal(new[] { "Column2", "Speed_1" }, t.NumericColumns());
    }

    [Fact]
    public void ChannelDataLoggerTakesTheOffsetLineAsHeader()
    {
        var t = LogLoader.Load(Ui.WriteLog("channels.csv",
            "[Channel Information]\nOffset,RPM,Load\n[Channel Data]\n0,900,20\n1,950,25\n"));
        Assert.Equal(new[] { "Offset", "RPM", "Load" }, t.Columns);
        Assert.Equal(2, t.RowCount);
        Assert.Equal(25, t.Value(1, "Load"));
    }

    [Fact]
    public void TimeInMillisecondsIsShownInSeconds()
    {
        var t = LogLoader.Load(Ui.WriteLog("ms.csv", "Time ms,RPM\n0,900\n2500,950\n"));
        Assert.Equal(new[] { 0, 2.5 }, t.TimeSeconds);
    }

    [Fact]
    public void AnEmptyFileIsRefused()
    {
        Assert.Throws<InvalidDataException>(() => LogLoader.Load(Ui.WriteLog("empty.csv", "")));
        Assert.Throws<InvalidDataException>(() => LogLoader.Load(Ui.WriteLog("blank.csv", "\r\n\r\n")));
    }

    [Fact]
    public void LooseNumbersAndCleanFields()
    {
        Assert.True(LogTable.TryParseLooseDouble("1,5", out var comma) && comma == 1.5);
        Assert.True(LogTable.TryParseLooseDouble("1.5e3", out var exp) && exp == 1500);
        Assert.False(LogTable.TryParseLooseDouble("n/a", out var none));
        Assert.True(double.IsNaN(none));
        Assert.Equal("say \"hi\"", LogLoader.CleanField(" \"say \"\"hi\"\"\" "));
        Assert.Equal("Temp °C", LogLoader.CleanField("Temp Â°C"));
        Assert.Equal(new[] { "a", "b,c", "" }, LogLoader.SplitLine("a,\"b,c\",", ','));
    }
}
