/*
 * Installs, removes and restarts the agent as a Windows service or a systemd unit, and requires
 * administrator or root rights for install and removal. Installeer checks those rights first, then
 * prepares the shared folder (on Windows restricted to SYSTEM and Administrators) and copies the
 * relay settings into it. Next it updates and saves the profile, runs the platform-specific
 * install, and polls the saved profile until the service has written an ID. Verwijder takes away
 * the service and the binaries but keeps the shared folder, and HerstartDienst restarts a service
 * that is already there. External tools all run through Run, and most of their exit codes are
 * ignored.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Connect.Host;
using Connect.Kern;
using Microsoft.Win32;

namespace Connect.Agent;

// Zet de agent op deze computer zó neer dat hij er altijd is: als dienst bij
// Windows, als systemd-dienst bij Linux. Zonder beheerder is dat niet te doen.
public static class Installatie
{
    /// <summary>
    /// On Windows this checks the Administrators role of the current identity; elsewhere it
    /// requires an effective user id of 0 from libc.
    /// </summary>
    public static bool IsBeheerder() => OperatingSystem.IsWindows()
        ? new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)
        : geteuid() == 0;

    [DllImport("libc")] private static extern uint geteuid();

    /// <summary>
    /// Computed on each use from the Program Files folder.
    /// </summary>
    static string WinMap => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Connect");
    const string LinuxMap = "/opt/connect";
    const string WinDienst = "ConnectServer";
    const string LinuxDienst = "connect-server";
    const string DienstNaam = "Connect server";
    /// <summary>
    /// Built from LinuxDienst, so the unit file name matches the name used in the systemctl
    /// commands.
    /// </summary>
    const string Unit = "/etc/systemd/system/" + LinuxDienst + ".service";

    public static int Installeer(string[] args)
    {
        // Het wachtwoord mag als optie komen, maar staat dan kaal zichtbaar in
        // het proceslijstoverzicht; met --wachtwoord-bestand uit een bestand
        // dat daarna direct wordt weggegooid.
        string? wachtwoord = Optie(args, "--wachtwoord");
        string? naam = Optie(args, "--naam");
        var zonderTerminal = args.Contains("--geen-terminal");
        // When both are given and the file exists, the password from the file wins over
        // --wachtwoord, without the line end a text file closes with; a failed delete is ignored.
        if (Optie(args, "--wachtwoord-bestand") is { } wwBestand && File.Exists(wwBestand))
        {
            wachtwoord = File.ReadAllText(wwBestand).TrimEnd('\r', '\n');
            try { File.Delete(wwBestand); } catch { }
        }

        // Waar de relay staat: een opgegeven bestand gaat voorop, daarna het
        // bestand dat naast het programma staat.
        string? relayBestand = Optie(args, "--relay-bestand");

        // Checked after parsing but before anything is written to disk.
        if (!IsBeheerder()) throw new UnauthorizedAccessException();

        var map = RelayInstelling.GedeeldeMap;
        Directory.CreateDirectory(map);
        if (OperatingSystem.IsWindows()) BeveiligMapWindows();

        var naastProgramma = Path.Combine(AppContext.BaseDirectory, "relay.json");
        var doel = Path.Combine(map, "relay.json");
        // A file given with --relay-bestand wins; otherwise the one next to the program is copied,
        // unless it already is the target, which would copy a file onto itself.
        if (relayBestand != null && File.Exists(relayBestand))
            File.Copy(relayBestand, doel, true);
        else if (File.Exists(naastProgramma) && !SamePath(naastProgramma, doel))
            File.Copy(naastProgramma, doel, true);

        // ID en wachtwoord staan in de gedeelde map: dan blijven ze bij een
        // update behouden.
        var profiel = AgentProfiel.Laad();
        if (naam != null) profiel.Naam = naam;
        if (zonderTerminal) profiel.Terminal = false;
        if (wachtwoord != null)
        {
            // This runs before Bewaar, so a short password returns 1 with none of the profile
            // changes saved.
            if (wachtwoord.Length < 8)
            {
                Console.Error.WriteLine("Kies een wachtwoord van minstens 8 tekens.");
                return 1;
            }
            profiel.ZetWachtwoord(wachtwoord);
        }
        // Saved before the service is installed and started, so the new name, terminal setting and
        // password are already on disk.
        profiel.Bewaar(); // ook zonder wachtwoord: de dienst doet niets zolang er geen is

        try
        {
            if (OperatingSystem.IsWindows()) InstalleerWindows();
            else InstalleerLinux(args.Contains("--xorg"));
        }
        catch (InstallatieFout ex)
        {
            // InstallatieFout leads to exit code 3; the profile, password included, stays saved.
            Console.Error.WriteLine(ex.Message
                + (wachtwoord != null ? " Het nieuwe wachtwoord is wel al ingesteld." : ""));
            return 3;
        }

        Console.WriteLine("Relay: " + RelayInstelling.Laad().Adres);

        // De dienst meldt zich aan zodra het mag: wie net 'm installeert wil
        // het ID zo kunnen noteren, in plaats van het daarna te moeten opzoeken.
        Console.Write("Wachten op het ID");
        // Polls for about 30 seconds, reloading the profile from disk each second; an empty Id
        // means none has been assigned yet. Both outcomes return 0.
        for (var i = 0; i < 30; i++)
        {
            Thread.Sleep(1000);
            Console.Write('.');
            var id = AgentProfiel.Laad().Id;
            if (id != "")
            {
                Console.WriteLine("\n\nGeïnstalleerd. ID van deze computer: " + RelayClient.NetteId(id));
                // Uses the profile loaded before installation, which already holds any password
                // set with this command.
                if (!profiel.HeeftWachtwoord)
                    Console.WriteLine("Stel nog een wachtwoord in: connect-server wachtwoord");
                return 0;
            }
        }
        Console.WriteLine("\n\nGeïnstalleerd, maar de relay is (nog) niet bereikt. Kijk later met: connect-server id");
        return 0;
    }

    static string? Optie(string[] args, string naam)
    {
        // Returns the argument after the option, e.g. ["--naam","pc1"] gives "pc1"; an option
        // given last or absent gives null.
        var i = Array.IndexOf(args, naam);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }

    /// <summary>
    /// Both paths are made absolute first, so a relative and an absolute path to the same file
    /// compare equal; casing counts only outside Windows.
    /// </summary>
    static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // Voer een programma uit en geef de afsluitcode terug.
    static int Run(string exe, string args, bool stil = false)
    {
        // With stil, both streams are redirected and read to the end, so the tool's output stays
        // off the console; otherwise it writes straight to it.
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = stil,
            RedirectStandardError = stil,
        };
        using var p = Process.Start(psi)!;
        if (stil) { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); }
        p.WaitForExit();
        return p.ExitCode;
    }

    // ID en wachtwoord staan hier, dus de map is van SYSTEM en de
    // beheerders en verder van niemand.
    static void BeveiligMapWindows()
    {
        var map = RelayInstelling.GedeeldeMap;
        // The steps run in this order: make Administrators the owner of the folder, drop inherited
        // rules and grant full control to SYSTEM and Administrators for subfolders and files, set
        // the owner on everything below, then reset every child so it inherits from the folder.
        Run("icacls", $"\"{map}\" /setowner *S-1-5-32-544 /C /Q", stil: true);
        Run("icacls", $"\"{map}\" /inheritance:r /grant:r *S-1-5-18:(OI)(CI)F *S-1-5-32-544:(OI)(CI)F",
            stil: true);
        Run("icacls", $"\"{map}\" /setowner *S-1-5-32-544 /T /C /Q", stil: true);
        Run("icacls", $"\"{Path.Combine(map, "*")}\" /reset /T /C /Q", stil: true); // werkt door alle bestanden heen
    }

    // De dienst bij Windows, via sc.exe.
    [SupportedOSPlatform("windows")]
    static void InstalleerWindows()
    {
        // Een bestaande installatie wordt eerst gestopt, anders is het
        // bestand niet te vervangen door een nieuwere versie.
        bool bestond = Run("sc", $"query {WinDienst}", stil: true) == 0;
        // sc query exits with 0 only when the service exists.
        if (bestond)
        {
            Run("sc", $"stop {WinDienst}", stil: true);
            WachtTotGestopt();
        }

        Directory.CreateDirectory(WinMap);
        var doel = Path.Combine(WinMap, "connect-server.exe");
        // Leftovers from earlier installs where the running file was renamed aside.
        foreach (var oud in Directory.GetFiles(WinMap, "connect-server.exe.oud*"))
        {
            try { File.Delete(oud); }
            catch { } // in gebruik; probeert de volgende keer opnieuw
        }
        // Kopiëren, niet verplaatsen: de beheerder kan het programma draaien
        // uit zijn eigen map, en wat daar draait kan niet weg.
        if (!SamePath(Environment.ProcessPath!, doel))
        {
            // Het kan net even duren voordat het bestand vrij is na het stoppen
            // van de dienst; dan herhalen, en zo niet het oude opzij zetten (het
            // lopende bestand hernoemen mag wel, het vervangen niet).
            for (var poging = 0; ; poging++)
            {
                // The first six IOExceptions (poging 0 to 5) each wait 500 ms. After that an
                // existing target is renamed to .oud plus ticks and the loop copies again to the
                // freed name. If there is no target, the exception propagates.
                try { File.Copy(Environment.ProcessPath!, doel, true); break; }
                catch (IOException) when (poging < 6) { Thread.Sleep(500); }
                catch (IOException) when (File.Exists(doel))
                {
                    File.Move(doel,
                        doel + ".oud" + DateTime.Now.Ticks);
                }
            }
        }

        // The inner quotes are escaped so sc stores the path in quotes, followed by the dienst
        // argument.
        var binPath = $"\\\"{doel}\\\" dienst";
        // An existing service is reconfigured rather than recreated, which keeps its name and
        // registration.
        if (bestond)
            Run("sc", $"config {WinDienst} binPath= \"{binPath}\" start= auto", stil: true);
        else
            Run("sc", $"create {WinDienst} binPath= \"{binPath}\" start= auto " +
                      $"DisplayName= \"{DienstNaam}\"", stil: true);
        // Along with the description, failure actions restart the service after 5, 5 and 30
        // seconds, and the failure count resets after 86400 seconds, one day.
        Run("sc", $"description {WinDienst} \"Maakt deze computer op afstand bereikbaar met Connect.\"", stil: true);
        // Opnieuw opstarten na een crash, met oplopende wachttijd.
        Run("sc", $"failure {WinDienst} reset= 86400 actions= restart/5000/restart/5000/restart/30000", stil: true);

        // Ctrl-Alt-Del via SendSAS toestaan voor diensten.
        using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
        {
            // A missing value counts as 0, and OR-ing sets bit 1 while keeping any other bits
            // already set.
            var huidig = k.GetValue("SoftwareSASGeneration") as int? ?? 0;
            k.SetValue("SoftwareSASGeneration", huidig | 1, RegistryValueKind.DWord);
        }

        // A failed start only prints a warning and does not throw, so Installeer still goes on to
        // wait for the ID.
        if (Run("sc", $"start {WinDienst}", stil: true) != 0)
        {
            Console.WriteLine("Let op: de dienst wilde niet starten (zie Logboeken).");
            return;
        }
        Console.WriteLine($"Dienst '{WinDienst}' geïnstalleerd in {WinMap}");
    }

    static bool DraaitLinux()
    {
        // Eerst even laten lopen voordat we kijken: een dienst die meteen
        // weer stopt, lijkt anders ten onrechte in orde.
        for (var i = 0; i < 10; i++)
        {
            Thread.Sleep(1000);
            // Activity is only accepted from the fourth second on, and the wait gives up after ten
            // seconds.
            if (i >= 3 && Run("systemctl", $"is-active --quiet {LinuxDienst}") == 0) return true;
        }
        return false;
    }

    static void WachtTotGestopt()
    {
        // Up to 20 queries 500 ms apart, about ten seconds; the method returns whether or not
        // STOPPED ever appears.
        for (var i = 0; i < 20; i++)
        {
            var psi = new ProcessStartInfo("sc", $"query {WinDienst}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using var p = Process.Start(psi)!;
            var uit = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (uit.Contains("STOPPED")) break;
            Thread.Sleep(500);
        }
    }

    static void InstalleerLinux(bool xorg)
    {
        Directory.CreateDirectory(LinuxMap);
        var doel = Path.Combine(LinuxMap, "connect-server");
        // The running service is stopped first so its binary can be overwritten.
        if (Run("systemctl", $"is-active --quiet {LinuxDienst}") == 0)
            Run("systemctl", $"stop {LinuxDienst}");
        if (!SamePath(Environment.ProcessPath!, doel))
            File.Copy(Environment.ProcessPath!, doel, true);
        // Mode 755: the owner may write, and everyone may read and execute.
        File.SetUnixFileMode(doel, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                   UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                                   UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        // Die in /opt staat niet op elke PATH.
        try
        {
            // An existing link or file is replaced; any failure here is ignored and the install
            // goes on.
            if (File.Exists("/usr/local/bin/connect-server")) File.Delete("/usr/local/bin/connect-server");
            File.CreateSymbolicLink("/usr/local/bin/connect-server", doel);
        }
        catch { }

        // Restart=always with RestartSec=3 makes systemd restart the agent three seconds after
        // every exit. The bundle extraction directory is fixed under /var/cache/connect.
        File.WriteAllText(Unit,
            "[Unit]\r\n" +
            $"Description={DienstNaam} (overnemen op afstand)\r\n" +
            "After=network-online.target display-manager.service\r\n" +
            "Wants=network-online.target\r\n" +
            "\r\n" +
            "[Service]\r\n" +
            $"ExecStart={doel} dienst\r\n" +
            "Restart=always\r\n" +
            "RestartSec=3\r\n" +
            "SuccessExitStatus=143\r\n" + // gestopt met SIGTERM is geen fout
            "Environment=DOTNET_BUNDLE_EXTRACT_BASE_DIR=/var/cache/connect\r\n" +
            "Environment=HOME=/root\r\n" +
            "\r\n" +
            "[Install]\r\n" +
            "WantedBy=multi-user.target\r\n");
        Run("systemctl", "daemon-reload");
        Run("systemctl", $"enable {LinuxDienst}", stil: true);
        // Een eerdere mislukte start niet laten meetellen bij de nieuwe.
        Run("systemctl", $"reset-failed {LinuxDienst}", stil: true);
        Run("systemctl", $"restart {LinuxDienst}");
        // A failed start prints the last 25 log lines and throws InstallatieFout, which Installeer
        // turns into exit code 3.
        if (!DraaitLinux())
        {
            Console.Error.WriteLine($"De dienst {LinuxDienst} draait niet. Laatste regels uit het logboek:");
            Run("journalctl", $"-u {LinuxDienst} -n 25 --no-pager");
            throw new InstallatieFout($"De dienst {LinuxDienst} wilde niet starten.");
        }

        Console.WriteLine($"systemd-dienst '{LinuxDienst}' geïnstalleerd in {LinuxMap} en actief");

        // Looks for the library directly in /lib, /usr/lib and /usr/lib64 and in their
        // *-linux-gnu* subfolders.
        bool Lib(string naam) =>
            new[] { "/lib", "/usr/lib", "/usr/lib64" }.Any(m =>
                File.Exists(Path.Combine(m, naam)) || (Directory.Exists(m) &&
                    Directory.EnumerateDirectories(m, "*-linux-gnu*")
                        .Any(g => File.Exists(Path.Combine(g, naam)))));

        // Zonder X11 is dit een server zonder bureaublad; zonder xtest geen
        // muis of toetsen.
        var x11 = Lib("libX11.so.6");
        var xtest = Lib("libXtst.so.6");
        if (x11 && !xtest) Console.WriteLine(
            "Voor muis en toetsen is libXtst nodig: sudo apt install libxtst6");
        if (!x11) Console.WriteLine(
            "Geen X11 gevonden: dit is een server zonder bureaublad. De terminal werkt wel.");

        if (File.Exists("/etc/gdm3/custom.conf"))
        {
            // Een bureaublad onder Wayland is niet over te nemen; met --xorg
            // zetten we Wayland in GDM uit (met een kopie van het oude bestand).
            var gdm = File.ReadAllText("/etc/gdm3/custom.conf");
            // Only an uncommented WaylandEnable=false line counts as already set.
            var xorgAl = System.Text.RegularExpressions.Regex.IsMatch(gdm, @"(?m)^\s*WaylandEnable\s*=\s*false");
            if (!xorgAl && xorg)
            {
                File.Copy("/etc/gdm3/custom.conf", "/etc/gdm3/custom.conf.voor-connect", true);
                // Every WaylandEnable line, commented or not, becomes WaylandEnable=false. If
                // there was none, the line goes under [daemon], and the old file was copied aside
                // first.
                gdm = System.Text.RegularExpressions.Regex.Replace(gdm,
                    @"(?m)^\s*#?\s*WaylandEnable\s*=.*$", "WaylandEnable=false");
                if (!gdm.Contains("WaylandEnable=false"))
                    gdm = gdm.Replace("[daemon]", "[daemon]\nWaylandEnable=false");
                File.WriteAllText("/etc/gdm3/custom.conf", gdm);
                Console.WriteLine("Wayland uitgezet in /etc/gdm3/custom.conf; na een herstart draait het bureaublad op Xorg.");
            }
            else if (!xorgAl)
                Console.WriteLine(
                    "Let op: dit bureaublad gebruikt waarschijnlijk Wayland, en dat is niet over te nemen.\n"
                    + "Installeer opnieuw met --xorg om Wayland uit te zetten (daarna herstarten).");
        }
    }

    public static int Verwijder()
    {
        // Removal also needs administrator or root rights.
        if (!IsBeheerder()) throw new UnauthorizedAccessException();

        if (OperatingSystem.IsWindows())
        {
            Run("sc", $"stop {WinDienst}", stil: true);
            WachtTotGestopt();
            Run("sc", $"delete {WinDienst}", stil: true);

            // Ook wat nog los draait uit de programmamap gaat weg, anders
            // blijft de map bezet.
            foreach (var p in Process.GetProcessesByName("connect-server"))
            {
                try
                {
                    // The current process is skipped so removal does not kill itself.
                    if (p.Id == Environment.ProcessId) continue;
                    // Processes whose module cannot be read throw here, and the empty catch skips
                    // them.
                    var bestand = p.MainModule?.FileName;
                    if (bestand != null
                        && Path.GetDirectoryName(bestand)!.Equals(WinMap, StringComparison.OrdinalIgnoreCase))
                        p.Kill();
                }
                catch { }
            }
            // De map kan pas weg als dit programma is afgesloten: dat doet
            // cmd even later.
            Process.Start(new ProcessStartInfo("cmd", "/c timeout /t 3 >nul & rmdir /s /q \"" + WinMap + "\"")
                { CreateNoWindow = true, UseShellExecute = false });
        }
        else
        {
            // disable --now both stops the unit and removes it from startup.
            Run("systemctl", $"disable --now {LinuxDienst}");
            if (File.Exists(Unit)) File.Delete(Unit);
            Run("systemctl", "daemon-reload");
            try { File.Delete("/usr/local/bin/connect-server"); } catch { }
            try { File.Delete(Path.Combine(LinuxMap, "connect-server")); } catch { }
            try { if (Directory.Exists(Path.Combine(LinuxMap, "update"))) Directory.Delete(Path.Combine(LinuxMap, "update"), true); } catch { }
            // The folder itself goes only when nothing else is left in it.
            try { if (!Directory.EnumerateFileSystemEntries(LinuxMap).Any()) Directory.Delete(LinuxMap); } catch { }
        }

        // De bestanden met ID en wachtwoord staan in een gedeelde map en
        // blijven daarom bewaard: bij opnieuw installeren krijgt deze computer
        // zo weer hetzelfde ID.
        Console.WriteLine($"Verwijderd. ID en wachtwoord blijven bewaard in {RelayInstelling.GedeeldeMap} (weg te gooien als je wilt).");
        return 0;
    }

    // De dienst opnieuw starten, bijvoorbeeld na een update.
    public static void HerstartDienst()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // If the service does not exist, nothing is done.
                if (Run("sc", $"query {WinDienst}", stil: true) != 0) return;
                Run("sc", $"stop {WinDienst}", stil: true);
                WachtTotGestopt();
                Run("sc", $"start {WinDienst}", stil: true);
            }
            else
                Run("systemctl", $"try-restart {LinuxDienst}", stil: true);
        }
        catch { }
    }

    /// <summary>
    /// Thrown by InstalleerLinux and caught in Installeer, which prints it and returns 3.
    /// </summary>
    public sealed class InstallatieFout(string bericht) : Exception(bericht);
}
