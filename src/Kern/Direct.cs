/*
 * One session with a viewer: the screen is captured, scaled and encoded through Connect.Host and
 * sent over the session's own relay connection until the viewer leaves. Each session leaves one
 * line in the connection log.
 */
using Connect.Host;

namespace Connect.Kern;

public static class Direct
{
    /// <summary>Pad van verbindingen.log; leeg: niets bijhouden.</summary>
    public static string LogPad { get; set; } = "";

    internal static void Log(string regel)
    {
        if (LogPad == "") return;
        try { File.AppendAllText(LogPad, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {regel}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>Beelden sturen tot de kijker de verbinding sluit of de agent stopt.</summary>
    internal static async Task StuurAsync(RelayClient verbinding, CancellationToken stop)
    {
        using var desktop = Bureaublad.Maak();
        var scherm = desktop.Schermen()[0];
        Beeld beeld = new(), klein = new();
        var coder = new Coder();
        // De kijker stuurt niets: een gelezen einde betekent dat hij weg is.
        var weg = verbinding.Stroom.ReadAsync(new byte[1], 0, 1);
        for (var i = 0; !stop.IsCancellationRequested && !weg.IsCompleted; i++)
        {
            desktop.Pak(scherm, beeld);
            var data = coder.Maak(Beeld.Verklein(beeld, 1900, 1000, klein), i);
            if (data != null) await verbinding.SchrijfBeeldAsync(data);
            await Task.WhenAny(weg, Task.Delay(100, stop));
        }
    }
}
