/*
 * The rules the jobs rest on, in-process: reading IDs, comparing versions, scaling and coding
 * frames.
 */
using Connect.Host;
using Connect.Kern;
using Xunit;

namespace Connect.Tests;

/// <summary>
/// In-process tests for ID formatting, version comparison, image shrinking and frame coding.
/// Version parts are compared as numbers, so 0.10.0 is newer than 0.9.0, and equal versions are not
/// newer.
/// </summary>
public class RegelTests
{
    [Fact]
    public void IdInGroepenVanDrie() => Assert.Equal("123 456 789", RelayClient.NetteId("123456789"));

    [Theory]
    [InlineData("0.10.0", "0.9.0", true)]
    [InlineData("0.1.0", "0.1.0", false)]
    [InlineData("0.1.0", "0.2.0", false)]
    public void VersiesAlsGetallen(string a, string b, bool nieuwer) => Assert.Equal(nieuwer, Updates.IsNieuwer(a, b));

    /// <summary>
    /// Builds a b by h image with every byte set to grijs; the indexing below reads Pixels as four
    /// bytes per pixel.
    /// </summary>
    static Beeld Vlak(int b, int h, byte grijs)
    {
        var beeld = new Beeld();
        beeld.Maat(b, h);
        Array.Fill(beeld.Pixels, grijs);
        return beeld;
    }

    [Fact]
    public void VerkleinMiddeltEnLaatKleinStaan()
    {
        var bron = Vlak(4, 2, 0);
        for (var i = 0; i < 4; i++) bron.Pixels[i] = 200; // linksboven
        // A 4x2 image fitted into 2x2 keeps its aspect and becomes 2x1. Its first pixel averages
        // one 200 pixel and three 0 pixels, which gives 50.
        var klein = Beeld.Verklein(bron, 2, 2, new Beeld());
        Assert.Equal((2, 1), (klein.B, klein.H));
        Assert.Equal(50, klein.Pixels[0]);
        Assert.Equal(0, klein.Pixels[4]);

        var zelfde = Beeld.Verklein(bron, 1900, 1000, new Beeld());
        Assert.Equal(bron.Pixels, zelfde.Pixels);
    }

    /// <summary>
    /// Reads the first six big-endian 16-bit header values.
    /// </summary>
    static int[] Kop(byte[] data) => Enumerable.Range(0, 6).Select(k => data[k * 2] << 8 | data[k * 2 + 1]).ToArray();

    [Fact]
    public void CoderStuurtAlleenWatVeranderde()
    {
        var coder = new Coder();
        var beeld = Vlak(64, 48, 80);
        Assert.Equal([0, 0, 64, 48, 64, 48], Kop(coder.Maak(beeld, 0)));
        Assert.Null(coder.Maak(beeld, 1));

        beeld.Pixels[(10 * 64 + 20) * 4] = 255;
        // Pixel byte (10*64+20)*4 is x 20, y 10, so only that 1x1 area is sent.
        Assert.Equal([20, 10, 1, 1, 64, 48], Kop(coder.Maak(beeld, 2)));

        coder.Vergeet();
        Assert.Equal(64, Kop(coder.Maak(beeld, 3))[2]);
        Assert.Equal(64, Kop(coder.Maak(beeld, 50))[2]);
    }
}
