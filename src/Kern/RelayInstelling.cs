/*
 * Where the relay and the update server stand, read from relay.json: first the copy that
 * installeer put in the shared folder, then the file next to the program.
 */
using System.Text.Json;

namespace Connect.Kern;

/// <summary>De instellingen uit relay.json.</summary>
public sealed class RelayInstelling
{
    /// <summary>host:poort van de relay.</summary>
    public string Adres { get; set; } = "";
    /// <summary>Basisadres van de updateserver; leeg als er geen is.</summary>
    public string Updates { get; set; } = "";

    /// <summary>Blijft bij updates staan: ID, wachtwoord, logs en relay.json.</summary>
    public static string GedeeldeMap => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Connect")
        : "/var/lib/connect";

    public static RelayInstelling Laad()
    {
        foreach (var pad in new[] { Path.Combine(GedeeldeMap, "relay.json"), Path.Combine(AppContext.BaseDirectory, "relay.json") })
            if (File.Exists(pad))
                return JsonSerializer.Deserialize<RelayInstelling>(File.ReadAllText(pad))
                    ?? throw new RelayFout(pad + " is leeg.");
        throw new RelayFout("Geen relay.json gevonden in " + GedeeldeMap + " of naast het programma.");
    }
}
