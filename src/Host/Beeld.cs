/*
 * A reusable buffer of 32-bit pixels (blue, green, red, unused) and the scaling that fits a frame
 * within a maximum size while keeping its aspect ratio.
 */
namespace Connect.Host;

public sealed class Beeld
{
    public int B { get; private set; }
    public int H { get; private set; }
    /// <summary>B × H × 4 bytes, regel na regel.</summary>
    public byte[] Pixels { get; private set; } = [];

    /// <summary>Herbruikt de buffer als de maat gelijk blijft.</summary>
    public void Maat(int b, int h)
    {
        if (b == B && h == H) return;
        B = b;
        H = h;
        Pixels = new byte[b * h * 4];
    }

    /// <summary>
    /// Verkleint naar binnen maxB × maxH met dezelfde verhouding, elk doelpixel het gemiddelde
    /// van de bronpixels eronder: 2560×1440 in 1900×1000 wordt 1778×1000. Past het al, dan komt
    /// het beeld ongewijzigd in doel.
    /// </summary>
    public static Beeld Verklein(Beeld bron, int maxB, int maxH, Beeld doel)
    {
        var factor = Math.Min(1, Math.Min((double)maxB / bron.B, (double)maxH / bron.H));
        int b = Math.Max(1, (int)Math.Round(bron.B * factor)), h = Math.Max(1, (int)Math.Round(bron.H * factor));
        doel.Maat(b, h);
        if (b == bron.B && h == bron.H)
        {
            Buffer.BlockCopy(bron.Pixels, 0, doel.Pixels, 0, bron.Pixels.Length);
            return doel;
        }
        for (var y = 0; y < h; y++)
        {
            int y0 = y * bron.H / h, y1 = Math.Max(y0 + 1, (y + 1) * bron.H / h);
            for (var x = 0; x < b; x++)
            {
                int x0 = x * bron.B / b, x1 = Math.Max(x0 + 1, (x + 1) * bron.B / b);
                int blauw = 0, groen = 0, rood = 0;
                for (var by = y0; by < y1; by++)
                    for (int i = (by * bron.B + x0) * 4, eind = (by * bron.B + x1) * 4; i < eind; i += 4)
                    {
                        blauw += bron.Pixels[i];
                        groen += bron.Pixels[i + 1];
                        rood += bron.Pixels[i + 2];
                    }
                int aantal = (y1 - y0) * (x1 - x0), d = (y * b + x) * 4;
                doel.Pixels[d] = (byte)(blauw / aantal);
                doel.Pixels[d + 1] = (byte)(groen / aantal);
                doel.Pixels[d + 2] = (byte)(rood / aantal);
                doel.Pixels[d + 3] = 255;
            }
        }
        return doel;
    }
}
