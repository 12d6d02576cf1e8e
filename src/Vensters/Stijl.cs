/*
 * Colours and fonts of the windows, taken from the palette that Theme sets, and Theme's title bar
 * colouring, which only Windows offers.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace Connect;

public static class Stijl
{
    public static Color Achter => Theme.Palet.Window;
    public static Color Tekst => Theme.Palet.Text;
    public static Color Sub => Theme.Palet.SubText;
    public static Color Fout => Theme.Palet.Error;
    public static Color Zwak => Theme.Palet.Border;
    public static Color Online => Theme.Palet.Dark ? Color.FromArgb(0x4C, 0xC2, 0x6A) : Color.FromArgb(0x10, 0x7C, 0x10);
    public static Color Waarschuwing => Theme.Palet.Dark ? Color.FromArgb(0xFC, 0xC2, 0x3D) : Color.FromArgb(0x9D, 0x5D, 0x00);

    public const string Titel = "Segoe UI Variable Display";
    public const string Gewoon = "Segoe UI";
    public const string Halfvet = "Segoe UI Semibold";
    public const string Pictogrammen = "Segoe Fluent Icons";

    public static Font Letter(float grootte, bool vet = false) => new(Gewoon, grootte, vet ? FontStyle.Bold : FontStyle.Regular);
}

public static class Theme
{
    static readonly Palette Licht = new(false, Color.FromArgb(0xF3, 0xF3, 0xF3), Color.White, Color.FromArgb(0xFB, 0xFB, 0xFB),
        Color.FromArgb(0x1A, 0x1A, 0x1A), Color.FromArgb(0x5F, 0x5F, 0x5F), Color.FromArgb(0xD1, 0xD1, 0xD1), Color.FromArgb(0x00, 0x5F, 0xB8),
        Color.FromArgb(0xE8, 0xE8, 0xE8), Color.FromArgb(0xDC, 0xDC, 0xDC), Color.FromArgb(0xCC, 0xE4, 0xF7), Color.FromArgb(0xE5, 0xE5, 0xE5),
        Color.FromArgb(0xC4, 0x2B, 0x1C));
    static readonly Palette Donker = new(true, Color.FromArgb(0x20, 0x20, 0x20), Color.FromArgb(0x2B, 0x2B, 0x2B), Color.FromArgb(0x32, 0x32, 0x32),
        Color.White, Color.FromArgb(0xC5, 0xC5, 0xC5), Color.FromArgb(0x45, 0x45, 0x45), Color.FromArgb(0x60, 0xCD, 0xFF),
        Color.FromArgb(0x3A, 0x3A, 0x3A), Color.FromArgb(0x2F, 0x2F, 0x2F), Color.FromArgb(0x1F, 0x4E, 0x79), Color.FromArgb(0x3A, 0x3A, 0x3A),
        Color.FromArgb(0xFF, 0x99, 0xA4));

    public static Palette Palet { get; private set; } = Licht;

    /// <summary>"donker" kiest het donkere palet, al het andere het lichte.</summary>
    public static void Set(string naam) => Palet = naam == "donker" ? Donker : Licht;

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr venster, int kenmerk, ref int waarde, int grootte);

    /// <summary>Een donkere titelbalk bij het donkere palet (Windows 10 en nieuwer).</summary>
    public static void DonkereTitel(System.Windows.Forms.Form form)
    {
        if (!OperatingSystem.IsWindows()) return;
        int aan = Palet.Dark ? 1 : 0;
        DwmSetWindowAttribute(form.Handle, 20, ref aan, 4); // DWMWA_USE_IMMERSIVE_DARK_MODE
    }

    /// <summary>Achtergrond en tekst van de titelbalk (Windows 11).</summary>
    public static void TitelKleur(System.Windows.Forms.Form form, Color achter, Color tekst)
    {
        if (!OperatingSystem.IsWindows()) return;
        int kleur = ColorTranslator.ToWin32(achter);
        DwmSetWindowAttribute(form.Handle, 35, ref kleur, 4); // DWMWA_CAPTION_COLOR
        kleur = ColorTranslator.ToWin32(tekst);
        DwmSetWindowAttribute(form.Handle, 36, ref kleur, 4); // DWMWA_TEXT_COLOR
    }
}
