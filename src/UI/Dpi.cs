global using static SolvaLin.UI.Dpi;

namespace SolvaLin.UI;

/// <summary>
/// LogicalToDeviceUnits for code outside a control (Theme) and for Mono, whose Windows Forms
/// lacks Control.LogicalToDeviceUnits. Inside a control the inherited method wins where it exists.
/// </summary>
internal static class Dpi
{
    private static readonly float Scale = ReadScale();

    public static int LogicalToDeviceUnits(int value) => (int)Math.Round(value * Scale);

    private static float ReadScale()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX / 96f;
    }
}
