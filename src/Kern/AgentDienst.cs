/*
 * The agent itself: it connects to the relay, proves its identity with the profile's certificate,
 * receives its ID and then answers session requests that the relay passes on. A request is
 * accepted with the right password, or in quick help with the right code, a verified address and
 * the user's consent. An accepted session runs over a second relay connection. When the relay is
 * away the agent reports it and tries again until it is stopped.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace Connect.Kern;

/// <summary>Wie een sessie vraagt: Adres is het door de relay gecontroleerde e-mailadres, Naam is zelf opgegeven.</summary>
public sealed record Bezoeker(string Naam, string Ip, string Adres);

public sealed class AgentDienst(RelayInstelling relay, AgentProfiel profiel, bool voorgrond, bool terminalMogelijk)
{
    public event Action<string> Status;
    public event Action<string> IdBekend;
    public event Action<Bezoeker> SessieBegint;
    public event Action<Bezoeker> SessieEindigt;
    public event Action ZonderAdresGeweigerd;
    /// <summary>Snelhulp: de gebruiker beslist over elke sessie.</summary>
    public Func<Bezoeker, Task<bool>> VraagToestemming;

    public string Id { get; private set; } = profiel.Id;
    /// <summary>De verbinding is gewone TCP: er is geen post-quantum sleuteluitwisseling.</summary>
    public bool ZonderPq => true;
    public int Sessies => _sessies;
    /// <summary>Voorgrond of dienst, en of een terminal zou mogen; dit beeldscherm-deel gebruikt ze niet.</summary>
    public bool Voorgrond => voorgrond;
    public bool Terminal => terminalMogelijk && profiel.Terminal;

    int _sessies;
    string _code;

    /// <summary>Snelhulp: alleen wie deze code heeft, komt binnen (met toestemming).</summary>
    public void ZetCode(string code) => _code = code;

    public async Task DraaiAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var verbinding = await RelayClient.VerbindAsync(relay.Adres, stop);
                await AanmeldenAsync(verbinding, stop);
                Status?.Invoke("Klaar voor verbinding");
                while (await verbinding.LeesAsync(stop) is { } verzoek)
                    if ((string)verzoek["soort"] == "verzoek") _ = BehandelAsync(verzoek, verbinding, stop);
                Status?.Invoke("De relay heeft de verbinding verbroken");
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
            catch (Exception e) { Status?.Invoke("Relay " + relay.Adres + " niet bereikbaar: " + e.Message); }
            try { await Task.Delay(5000, stop); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Het certificaat laten zien en de uitdaging van de relay ermee ondertekenen.</summary>
    async Task AanmeldenAsync(RelayClient verbinding, CancellationToken stop)
    {
        using var cert = Beveiliging.LaadCertificaat(Convert.FromBase64String(profiel.Certificaat));
        await verbinding.SchrijfAsync(new JsonObject
        {
            ["soort"] = "agent", ["certificaat"] = Convert.ToBase64String(cert.RawData), ["versie"] = RelayClient.Versie,
        });
        var uitdaging = await verbinding.LeesAsync(stop) ?? throw new RelayFout("De relay sloot de verbinding.");
        using var sleutel = cert.GetRSAPrivateKey();
        await verbinding.SchrijfAsync(new JsonObject
        {
            ["soort"] = "bewijs",
            ["handtekening"] = Convert.ToBase64String(sleutel.SignData(Convert.FromBase64String((string)uitdaging["uitdaging"]),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        });
        var welkom = await verbinding.LeesAsync(stop) ?? throw new RelayFout("De relay sloot de verbinding.");
        if ((string)welkom["soort"] != "welkom") throw new RelayFout((string)welkom["reden"] ?? "De relay weigert deze agent.");
        Id = (string)welkom["id"];
        if (profiel.UitBestand && AgentProfiel.Laad() is var opgeslagen && opgeslagen.Id != Id)
        {
            // Opnieuw laden: een intussen gewijzigd wachtwoord niet overschrijven.
            opgeslagen.Id = profiel.Id = Id;
            opgeslagen.Bewaar();
        }
        IdBekend?.Invoke(Id);
    }

    async Task BehandelAsync(JsonObject verzoek, RelayClient verbinding, CancellationToken stop)
    {
        var sessie = (string)verzoek["sessie"];
        var bezoeker = new Bezoeker((string)verzoek["naam"] ?? "", (string)verzoek["ip"] ?? "", (string)verzoek["adres"] ?? "");
        string weigering = null;
        try
        {
            if (_code != null)
            {
                if ((string)verzoek["code"] != _code) weigering = "Verkeerde code.";
                else if (bezoeker.Adres == "")
                {
                    ZonderAdresGeweigerd?.Invoke();
                    weigering = "Zonder bevestigd e-mailadres geen toegang.";
                }
                else if (VraagToestemming == null || !await VraagToestemming(bezoeker)) weigering = "De gebruiker heeft het verzoek geweigerd.";
            }
            else if (!profiel.HeeftWachtwoord) weigering = "Op deze computer is nog geen wachtwoord ingesteld.";
            else if (!profiel.KloptWachtwoord((string)verzoek["wachtwoord"])) weigering = "Verkeerd wachtwoord.";
            await verbinding.SchrijfAsync(new JsonObject { ["soort"] = "antwoord", ["sessie"] = sessie, ["ok"] = weigering == null, ["reden"] = weigering });
            if (weigering != null) return;

            using var beelden = await RelayClient.VerbindAsync(relay.Adres, stop);
            await beelden.SchrijfAsync(new JsonObject { ["soort"] = "sessie", ["sessie"] = sessie });
            Interlocked.Increment(ref _sessies);
            Direct.Log($"Sessie van {bezoeker.Naam} ({bezoeker.Ip}) {bezoeker.Adres}".TrimEnd());
            SessieBegint?.Invoke(bezoeker);
            Status?.Invoke("Verbonden met " + bezoeker.Naam);
            try { await Direct.StuurAsync(beelden, stop); }
            catch (Exception e) when (e is not OperationCanceledException) { Status?.Invoke("Sessie afgebroken: " + e.Message); }
            finally
            {
                Interlocked.Decrement(ref _sessies);
                SessieEindigt?.Invoke(bezoeker);
                if (!stop.IsCancellationRequested) Status?.Invoke("Klaar voor verbinding");
            }
        }
        catch (Exception e) when (e is not OperationCanceledException) { Status?.Invoke("Verzoek niet afgehandeld: " + e.Message); }
        catch (OperationCanceledException) { }
    }
}
