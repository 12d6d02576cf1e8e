/*
 * Encodes frames for the viewer: only the rectangle that changed since the previous frame, as
 * JPEG through SkiaSharp, behind a header of six big-endian 16-bit numbers (x, y, width and height
 * of the rectangle, then width and height of the whole frame). An unchanged frame gives null.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace Connect.Host;

public sealed class Coder
{
    /// <summary>Om de zoveel beelden toch het hele beeld, zodat een gemist stuk vanzelf herstelt.</summary>
    const int HeelElke = 50;
    byte[] _vorige;
    int _vorigeB, _vorigeH;

    /// <summary>Het volgende beeld wordt heel gecodeerd.</summary>
    public void Vergeet() => _vorige = null;

    public byte[] Maak(Beeld beeld, int i)
    {
        int x0 = 0, y0 = 0, x1 = beeld.B, y1 = beeld.H;
        if (_vorige != null && _vorigeB == beeld.B && _vorigeH == beeld.H && i % HeelElke != 0)
        {
            // Het kleinste rechthoek om alle gewijzigde pixels.
            x0 = beeld.B; y0 = beeld.H; x1 = y1 = 0;
            for (var y = 0; y < beeld.H; y++)
                for (var x = 0; x < beeld.B; x++)
                {
                    var p = (y * beeld.B + x) * 4;
                    if (_vorige[p] == beeld.Pixels[p] && _vorige[p + 1] == beeld.Pixels[p + 1] && _vorige[p + 2] == beeld.Pixels[p + 2]) continue;
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x + 1);
                    y0 = Math.Min(y0, y); y1 = Math.Max(y1, y + 1);
                }
            if (x1 == 0) return null;
        }
        _vorige = (byte[])beeld.Pixels.Clone();
        _vorigeB = beeld.B;
        _vorigeH = beeld.H;

        int b = x1 - x0, h = y1 - y0;
        using var bitmap = new SKBitmap(new SKImageInfo(b, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        for (var y = 0; y < h; y++)
            Marshal.Copy(beeld.Pixels, ((y0 + y) * beeld.B + x0) * 4, bitmap.GetPixels() + y * bitmap.RowBytes, b * 4);
        using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 70);
        var kop = new[] { x0, y0, b, h, beeld.B, beeld.H };
        var uit = new byte[kop.Length * 2 + jpeg.Size];
        for (var k = 0; k < kop.Length; k++) { uit[k * 2] = (byte)(kop[k] >> 8); uit[k * 2 + 1] = (byte)kop[k]; }
        Marshal.Copy(jpeg.Data, uit, kop.Length * 2, (int)jpeg.Size);
        return uit;
    }
}
