/*
 * Dispatches the agent's command line: the first argument picks a mode, and the remaining
 * arguments go to the installation or tray routines. The long-running modes build an AgentDienst
 * from the saved profile and relay settings, wire its events to logging or the console, and run it
 * until a cancellation token fires. Quick help instead uses a fresh certificate and a random code,
 * and asks at the console before each session. Window commands run on their own STA thread, and an
 * access-denied error from any command becomes exit code 2 with a hint to elevate.
 */
using Connect.Host;
using Connect.Kern;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Connect.Agent;

/// <summary>De opdrachtregel van de agent: dienst, installatie, wachtwoord, tray en losse hulp.</summary>
public static class Program
{
    /// <summary>
    /// Returns the process exit code: 0 on success, 1 for an unknown command or a failed step, 2
    /// when rights are missing, or whatever the installation and tray helpers return.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // No argument gives "", which reaches the default branch and shows either the guided
        // install or the usage text.
        var opdracht = args.FirstOrDefault() ?? "";
        try
        {
            switch (opdracht)
            {
                case "dienst":
                    if (OperatingSystem.IsWindows())
                    {
                        // ServiceBase.Run hands control to the Windows service control manager and
                        // blocks until the service stops; elsewhere the same agent loop runs
                        // directly.
                        System.ServiceProcess.ServiceBase.Run(new WinDienst());
                        return 0;
                    }
                    return await DraaiAgent(voorgrond: false);
                case "sessie":
                    return await DraaiAgent(voorgrond: false);
                case "voorgrond":
                    return await DraaiAgent(voorgrond: true);
                case "snelhulp":
                    return await Snelhulp();
                case "meet":
                    return Meet();
                case "installeer":
                    return Installatie.Installeer(args.Skip(1).ToArray());
                case "verwijder":
                    return Installatie.Verwijder();
                case "wachtwoord":
                    return Wachtwoord(args.ElementAtOrDefault(1));
                case "begeleid":
                    return Begeleid();
#if NETFRAMEWORK
                case "tray":
                    return Sta(() => Tray.Draai(args.Skip(1).ToArray()));
                case "wachtwoord-venster":
                    return Sta(() => Tray.WachtwoordVenster(args.Skip(1).ToArray()));
                case "bijwerken-venster":
                    return Sta(() => Tray.BijwerkenVenster(args.Skip(1).ToArray()));
                case "pauzeer":
                    return Tray.Pauzeer(false);
                case "hervat":
                    return Tray.Pauzeer(true);
#endif
                case "afdruk":
                    // Throwing here lets the shared catch below print the elevation hint and
                    // return 2.
                    if (!Installatie.IsBeheerder()) throw new UnauthorizedAccessException();
                    // The profile keeps the certificate as Base64; the loaded certificate is
                    // disposed once the fingerprint is printed.
                    using (var cert = Beveiliging.LaadCertificaat(Convert.FromBase64String(AgentProfiel.Laad().Certificaat)))
                        Console.WriteLine(Beveiliging.Vingerafdruk(cert));
                    return 0;
                case "id":
                    var profiel = AgentProfiel.Laad();
                    // An empty Id means the agent has not yet been registered by the relay.
                    Console.WriteLine(profiel.Id == ""
                        ? "Nog geen ID: de agent heeft de relay nog niet bereikt."
                        : RelayClient.NetteId(profiel.Id));
                    return 0;
                default:
                    // Een dubbelgeklikte exe heeft een eigen venster: begrijpelijk zijn, en zonder wachtende dienst erbij niet meteen sluiten.
                    if (opdracht == "" && OperatingSystem.IsWindows() && Win.GetConsoleProcessList(new uint[4], 4) == 1)
                        return Begeleid();
                    Console.WriteLine($"""
                        Connect server {RelayClient.Versie}

                          installeer [--wachtwoord X] [--naam N] [--geen-terminal]{(OperatingSystem.IsLinux() ? " [--xorg]" : "")}
                          verwijder
                          wachtwoord [X]
                          id
                          voorgrond
                          snelhulp
                        """);
                    // An empty command counts as asking for help and exits 0; an unrecognised
                    // command exits 1.
                    return opdracht == "" ? 0 : 1;
            }
        }
        catch (BeeldschermFout e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        catch (UnauthorizedAccessException)
        {
            // This also catches exceptions rethrown from Sta, so window commands get the same
            // hint.
            Console.Error.WriteLine(OperatingSystem.IsWindows()
                ? "Dit vraagt beheerdersrechten: start de opdrachtprompt als administrator."
                : "Dit vraagt rootrechten: gebruik sudo.");
            return 2;
        }
    }

