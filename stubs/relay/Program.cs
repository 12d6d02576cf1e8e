/*
 * STAND-IN for the Connect relay server and update server, which can't be had here, plus a small
 * viewer command in place of the admin app. Not the real relay: plain TCP, one process, nothing
 * kept but what the running process holds.
 *
 *   relay-stub [--poort 7100] [--http 7101] [--update-versie V --update BESTAND]
 *       Agents connect, show their certificate and sign a challenge with its key; each certificate
 *       gets a stable 9-digit ID (from its SHA-256). A viewer's request goes to the agent with that
 *       ID; when the agent accepts, it opens a session connection and the relay passes its frames
 *       to the viewer until one side leaves. On --http it serves versie.json (the version offered,
 *       null without --update-versie) and the --update file under any other name.
 *   relay-stub kijk ID [--relay localhost:7100] [--wachtwoord W] [--code C] [--adres A] [--naam N] [--beelden 1]
 *       Asks for a session and prints each frame that arrives; exit 1 when refused.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

string Optie(string naam, string standaard) =>
    Array.IndexOf(args, naam) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : standaard;

if (args.FirstOrDefault() == "kijk") return await Kijker.Draai(args[1], Optie("--relay", "localhost:7100"), Optie("--wachtwoord", null),
    Optie("--code", null), Optie("--adres", ""), Optie("--naam", "Kijker"), int.Parse(Optie("--beelden", "1")));

var relay = new Relay();
var tcp = new TcpListener(IPAddress.Loopback, int.Parse(Optie("--poort", "7100")));
tcp.Start();
_ = Updates.Draai(int.Parse(Optie("--http", "7101")), Optie("--update-versie", null), Optie("--update", null));
Console.WriteLine($"Relay-stand-in luistert op {tcp.LocalEndpoint}, updates op poort {Optie("--http", "7101")}");
while (true)
{
    var klant = await tcp.AcceptTcpClientAsync();
    _ = Task.Run(() => relay.Behandel(klant));
}

static class Lijn
{
    public static async Task<JsonObject> Lees(Stream stroom)
    {
        var regel = new MemoryStream();
        var een = new byte[1];
        while (await stroom.ReadAsync(een) > 0)
        {
            if (een[0] == '\n') return JsonNode.Parse(Encoding.UTF8.GetString(regel.ToArray())) as JsonObject;
            regel.WriteByte(een[0]);
        }
        return null;
    }

    public static Task Schrijf(Stream stroom, JsonObject bericht) =>
        stroom.WriteAsync(Encoding.UTF8.GetBytes(bericht.ToJsonString() + "\n")).AsTask();
}

sealed class Agent(Stream stroom)
{
    public readonly Stream Stroom = stroom;
    public readonly SemaphoreSlim Slot = new(1, 1);
}

sealed class Relay
{
    readonly ConcurrentDictionary<string, Agent> _agents = new();
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _antwoorden = new();
    readonly ConcurrentDictionary<string, TaskCompletionSource<(Stream Stroom, TaskCompletionSource Klaar)>> _sessies = new();

    public async Task Behandel(TcpClient klant)
    {
        using var _ = klant;
        var stroom = klant.GetStream();
        try
        {
            var eerste = await Lijn.Lees(stroom);
            switch ((string)eerste?["soort"])
            {
                case "agent": await AgentDraai(stroom, eerste); break;
                case "kijker": await Kijker(stroom, eerste, ((IPEndPoint)klant.Client.RemoteEndPoint).Address.ToString()); break;
                case "sessie":
                    if (_sessies.TryRemove((string)eerste["sessie"], out var wacht))
                    {
                        // De kijker pijpt; deze verbinding blijft open tot hij klaar is.
                        var klaar = new TaskCompletionSource();
                        wacht.SetResult((stroom, klaar));
                        await klaar.Task;
                    }
                    break;
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or SocketException or ObjectDisposedException) { }
    }

    async Task AgentDraai(Stream stroom, JsonObject hallo)
    {
        using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)hallo["certificaat"]));
        var uitdaging = RandomNumberGenerator.GetBytes(32);
        await Lijn.Schrijf(stroom, new JsonObject { ["soort"] = "uitdaging", ["uitdaging"] = Convert.ToBase64String(uitdaging) });
        var bewijs = await Lijn.Lees(stroom);
        using var sleutel = cert.GetRSAPublicKey();
        if (bewijs == null || sleutel == null || !sleutel.VerifyData(uitdaging, Convert.FromBase64String((string)bewijs["handtekening"]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            await Lijn.Schrijf(stroom, new JsonObject { ["soort"] = "fout", ["reden"] = "Handtekening klopt niet." });
            return;
        }
        // Hetzelfde certificaat geeft altijd hetzelfde ID.
        var id = (BitConverter.ToUInt64(SHA256.HashData(cert.RawData)) % 900_000_000 + 100_000_000).ToString();
        var agent = new Agent(stroom);
        _agents[id] = agent;
        Console.WriteLine($"Agent {id} aangemeld ({hallo["versie"]})");
        await Lijn.Schrijf(stroom, new JsonObject { ["soort"] = "welkom", ["id"] = id });
        try
        {
            while (await Lijn.Lees(stroom) is { } bericht)
                if ((string)bericht["soort"] == "antwoord" && _antwoorden.TryRemove((string)bericht["sessie"], out var wacht))
                    wacht.TrySetResult(bericht);
        }
        finally
        {
            _agents.TryRemove(new KeyValuePair<string, Agent>(id, agent));
            Console.WriteLine($"Agent {id} weg");
        }
    }

    async Task Kijker(Stream stroom, JsonObject vraag, string ip)
    {
        var id = ((string)vraag["id"] ?? "").Replace(" ", "");
        if (!_agents.TryGetValue(id, out var agent))
        {
            await Lijn.Schrijf(stroom, new JsonObject { ["ok"] = false, ["reden"] = "ID " + id + " is niet online." });
            return;
        }
        var sessie = Guid.NewGuid().ToString("N");
        var antwoord = _antwoorden[sessie] = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        var verbinding = _sessies[sessie] = new TaskCompletionSource<(Stream, TaskCompletionSource)>(TaskCreationOptions.RunContinuationsAsynchronously);
        await agent.Slot.WaitAsync();
        try
        {
            await Lijn.Schrijf(agent.Stroom, new JsonObject
            {
                ["soort"] = "verzoek", ["sessie"] = sessie, ["wachtwoord"] = (string)vraag["wachtwoord"], ["code"] = (string)vraag["code"],
                ["adres"] = (string)vraag["adres"] ?? "", ["naam"] = (string)vraag["naam"] ?? "", ["ip"] = ip,
            });
        }
        finally { agent.Slot.Release(); }
        // Snelhulp wacht op de gebruiker: ruim de tijd.
        var uitslag = await antwoord.Task.WaitAsync(TimeSpan.FromMinutes(5));
        await Lijn.Schrijf(stroom, new JsonObject { ["ok"] = (bool)uitslag["ok"], ["reden"] = (string)uitslag["reden"] });
        Console.WriteLine($"Verzoek voor {id} van {vraag["naam"]} ({ip}): {((bool)uitslag["ok"] ? "toegestaan" : (string)uitslag["reden"])}");
        if (!(bool)uitslag["ok"]) return;
        var beelden = await verbinding.Task.WaitAsync(TimeSpan.FromSeconds(30));
        try
        {
            // Beelden van de agent naar de kijker, tot een van beide stopt.
            var kijkerWeg = stroom.ReadAsync(new byte[1]).AsTask();
            await Task.WhenAny(beelden.Stroom.CopyToAsync(stroom), kijkerWeg);
        }
        finally { beelden.Klaar.TrySetResult(); }
    }
}

static class Kijker
{
    public static async Task<int> Draai(string id, string relay, string wachtwoord, string code, string adres, string naam, int aantal)
    {
        var deel = relay.LastIndexOf(':');
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(relay[..deel], int.Parse(relay[(deel + 1)..]));
        var stroom = tcp.GetStream();
        await Lijn.Schrijf(stroom, new JsonObject
        {
            ["soort"] = "kijker", ["id"] = id, ["wachtwoord"] = wachtwoord, ["code"] = code, ["adres"] = adres, ["naam"] = naam,
        });
        var antwoord = await Lijn.Lees(stroom);
        if (antwoord == null || !(bool)antwoord["ok"])
        {
            Console.WriteLine("Geweigerd: " + (string)antwoord?["reden"]);
            return 1;
        }
        Console.WriteLine("Toegelaten");
        var kop = new byte[4];
        for (var i = 1; i <= aantal; i++)
        {
            try { await stroom.ReadExactlyAsync(kop); }
            catch (EndOfStreamException)
            {
                Console.WriteLine($"De agent sloot de sessie na {i - 1} beelden");
                return 1;
            }
            var beeld = new byte[kop[0] << 24 | kop[1] << 16 | kop[2] << 8 | kop[3]];
            await stroom.ReadExactlyAsync(beeld);
            int Getal(int k) => beeld[k * 2] << 8 | beeld[k * 2 + 1];
            Console.WriteLine($"Beeld {i}: {beeld.Length} bytes, {Getal(2)}x{Getal(3)} op ({Getal(0)},{Getal(1)}) van {Getal(4)}x{Getal(5)}");
        }
        return 0;
    }
}

static class Updates
{
    public static async Task Draai(int poort, string versie, string bestand)
    {
        var http = new HttpListener();
        http.Prefixes.Add($"http://localhost:{poort}/");
        http.Start();
        while (true)
        {
            var ctx = await http.GetContextAsync();
            try
            {
                byte[] inhoud;
                if (ctx.Request.Url!.AbsolutePath == "/versie.json")
                    inhoud = Encoding.UTF8.GetBytes(new JsonObject { ["versie"] = versie }.ToJsonString());
                else if (bestand != null && File.Exists(bestand))
                    inhoud = await File.ReadAllBytesAsync(bestand);
                else
                {
                    ctx.Response.StatusCode = 404;
                    inhoud = [];
                }
                ctx.Response.ContentLength64 = inhoud.Length;
                await ctx.Response.OutputStream.WriteAsync(inhoud);
                Console.WriteLine($"Update: {ctx.Request.Url.AbsolutePath} ({ctx.Response.StatusCode}, {inhoud.Length} bytes)");
            }
            catch (Exception e) { Console.WriteLine("Update: " + e.Message); }
            finally { ctx.Response.Close(); }
        }
    }
}
