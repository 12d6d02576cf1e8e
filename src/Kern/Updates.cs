/*
 * Asks the update server named in relay.json which version it offers (versie.json) and downloads
 * the program from it with progress.
 */
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Connect.Kern;

/// <summary>Wat de updateserver aanbiedt; Versie is null als hij niets heeft.</summary>
public sealed record UpdateInfo(string Versie, Uri Bron);

public static class Updates
{
    /// <summary>Null als er geen updateserver is ingesteld.</summary>
    public static async Task<UpdateInfo> HaalAsync(CancellationToken stop = default)
    {
        var adres = RelayInstelling.Laad().Updates;
        if (string.IsNullOrEmpty(adres)) return null;
        var bron = new Uri(adres.EndsWith("/") ? adres : adres + "/");
        using var http = new HttpClient();
        using var antwoord = await http.GetAsync(new Uri(bron, "versie.json"), stop);
        antwoord.EnsureSuccessStatusCode();
        var info = JsonNode.Parse(await antwoord.Content.ReadAsStringAsync());
        return new UpdateInfo((string)info?["versie"], bron);
    }

    /// <summary>Is versie a nieuwer dan b? Wat geen versie is, is nooit nieuwer.</summary>
    public static bool IsNieuwer(string a, string b) =>
        Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) && va > vb;

    public static async Task DownloadAsync(UpdateInfo info, string naam, string doel, Action<long, long> voortgang)
    {
        using var http = new HttpClient();
        using var antwoord = await http.GetAsync(new Uri(info.Bron, naam), HttpCompletionOption.ResponseHeadersRead);
        antwoord.EnsureSuccessStatusCode();
        var totaal = antwoord.Content.Headers.ContentLength ?? 0;
        using var bron = await antwoord.Content.ReadAsStreamAsync();
        using var uit = File.Create(doel);
        var buffer = new byte[81920];
        long binnen = 0;
        int n;
        while ((n = await bron.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            await uit.WriteAsync(buffer, 0, n);
            voortgang(binnen += n, totaal);
        }
    }
}
