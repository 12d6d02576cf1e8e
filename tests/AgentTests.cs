/*
 * The agent's jobs, each run as a user runs it: the net10.0 build as a process, with the relay
 * stand-in and Xvfb from Omgeving.
 */
using System.Text.RegularExpressions;
using Xunit;
using static Connect.Tests.Omgeving;

namespace Connect.Tests;

public class AgentTests
{
    [Fact]
    public void ZonderOpdrachtGebruikMetEenOnbekendeFout()
    {
        var (code, uit) = Draai(Server, "");
        Assert.Equal(0, code);
        Assert.Contains("installeer [--wachtwoord X]", uit);
        Assert.Equal(1, Draai(Server, "xyz").Code);
    }

    [Fact]
    public void IdEnAfdruk()
    {
        Leeg();
        Assert.Contains("Nog geen ID", Draai(Server, "id").Uit);
        var (code, afdruk) = Draai(Server, "afdruk");
        Assert.Equal(0, code);
        Assert.Matches("^([0-9A-F]{2}:){31}[0-9A-F]{2}\n$", afdruk);
        Assert.Equal(afdruk, Draai(Server, "afdruk").Uit);
    }

    [Fact]
    public void Wachtwoord()
    {
        Leeg();
        Assert.Equal(1, Draai(Server, "wachtwoord kort").Code);
        Assert.Equal(1, Draai(Server, "wachtwoord", "GEHEIM123\nANDERS123\n").Code);
        var (code, uit) = Draai(Server, "wachtwoord", "GEHEIM123\nGEHEIM123\n");
        Assert.Equal(0, code);
        Assert.Contains("Wachtwoord ingesteld", uit);
        Assert.DoesNotContain("GEHEIM123", File.ReadAllText("/var/lib/connect/profiel.json"));
    }

    [Fact]
    public void MeetHetScherm()
    {
        var (code, uit) = Draai(Server, "meet");
        Assert.Equal(0, code);
        Assert.Contains("2560x1440", uit);
        Assert.Contains("1778x1000", uit);
        Assert.DoesNotMatch(@"\b0 KB", uit);
    }

    [Fact]
    public void MeetZonderBeeldschermZegtWaarom()
    {
        var p = new Lopend(Server, "meet", i => i.Environment["DISPLAY"] = ":99");
        p.Proces.WaitForExit();
        Assert.Equal(1, p.Proces.ExitCode);
        Assert.Contains("Beeldscherm :99 is niet te openen.", p.Uit);
        Assert.DoesNotContain("   at ", p.Uit);
    }

    static string Id(string uit) => Regex.Match(uit, @"(\d{3}) (\d{3}) (\d{3})").Value.Replace(" ", "");

    [Fact]
    public void VoorgrondLaatAlleenHetGoedeWachtwoordToe()
    {
        Leeg();
        Draai(Server, "wachtwoord GEHEIM123");
        var agent = new Lopend(Server, "voorgrond");
        var id = Id(agent.Wacht("Klaar voor verbinding"));
        Assert.Contains(Kern.RelayClient.NetteId(id), Draai(Server, "id").Uit);
        Assert.Contains("\"verbonden\":true", Mono("tray --status").Uit);

        var (code, uit) = Kijk(id, "--wachtwoord GEHEIM123 --beelden 2 --naam Piet");
        Assert.Equal(0, code);
        Assert.Contains("1778x1000 op (0,0) van 1778x1000", uit);
        Assert.Contains("Beeld 2:", uit);
        Assert.Contains("Piet", File.ReadAllText("/var/lib/connect/verbindingen.log"));

        (code, uit) = Kijk(id, "--wachtwoord FOUT12345");
        Assert.Equal(1, code);
        Assert.Contains("Geweigerd", uit);
        Assert.Equal(0, agent.Stop());
    }

