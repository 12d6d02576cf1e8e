/*
 * What the tests share: the built programs, one Xvfb screen (2560x1440) and the relay stand-in on
 * the ports of src/relay.json, both started once and stopped when the tests end. The agent keeps
 * its profile in /var/lib/connect; a profile already there is put aside and put back afterwards.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Connect.Tests;

static class Omgeving
{
    public static readonly string Wortel = Zoek(AppContext.BaseDirectory);
    public static readonly string Server = Path.Combine(Wortel, "src/bin/Debug/net10.0/connect-server");
    public static readonly string Vensters = Path.Combine(Wortel, "src/bin/Debug/net48/connect-server.exe");
    public const string Scherm = ":77";
    const string Profiel = "/var/lib/connect", Opzij = "/var/lib/connect.voor-tests";

    static Omgeving()
    {
        if (Directory.Exists(Profiel) && !Directory.Exists(Opzij)) Directory.Move(Profiel, Opzij);
        var xvfb = Process.Start("Xvfb", Scherm + " -screen 0 2560x1440x24 -nolisten tcp");
        var relay = new Lopend("dotnet", Path.Combine(Wortel, "stubs/relay/bin/Debug/net10.0/relay-stub.dll"));
        relay.Wacht("luistert");
        Thread.Sleep(1000);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            relay.Stop();
            xvfb.Kill();
            if (!Directory.Exists(Opzij)) return;
            if (Directory.Exists(Profiel)) Directory.Delete(Profiel, true);
            Directory.Move(Opzij, Profiel);
        };
    }

    static string Zoek(string map) => Directory.Exists(Path.Combine(map, "stubs")) ? map : Zoek(Path.GetDirectoryName(map.TrimEnd('/'))!);

    public static void Leeg()
    {
        if (Directory.Exists(Profiel)) Directory.Delete(Profiel, true);
    }

    public static ProcessStartInfo Info(string exe, string args)
    {
        var info = new ProcessStartInfo(exe, args)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Wortel,
        };
        info.Environment["DISPLAY"] = Scherm;
        info.Environment["PATH"] = Path.Combine(Wortel, "stubs/systemd") + ":" + Environment.GetEnvironmentVariable("PATH");
        return info;
    }

    /// <summary>Runs a command to its end: exit code and stdout+stderr.</summary>
    public static (int Code, string Uit) Draai(string exe, string args, string invoer = "")
    {
        var p = new Lopend(exe, args);
        p.Proces.StandardInput.Write(invoer);
        p.Proces.StandardInput.Close();
        Assert.True(p.Proces.WaitForExit(120_000), exe + " " + args + " liep vast:\n" + p.Uit);
        p.Proces.WaitForExit();
        return (p.Proces.ExitCode, p.Uit);
    }

    public static (int Code, string Uit) Kijk(string id, string opties) =>
        Draai("dotnet", $"{Path.Combine(Wortel, "stubs/relay/bin/Debug/net10.0/relay-stub.dll")} kijk {id} {opties}");

    public static (int Code, string Uit) Mono(string args) => Draai("mono", Vensters + " " + args);
}

/// <summary>A running program whose output is collected while it runs.</summary>
sealed class Lopend
{
    public readonly Process Proces;
    readonly StringBuilder _uit = new();

    public Lopend(string exe, string args, Action<ProcessStartInfo> zet = null)
    {
        var info = Omgeving.Info(exe, args);
        zet?.Invoke(info);
        Proces = new Process { StartInfo = info };
        Proces.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_uit) _uit.AppendLine(e.Data); };
        Proces.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_uit) _uit.AppendLine(e.Data); };
        Proces.Start();
        Proces.BeginOutputReadLine();
        Proces.BeginErrorReadLine();
    }

    public string Uit { get { lock (_uit) return _uit.ToString(); } }

    /// <summary>Waits until the output holds the text, and returns the output.</summary>
    public string Wacht(string tekst, int seconden = 30)
    {
        for (var i = 0; i < seconden * 10 && !Uit.Contains(tekst); i++) Thread.Sleep(100);
        Assert.Contains(tekst, Uit);
        return Uit;
    }

    /// <summary>Ctrl+C, as a user stops it; the exit code.</summary>
    public int Stop()
    {
        if (!Proces.HasExited) Process.Start("kill", "-INT " + Proces.Id).WaitForExit();
        if (!Proces.WaitForExit(15_000)) Proces.Kill(true);
        Proces.WaitForExit();
        return Proces.ExitCode;
    }
}
