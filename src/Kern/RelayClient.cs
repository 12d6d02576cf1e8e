/*
 * One TCP connection to the relay. Messages are JSON objects of one line each; after a session's
 * first line the connection carries frames (a 4-byte big-endian length, then the bytes).
 */
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;

namespace Connect.Kern;

public sealed class RelayClient : IDisposable
{
    /// <summary>De versie van dit programma, zonder bouwkenmerk.</summary>
    public static string Versie { get; } = typeof(RelayClient).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    /// <summary>Een ID in groepjes van drie: 123456789 wordt "123 456 789".</summary>
    public static string NetteId(string id) => string.Join(" ",
        Enumerable.Range(0, (id.Length + 2) / 3).Select(i => id.Substring(i * 3, Math.Min(3, id.Length - i * 3))));

    readonly TcpClient _tcp;
    readonly SemaphoreSlim _schrijven = new(1, 1);
    public Stream Stroom { get; }

    RelayClient(TcpClient tcp) { _tcp = tcp; Stroom = tcp.GetStream(); }

    public static async Task<RelayClient> VerbindAsync(string adres, CancellationToken stop)
    {
        var dubbelepunt = adres.LastIndexOf(':');
        if (dubbelepunt < 0) throw new RelayFout("Relay-adres zonder poort: " + adres);
        var tcp = new TcpClient { NoDelay = true };
        try
        {
            using (stop.Register(tcp.Close))
                await tcp.ConnectAsync(adres.Substring(0, dubbelepunt), int.Parse(adres.Substring(dubbelepunt + 1)));
            stop.ThrowIfCancellationRequested();
        }
        catch { tcp.Dispose(); stop.ThrowIfCancellationRequested(); throw; }
        return new RelayClient(tcp);
    }

    public async Task SchrijfAsync(JsonObject bericht)
    {
        var data = Encoding.UTF8.GetBytes(bericht.ToJsonString() + "\n");
        await _schrijven.WaitAsync();
        try { await Stroom.WriteAsync(data, 0, data.Length); }
        finally { _schrijven.Release(); }
    }

    /// <summary>Eén regel, byte voor byte, zodat er na de regel niets in een buffer blijft hangen. Null als de verbinding sluit.</summary>
    public async Task<JsonObject> LeesAsync(CancellationToken stop)
    {
        var regel = new MemoryStream();
        var een = new byte[1];
        using (stop.Register(_tcp.Close))
            while (true)
            {
                int n;
                try { n = await Stroom.ReadAsync(een, 0, 1); }
                catch when (stop.IsCancellationRequested) { throw new OperationCanceledException(stop); }
                if (n == 0) return null;
                if (een[0] == '\n') return JsonNode.Parse(Encoding.UTF8.GetString(regel.ToArray())) as JsonObject;
                regel.WriteByte(een[0]);
            }
    }

    public async Task SchrijfBeeldAsync(byte[] beeld)
    {
        var lengte = new byte[] { (byte)(beeld.Length >> 24), (byte)(beeld.Length >> 16), (byte)(beeld.Length >> 8), (byte)beeld.Length };
        await _schrijven.WaitAsync();
        try
        {
            await Stroom.WriteAsync(lengte, 0, 4);
            await Stroom.WriteAsync(beeld, 0, beeld.Length);
        }
        finally { _schrijven.Release(); }
    }

    public void Dispose() => _tcp.Dispose();
}
