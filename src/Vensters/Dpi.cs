/*
 * The DPI members that src/Dialoog.cs and src/Agent/Tray.cs call and that Mono's Windows Forms
 * lacks (Control.LogicalToDeviceUnits, DeviceDpi, Form.DpiChanged, Application.SetHighDpiMode).
 * In namespace Connect, Form here comes before System.Windows.Forms.Form, so the windows reach
 * these members instead; they scale by the screen's DPI, which does not change while they run.
 * Mono's DrawToBitmap paints only the form itself, so outside Windows Form draws its controls too.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Connect;

internal static class Dpi
{
    /// <summary>De DPI van het scherm, eenmaal gemeten.</summary>
    public static readonly int Scherm = Meet();

    static int Meet()
    {
        try
        {
            using var g = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(g.DpiX);
        }
        catch { return 96; }
    }

    /// <summary>96-dpi-eenheden naar pixels: 24 wordt 36 bij 144 dpi.</summary>
    public static int Schaal(int waarde) => (int)Math.Round(waarde * Scherm / 96.0);
}

public class Form : System.Windows.Forms.Form
{
    public new int DeviceDpi => Dpi.Scherm;
    public new int LogicalToDeviceUnits(int waarde) => Dpi.Schaal(waarde);
    /// <summary>Het scherm wisselt hier niet van DPI, dus dit gebeurt niet.</summary>
    public new event EventHandler<DpiChangedEventArgs> DpiChanged;

    public new void DrawToBitmap(Bitmap bitmap, Rectangle doel)
    {
        if (OperatingSystem.IsWindows()) { base.DrawToBitmap(bitmap, doel); return; }
        using var g = Graphics.FromImage(bitmap);
        int rand = (Width - ClientSize.Width) / 2;
        Teken(this, ClientSize, g, new Point(doel.X + rand, doel.Y + Height - ClientSize.Height - rand));
    }

    /// <summary>Het element zelf en daarna zijn kinderen, het onderste eerst.</summary>
    void Teken(Control element, Size maat, Graphics g, Point plek)
    {
        if (maat.Width <= 0 || maat.Height <= 0) return;
        using (var beeld = new Bitmap(maat.Width, maat.Height))
        {
            using (var eigen = Graphics.FromImage(beeld))
            {
                var verf = new PaintEventArgs(eigen, new Rectangle(Point.Empty, maat));
                InvokePaintBackground(element, verf);
                InvokePaint(element, verf);
            }
            g.DrawImage(beeld, plek);
        }
        for (var i = element.Controls.Count - 1; i >= 0; i--)
            if (element.Controls[i] is { Visible: true } kind)
                Teken(kind, kind.Size, g, new Point(plek.X + kind.Left, plek.Y + kind.Top));
    }
}

public sealed class DpiChangedEventArgs : EventArgs;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class HogeDpi
{
    extension(Application)
    {
        /// <summary>Zonder eigen DPI-stand: de vensters schalen zelf naar Dpi.Scherm.</summary>
        public static bool SetHighDpiMode(HighDpiMode stand) => false;
    }
}
