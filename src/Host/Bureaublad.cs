/*
 * Captures the desktop: on Linux the X display that DISPLAY names (through libX11), on Windows
 * the primary screen through GDI. Without a display Maak fails with BeeldschermFout.
 */
using System.Runtime.InteropServices;

namespace Connect.Host;

/// <summary>Eén scherm van het bureaublad, in pixels.</summary>
public sealed record Scherm(int X, int Y, int B, int H);

/// <summary>Er is geen bureaublad om te pakken.</summary>
public sealed class BeeldschermFout(string bericht) : Exception(bericht);

/// <summary>
/// Common face of the two capturers: Maak picks one by operating system, Schermen gives the areas
/// that can be captured, and Pak fills a Beeld with one of them. Pak resizes the Beeld through
/// Beeld.Maat, so a caller can pass the same Beeld every frame.
/// </summary>
public abstract class Bureaublad : IDisposable
{
    /// <summary>Waar de meldingen over het pakken heen gaan.</summary>
    public static Action<string> Log = _ => { };

    /// <summary>
    /// Every system other than Windows gets the X capturer, so a missing display surfaces as
    /// BeeldschermFout from its constructor.
    /// </summary>
    public static Bureaublad Maak() => OperatingSystem.IsWindows() ? new WindowsBureaublad() : new XBureaublad();

    public abstract Scherm[] Schermen();
    /// <summary>
    /// Afterwards beeld holds scherm.B × scherm.H pixels, top row first, four bytes per pixel.
    /// </summary>
    public abstract void Pak(Scherm scherm, Beeld beeld);
    public virtual void Dispose() { }
}

/// <summary>
/// Keeps one X display connection open from construction until Dispose, and every Pak reads the
/// root window through it.
/// </summary>
sealed class XBureaublad : Bureaublad
{
    const string X11 = "libX11.so.6";
    [DllImport(X11)] static extern IntPtr XOpenDisplay(string naam);
    [DllImport(X11)] static extern int XCloseDisplay(IntPtr display);
    [DllImport(X11)] static extern int XDefaultScreen(IntPtr display);
    [DllImport(X11)] static extern IntPtr XDefaultRootWindow(IntPtr display);
    [DllImport(X11)] static extern int XDisplayWidth(IntPtr display, int scherm);
    [DllImport(X11)] static extern int XDisplayHeight(IntPtr display, int scherm);
    [DllImport(X11)] static extern IntPtr XGetImage(IntPtr display, IntPtr venster, int x, int y, uint b, uint h, UIntPtr vlakken, int vorm);
    [DllImport(X11)] static extern int XDestroyImage(IntPtr beeld);

    /// <summary>Het begin van XImage, tot en met bits_per_pixel.</summary>
    [StructLayout(LayoutKind.Sequential)]
    struct XImage
    {
        /// <summary>
        /// The fields must follow the C layout of XImage in order and size up to bits_per_pixel,
        /// because PtrToStructure reads only this leading part.
        /// </summary>
        public int width, height, xoffset, format;
        public IntPtr data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
    }

    readonly IntPtr _display;

    public XBureaublad()
    {
        // De systemd-dienst krijgt geen DISPLAY mee: dan het eerste scherm waarvan de X-server een socket heeft.
        var naam = Environment.GetEnvironmentVariable("DISPLAY") ?? (Directory.Exists("/tmp/.X11-unix")
            ? Directory.GetFiles("/tmp/.X11-unix", "X*").Select(f => ":" + Path.GetFileName(f)[1..]).OrderBy(f => f).FirstOrDefault() : null);
        if (string.IsNullOrEmpty(naam)) throw new BeeldschermFout("Geen beeldscherm: DISPLAY is niet gezet en er draait geen X-server (start onder X, of met xvfb-run).");
        // The first call into libX11 is where a missing library shows up, so this call is the one
        // that is wrapped.
        try { _display = XOpenDisplay(naam); }
        catch (DllNotFoundException) { throw new BeeldschermFout("libX11 ontbreekt: sudo apt install libx11-6"); }
        if (_display == IntPtr.Zero) throw new BeeldschermFout("Beeldscherm " + naam + " is niet te openen.");
        Log("Bureaublad: X-beeldscherm " + naam);
    }

    public override Scherm[] Schermen()
    {
        // Only the default screen is offered, whole, at origin 0,0.
        var nr = XDefaultScreen(_display);
        return [new Scherm(0, 0, XDisplayWidth(_display, nr), XDisplayHeight(_display, nr))];
    }