    [Fact]
    public async Task SnelhulpVraagtToestemming()
    {
        var agent = new Lopend(Server, "snelhulp");
        var uit = agent.Wacht("Stoppen: Ctrl+C.");
        var id = Id(uit);
        var code = Regex.Match(uit, @"Code:\s+(\d{4}-\d{4})").Groups[1].Value;

        Assert.Equal(1, Kijk(id, "--code " + code).Code);
        agent.Wacht("zonder bevestigd e-mailadres is geweigerd");
        Assert.Equal(1, Kijk(id, "--code 0000-0000 --adres a@b.nl").Code);

        var kijker = Task.Run(() => Kijk(id, $"--code {code} --adres piet@voorbeeld.nl"));
        agent.Wacht("piet@voorbeeld.nl");
        agent.Proces.StandardInput.WriteLine("j");
        Assert.Equal(0, (await kijker).Code);

        kijker = Task.Run(() => Kijk(id, $"--code {code} --adres jan@voorbeeld.nl"));
        agent.Wacht("jan@voorbeeld.nl");
        agent.Proces.StandardInput.WriteLine();
        Assert.Equal(1, (await kijker).Code);
        Assert.Equal(0, agent.Stop());
    }

    [Fact]
    public void InstalleerEnVerwijderMetDeStandIn()
    {
        var uit = Path.Combine(Path.GetTempPath(), "connect-enkel");
        Assert.Equal(0, Draai("dotnet", $"publish src/connect-server.csproj -f net10.0 -r linux-x64 --self-contained -p:PublishSingleFile=true -o {uit}").Code);
        var server = Path.Combine(uit, "connect-server");
        Leeg();
        Assert.Equal(1, Draai(server, "installeer --wachtwoord kort").Code);
        var gebruiker = Draai("setpriv", $"--reuid=65534 --regid=65534 --clear-groups env HOME=/tmp {server} installeer");
        Assert.Equal(2, gebruiker.Code);
        Assert.Contains("sudo", gebruiker.Uit);

        var (code, tekst) = Draai(server, "installeer --wachtwoord GEHEIM123 --naam Kantoor --relay-bestand src/relay.json");
        Assert.Equal(0, code);
        var id = Id(Assert.Single(tekst.Split('\n'), r => r.StartsWith("Geïnstalleerd. ID van deze computer: ")));
        Assert.Equal(0, Draai(Path.Combine(Wortel, "stubs/systemd/systemctl"), "is-active --quiet connect-server").Code);
        Assert.Contains("Kantoor", Draai("/usr/local/bin/connect-server", "id").Uit + File.ReadAllText("/var/lib/connect/profiel.json"));
        Assert.Equal(0, Kijk(id, "--wachtwoord GEHEIM123").Code);

        (code, tekst) = Draai(server, "begeleid", "kort\nGEHEIM456\nGEHEIM456\n\n");
        Assert.Equal(0, code);
        Assert.Contains("Te kort", tekst);
        Assert.Contains("Druk op Enter", tekst);
        Assert.Equal(0, Kijk(id, "--wachtwoord GEHEIM456").Code);

        var bestand = Path.Combine(uit, "wachtwoord.txt");
        File.WriteAllText(bestand, "GEHEIM789\n");
        Assert.Equal(0, Draai(server, $"installeer --wachtwoord-bestand {bestand}").Code);
        Assert.False(File.Exists(bestand));
        Assert.Equal(0, Kijk(id, "--wachtwoord GEHEIM789").Code);

        Assert.Equal(0, Draai(server, "verwijder").Code);
        Assert.NotEqual(0, Draai(Path.Combine(Wortel, "stubs/systemd/systemctl"), "is-active --quiet connect-server").Code);
        Assert.False(File.Exists("/opt/connect/connect-server") || File.Exists("/etc/systemd/system/connect-server.service"));
        Assert.Contains(Kern.RelayClient.NetteId(id), Draai(Server, "id").Uit);
    }
}
