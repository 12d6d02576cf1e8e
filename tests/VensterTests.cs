/*
 * The windows of the net48 build, run with mono on the Xvfb screen from Omgeving: each image must
 * show the real window, which has text in many shades, not a flat colour.
 */
using SkiaSharp;
using Xunit;
using static Connect.Tests.Omgeving;

namespace Connect.Tests;

public class VensterTests
{
    static string Plaatje(string naam) => Path.Combine(Path.GetTempPath(), naam);

    static void IsEchtVenster(string pad)
    {
        using var bitmap = SKBitmap.Decode(pad);
        Assert.True(bitmap.Width > 200 && bitmap.Height > 150, $"{bitmap.Width}x{bitmap.Height}");
        Assert.True(bitmap.Pixels.Distinct().Count() > 20, pad + " is leeg");
    }

    [Fact]
    public void MonoGebruik()
    {
        Assert.Equal(0, Mono("").Code);
        Assert.Equal(1, Mono("xyz").Code);
    }

    [Fact]
    public void TrayMenuAlsPlaatje()
    {
        var pad = Plaatje("menu.png");
        var (code, uit) = Mono($"tray --plaatje {pad} --voorbeeld --update");
        Assert.Equal(0, code);
        Assert.Contains("ID kopiëren | Bijwerken naar versie 0.2.0", uit);
        IsEchtVenster(pad);
        Assert.Contains("weer aanzetten", Mono($"tray --plaatje {pad} --voorbeeld --uit").Uit);
    }

    [Theory]
    [InlineData("wachtwoord-venster")]
    [InlineData("bijwerken-venster")]
    public void VensterAlsPlaatje(string venster)
    {
        var pad = Plaatje(venster + ".png");
        Assert.Equal(0, Mono($"{venster} --plaatje {pad}").Code);
        IsEchtVenster(pad);
    }
}