    public override void Pak(Scherm scherm, Beeld beeld)
    {
        // ZPixmap (2) met alle bitvlakken: bij 24 bits diepte 32 bits per pixel, blauw eerst.
        var ruw = XGetImage(_display, XDefaultRootWindow(_display), scherm.X, scherm.Y, (uint)scherm.B, (uint)scherm.H, new UIntPtr(ulong.MaxValue), 2);
        // Zero means X returned no image for the requested area.
        if (ruw == IntPtr.Zero) throw new BeeldschermFout("Het scherm is niet te pakken.");
        // XDestroyImage in finally frees the image even when the depth check throws.
        try
        {
            var x = Marshal.PtrToStructure<XImage>(ruw);
            if (x.bits_per_pixel != 32) throw new BeeldschermFout($"Kleurdiepte {x.depth} ({x.bits_per_pixel} bits per pixel) wordt niet ondersteund.");
            beeld.Maat(scherm.B, scherm.H);
            // Rows are copied one at a time with bytes_per_line as the source stride, so any bytes
            // past width × 4 at the end of an X row are skipped.
            for (var y = 0; y < scherm.H; y++)
                Marshal.Copy(x.data + y * x.bytes_per_line, beeld.Pixels, y * scherm.B * 4, scherm.B * 4);
        }
        finally { XDestroyImage(ruw); }
    }

    /// <summary>
    /// After this the display handle is closed and Pak must not be called again.
    /// </summary>
    public override void Dispose() => XCloseDisplay(_display);
}

/// <summary>
/// Each Pak creates and frees its own GDI objects, so no handles live between calls.
/// </summary>
sealed class WindowsBureaublad : Bureaublad
{
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr venster);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr venster, IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int b, int h);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr ding);
    [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr doel, int x, int y, int b, int h, IntPtr bron, int bx, int by, uint bewerking);
    [DllImport("gdi32.dll")] static extern int GetDIBits(IntPtr dc, IntPtr bitmap, uint start, uint regels, byte[] bits, ref BitmapInfoHeader info, uint gebruik);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr ding);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);

    [StructLayout(LayoutKind.Sequential)]
    struct BitmapInfoHeader
    {
        /// <summary>
        /// 4+4+4+2+2 plus six ints of 4 bytes gives the 40 that Pak puts in biSize.
        /// </summary>
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    /// <summary>
    /// Indexes 0 and 1 ask for the primary screen's width and height in pixels.
    /// </summary>
    public override Scherm[] Schermen() => [new Scherm(0, 0, GetSystemMetrics(0), GetSystemMetrics(1))];

    public override void Pak(Scherm scherm, Beeld beeld)
    {
        // Sized first, so GetDIBits can write straight into beeld.Pixels, which must hold B × H ×
        // 4 bytes.
        beeld.Maat(scherm.B, scherm.H);
        // A null window gives the device context of the whole screen.
        var bron = GetDC(IntPtr.Zero);
        var dc = CreateCompatibleDC(bron);
        // The bitmap is made compatible with the screen DC rather than the memory DC, so it gets
        // the screen's colour format.
        var bitmap = CreateCompatibleBitmap(bron, scherm.B, scherm.H);
        try
        {
            // Selecting the bitmap into dc makes BitBlt draw into it.
            SelectObject(dc, bitmap);
            // SRCCOPY | CAPTUREBLT: ook vensters die over andere heen liggen.
            BitBlt(dc, 0, 0, scherm.B, scherm.H, bron, scherm.X, scherm.Y, 0x00CC0020 | 0x40000000);
            // Negatieve hoogte: de bovenste regel eerst, 32 bits per pixel zoals Beeld.
            var info = new BitmapInfoHeader { biSize = 40, biWidth = scherm.B, biHeight = -scherm.H, biPlanes = 1, biBitCount = 32 };
            // Compression 0 and usage 0 ask for plain RGB values; 32-bit rows need no padding, so
            // the result lands in Beeld's layout.
            GetDIBits(dc, bitmap, 0, (uint)scherm.H, beeld.Pixels, ref info, 0);
        }
        finally
        {
            // Objects are freed in reverse order of creation, and the screen DC from GetDC goes
            // back through ReleaseDC rather than DeleteDC.
            DeleteObject(bitmap);
            DeleteDC(dc);
            ReleaseDC(IntPtr.Zero, bron);
        }
    }
}