    /// <summary>Een regel op de console en in de gedeelde map: de diensten lezen er de oorzaken van af.</summary>
    public static void Log(string s)
    {
        // Timestamps use local time.
        var regel = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {s}";
        Console.WriteLine(regel);
        // The log file is only kept on Windows; other platforms rely on the console output.
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var pad = Path.Combine(RelayInstelling.GedeeldeMap, "agent.log");
            // Above 2,000,000 bytes the log moves to agent.log.oud, overwriting the previous one,
            // so disk use stays near two files of that size.
            if (File.Exists(pad) && new FileInfo(pad).Length > 2_000_000) File.Move(pad, pad + ".oud", true);
            // Any file error is swallowed so that logging never throws into the caller.
            File.AppendAllText(pad, regel + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>Vensters vragen een STA-thread; een fout daarin komt ongewijzigd terug.</summary>
    private static int Sta(Func<int> werk)
    {
        var uit = 1;
        Exception fout = null;
        var thread = new Thread(() =>
        {
            try { uit = werk(); }
            catch (Exception e) { fout = e; }
        });
        // The apartment state must be set before Start; Windows Forms needs STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Join blocks the caller until the window code has finished, so the result is ready below.
        thread.Join();
        // ExceptionDispatchInfo rethrows with the original stack trace, so an
        // UnauthorizedAccessException still reaches the catch in Main.
        if (fout != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(fout);
        return uit;
    }

    /// <summary>Het beginpunt zelf: de bewaakte dienst en de losse test draaien hetzelfde.</summary>
    internal static async Task<int> DraaiAgent(bool voorgrond, CancellationToken dienstStopt = default)
    {
        // Per-monitor DPI-bewust: anders meten de schermen geschaald en klopt de verkleining niet.
        if (OperatingSystem.IsWindows()) Win.SetProcessDpiAwarenessContext(-4);
        Host.Bureaublad.Log = Log; // de codeerlog mee naar de gewone logs
        var profiel = AgentProfiel.Laad();
        if (!profiel.HeeftWachtwoord) Log("Let op: er is nog geen wachtwoord ingesteld (connect-server wachtwoord).");
        var relay = RelayInstelling.Laad();
        Direct.LogPad = Path.Combine(RelayInstelling.GedeeldeMap, "verbindingen.log");
        var agent = new AgentDienst(relay, profiel, voorgrond, terminalMogelijk: false);
        // Holds the most recent status: repeats are logged only once, and the status pipe below
        // derives "verbonden" from it.
        var laatste = "";
        agent.Status += s => { if (s == laatste) return; laatste = s; Log(s); };
        // On Windows the ID is also written to HKLM\SOFTWARE\Connect under Id; registry failures
        // are ignored so they cannot stop the agent.
        agent.IdBekend += id =>
        {
            Log("ID " + RelayClient.NetteId(id) + " bij relay " + relay.Adres);
            if (OperatingSystem.IsWindows())
            {
                try { Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Connect").SetValue("Id", id); }
                catch { }
            }
        };
        // Voor het tray-icoontje: alleen lezen, zonder de verbinding te kennen of aan te raken.
        StatusPipe.Start(() => new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = agent.Id,
            ["verbonden"] = laatste == "Klaar voor verbinding" || laatste.StartsWith("Verbonden met "),
            ["versie"] = RelayClient.Versie,
            ["pq"] = !agent.ZonderPq,
            ["naam"] = profiel.Naam != "" ? profiel.Naam : Environment.MachineName,
            ["sessies"] = agent.Sessies,
        });
        agent.SessieBegint += b => Log($"Sessie van {b.Naam} ({b.Ip})");
        agent.SessieEindigt += b => Log("Sessie van " + b.Naam + " afgelopen");
        // Not disposed: ProcessExit may still cancel it after DraaiAsync has returned.
        var stop = CancellationTokenSource.CreateLinkedTokenSource(dienstStopt);
        // Setting e.Cancel keeps Ctrl+C from killing the process, so DraaiAsync sees the cancelled
        // token and can shut down itself.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        // Covers a process ending by other means than Ctrl+C, such as the service stopping.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Cancel();
        await agent.DraaiAsync(stop.Token);
        return 0;
    }

    /// <summary>Eenmalige hulp: een tijdelijk certificaat en een code, en elke sessie vraagt eerst toestemming.</summary>
    private static async Task<int> Snelhulp()
    {
        var code = NieuweCode();
        // A brand-new certificate in an in-memory profile that is never saved here, so each
        // quick-help run has its own identity.
        var profiel = new AgentProfiel { Certificaat = Convert.ToBase64String(Beveiliging.NieuwCertificaat("Connect snelhulp")) };
        var agent = new AgentDienst(RelayInstelling.Laad(), profiel, voorgrond: true, terminalMogelijk: false);
        agent.ZetCode(code);
        // Serialises consent prompts so that two simultaneous requests do not mix their questions
        // and answers on the console.
        var slot = new SemaphoreSlim(1, 1); // één vraag tegelijk
        agent.VraagToestemming = async b =>
        {
            await slot.WaitAsync();
            try
            {
                Console.WriteLine("\nIemand wil deze computer overnemen. Gecontroleerd e-mailadres:\n\n    " + b.Adres + "\n");
                Console.WriteLine($"Internetadres: {b.Ip}. Zelf opgegeven naam (niet gecontroleerd): {b.Naam}");
                Console.Write("Toestaan? [j/N] ");
                // ReadLine runs on the thread pool so the callback can await; closed input yields
                // null, which counts as refusal.
                var antwoord = await Task.Run(Console.ReadLine);
                // Only "j", "ja" or "y" (trimmed, any case) grant access; a bare Enter refuses,
                // matching the [j/N] default.
                return antwoord?.Trim().ToLowerInvariant() is "j" or "ja" or "y";
            }
            finally { slot.Release(); }
        };
        agent.ZonderAdresGeweigerd += () => Console.WriteLine("Een verzoek zonder bevestigd e-mailadres is geweigerd.");
        agent.IdBekend += id => Console.WriteLine($"\n  Uw ID:   {RelayClient.NetteId(id)}\n  Code:    {code}\n\nGeef deze twee door aan wie u helpt. Stoppen: Ctrl+C.");
        agent.Status += s => { if (!s.StartsWith("Klaar")) Console.WriteLine(s); };
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        await agent.DraaiAsync(stop.Token);
        return 0;
    }

    /// <summary>Wat het pakken, verkleinen en coderen van het scherm kost.</summary>
    private static int Meet()
    {
        // Same DPI setting as the agent, so the measured screen size is in physical pixels.
        if (OperatingSystem.IsWindows()) Win.SetProcessDpiAwarenessContext(-4);
        using var desktop = Host.Bureaublad.Maak();
        // Only the first screen is measured.
        var scherm = desktop.Schermen()[0];
        var beeld = new Host.Beeld();
        var encoder = new Host.Coder();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Millisecond totals over ten rounds; the averages use integer division, so a total of 137
        // ms prints as 13 ms.
        long pak = 0, code = 0, bytes = 0;
        for (var i = 0; i < 10; i++)
        {
            sw.Restart();
            desktop.Pak(scherm, beeld);
            pak += sw.ElapsedMilliseconds;
            // Vergeet is called before every encode so that each round measures coding a whole
            // frame, as the output line says.
            encoder.Vergeet();
            sw.Restart();
            var gecodeerd = encoder.Maak(beeld, i);
            code += sw.ElapsedMilliseconds;
            // A null result counts as zero bytes.
            bytes += gecodeerd?.Length ?? 0;
        }
        // Bytes are averaged then divided by 1024: a total of 5,242,880 bytes prints as 512 KB per
        // frame.
        Console.WriteLine($"{scherm.B}x{scherm.H}: pakken {pak / 10} ms, coderen heel beeld {code / 10} ms, {bytes / 10 / 1024} KB per beeld");
        var klein = new Host.Beeld();
        long verklein = 0; code = 0; bytes = 0;
        for (var i = 0; i < 10; i++)
        {
            // In this loop the capture itself is not timed; only scaling and encoding are.
            desktop.Pak(scherm, beeld);
            sw.Restart();
            // The scaled frame is written into the reused klein buffer, whose size is printed
            // after the loop.
            var verkleind = Host.Beeld.Verklein(beeld, 1900, 1000, klein);
            verklein += sw.ElapsedMilliseconds;
            encoder.Vergeet();
            sw.Restart();
            var gecodeerd = encoder.Maak(verkleind, i);
            code += sw.ElapsedMilliseconds;
            bytes += gecodeerd?.Length ?? 0;
        }
        Console.WriteLine($"verkleind naar {klein.B}x{klein.H}: verkleinen {verklein / 10} ms, coderen {code / 10} ms, {bytes / 10 / 1024} KB per beeld");
        return 0;
    }

    /// <summary>Zonder verstand van dienst of terminal: activeren, wachtwoord vragen, installeren. Voor een dubbelgeklikte exe.</summary>
    private static int Begeleid()
    {
        Console.Title = "Connect server installeren";
        // Without admin rights on Windows the exe restarts itself with the runas verb, which shows
        // the UAC prompt; the elevated copy continues in begeleid and this process exits 0.
        if (OperatingSystem.IsWindows() && !Installatie.IsBeheerder())
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!, "begeleid") { UseShellExecute = true, Verb = "runas" });
                return 0;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Console.WriteLine("Zonder beheerdersrechten kan Connect hier niet geïnstalleerd worden.");
                return Wacht(1);
            }
        }
        Console.WriteLine("Connect server " + RelayClient.Versie);
        Console.WriteLine();
        Console.WriteLine("Hiermee is deze computer altijd op afstand bereikbaar met ConnectAdmin, ook als er niemand ingelogd is.");
        Console.WriteLine();
        var profiel = AgentProfiel.Laad();
        string wachtwoord = null;
        // Loops until a usable password: at least 8 characters and typed the same twice, or a bare
        // Enter when one already exists, which leaves wachtwoord null.
        while (true)
        {
            Console.Write(profiel.HeeftWachtwoord ? "Nieuw wachtwoord (Enter: het huidige houden): " : "Kies een wachtwoord (minstens 8 tekens): ");
            var eerste = LeesVerborgen();
            // An empty entry without an existing password falls through to the length check and is
            // rejected.
            if (eerste == "" && profiel.HeeftWachtwoord) break;
            if (eerste.Length < 8) { Console.WriteLine("Te kort: minstens 8 tekens."); Console.WriteLine(); continue; }
            Console.Write("Nog een keer: ");
            if (LeesVerborgen() != eerste) { Console.WriteLine("De twee wachtwoorden zijn niet gelijk."); Console.WriteLine(); continue; }
            wachtwoord = eerste;
            break;
        }
        Console.WriteLine();
        // A null password installs without --wachtwoord; Installeer's result becomes the exit code
        // after the Enter prompt.
        return Wacht(Installatie.Installeer(wachtwoord == null ? [] : ["--wachtwoord", wachtwoord]));
    }

    /// <summary>
    /// Keeps a double-clicked console window open until Enter, then passes the given code through.
    /// </summary>
    private static int Wacht(int code)
    {
        Console.WriteLine();
        Console.WriteLine("Druk op Enter om dit venster te sluiten.");
        Console.ReadLine();
        return code;
    }

    /// <summary>Een code van twee delen van vier cijfers.</summary>
    public static string NieuweCode() =>
        RandomNumberGenerator.GetInt32(1000, 10000) + "-" + RandomNumberGenerator.GetInt32(1000, 10000);

    /// <summary>Stelt het wachtwoord van de agent in en herstart de dienst.</summary>
    private static int Wachtwoord(string nieuw)
    {
        // Without an argument the password is read hidden and must be typed twice; given on the
        // command line it is taken without confirmation.
        if (nieuw == null)
        {
            Console.Write("Nieuw wachtwoord: ");
            nieuw = LeesVerborgen();
            Console.Write("Nog een keer: ");
            if (LeesVerborgen() != nieuw) { Console.Error.WriteLine("De twee wachtwoorden zijn niet gelijk."); return 1; }
        }
        // The 8-character minimum applies to both ways of entry.
        if (nieuw.Length < 8) { Console.Error.WriteLine("Kies een wachtwoord van minstens 8 tekens."); return 1; }
        var profiel = AgentProfiel.Laad();
        profiel.ZetWachtwoord(nieuw);
        profiel.Bewaar();
        Console.WriteLine("Wachtwoord ingesteld. Het geldt meteen voor nieuwe verbindingen na een herstart van de dienst.");
        // The service is restarted because, per the message above, a new password only takes
        // effect after a restart.
        Installatie.HerstartDienst();
        return 0;
    }

    private static string LeesVerborgen()
    {
        // ReadKey cannot be used on redirected input, so piped input is read as one plain line.
        if (Console.IsInputRedirected) return Console.ReadLine() ?? "";
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // Passing true suppresses echo, so typed characters stay off the screen.
            var toets = Console.ReadKey(true);
            if (toets.Key == ConsoleKey.Enter) break;
            // Backspace removes the last character and is ignored when nothing has been typed yet.
            if (toets.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
            // Other control keys such as Tab or Escape are dropped.
            if (!char.IsControl(toets.KeyChar)) sb.Append(toets.KeyChar);
        }
        // Enter was not echoed, so the cursor is moved to the next line here.
        Console.WriteLine();
        return sb.ToString();
    }
}
