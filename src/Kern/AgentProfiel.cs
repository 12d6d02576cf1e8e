/*
 * The agent's own data in the shared folder: its ID at the relay, name, terminal setting,
 * certificate and the salted hash of its password. The password itself is never stored.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Connect.Kern;

/// <summary>Wie deze agent is, bewaard in profiel.json in de gedeelde map.</summary>
public sealed class AgentProfiel
{
    public string Id { get; set; } = "";
    public string Naam { get; set; } = "";
    public bool Terminal { get; set; } = true;
    /// <summary>PKCS#12 met sleutel, in Base64.</summary>
    public string Certificaat { get; set; } = "";
    public string Zout { get; set; } = "";
    public string Hash { get; set; } = "";

    /// <summary>Komt uit het bestand (niet de losse snelhulp): dan bewaart de agent een nieuw ID erin.</summary>
    internal bool UitBestand;

    [JsonIgnore] public bool HeeftWachtwoord => Hash != "";

    static string Pad => Path.Combine(RelayInstelling.GedeeldeMap, "profiel.json");

    public static AgentProfiel Laad()
    {
        var profiel = File.Exists(Pad) ? JsonSerializer.Deserialize<AgentProfiel>(File.ReadAllText(Pad)) ?? new() : new();
        profiel.UitBestand = true;
        if (profiel.Certificaat == "")
        {
            profiel.Certificaat = Convert.ToBase64String(Beveiliging.NieuwCertificaat("Connect " + Environment.MachineName));
            profiel.Bewaar();
        }
        return profiel;
    }

    public void Bewaar()
    {
        Directory.CreateDirectory(RelayInstelling.GedeeldeMap);
        var tijdelijk = Pad + ".nieuw";
        File.WriteAllText(tijdelijk, JsonSerializer.Serialize(this));
        // Sleutel en hash zijn alleen voor root.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tijdelijk, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tijdelijk, Pad, true);
    }

    public void ZetWachtwoord(string wachtwoord)
    {
        var zout = RandomNumberGenerator.GetBytes(16);
        Zout = Convert.ToBase64String(zout);
        Hash = Convert.ToBase64String(Afleiden(wachtwoord, zout));
    }

    /// <summary>Klopt het wachtwoord van een kijker? Zonder wachtwoord nooit.</summary>
    public bool KloptWachtwoord(string wachtwoord) => HeeftWachtwoord && wachtwoord != null
        && CryptographicOperations.FixedTimeEquals(Afleiden(wachtwoord, Convert.FromBase64String(Zout)), Convert.FromBase64String(Hash));

    static byte[] Afleiden(string wachtwoord, byte[] zout)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(wachtwoord, zout, 100_000, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32);
    }
}
