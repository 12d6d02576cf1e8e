/*
 * Serves a one-line JSON status over a local named pipe from a background thread, and reads it
 * back for the tray. Start loops forever: it creates a single-instance, outbound-only pipe, waits
 * for one client, writes one fresh snapshot from the callback, then disposes the pipe and creates
 * a new one. Lees connects with a timeout, reads that line and parses it, returning null on any
 * failure.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Connect.Agent;

/// <summary>Het tray-icoontje als instrument: één kant op, leesbaar voor wie als gebruiker aanmeldt, schrijven alleen van de dienst.</summary>
internal static class StatusPipe
{
    /// <summary>
    /// The same name is used by the server in Start and the client in Lees.
    /// </summary>
    public const string Naam = "ConnectServer-status";

    /// <summary>
    /// The callback runs once per connected client, so every reader gets the values current at that
    /// moment.
    /// </summary>
    public static void Start(Func<JsonObject> status)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Expliciete rechten: de dienst draait als SYSTEM, en zonder deze regels kan de tray als gebruiker de pijp niet openen.
                    var veiligheid = OperatingSystem.IsWindows() ? new PipeSecurity() : null;
                    // Niemand via het netwerk.
                    veiligheid?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
                    veiligheid?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    veiligheid?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    // Aangemelde gebruikers mogen alleen lezen, zodat de tray de status kan tonen.
                    veiligheid?.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                        PipeAccessRights.ReadData | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.ReadAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
                        System.Security.AccessControl.AccessControlType.Allow));
                    // The running account also gets full control, so the pipe can be created when
                    // the process does not run as SYSTEM.
                    veiligheid?.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
                    // One instance and zero buffer sizes: a single client per cycle, and the next
                    // one can connect only after this pipe is recreated.
                    using var pijp = veiligheid == null ? new NamedPipeServerStream(Naam, PipeDirection.Out, 1) : NamedPipeServerStreamAcl.Create(Naam, PipeDirection.Out, 1,
                        PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, veiligheid, HandleInheritability.None);
                    // Blocks this background thread until a reader connects.
                    pijp.WaitForConnection();
                    var data = Encoding.UTF8.GetBytes(status().ToJsonString() + "\n");
                    pijp.Write(data);
                    pijp.Flush();
                    // Wachten tot de lezer alles heeft, anders gaat het bericht bij het sluiten verloren.
                    try { pijp.WaitForPipeDrain(); }
                    catch { }
                }
                catch (Exception e)
                {
                    // De fout naar de log, en na een pauze opnieuw.
                    Program.Log("Statuspipe: " + e.Message);
                    // The pause keeps a failure that repeats from spinning the loop and flooding
                    // the log.
                    Thread.Sleep(5000);
                }
            }
        }) { IsBackground = true, Name = "statuspipe" }.Start();
    }

    /// <summary>
    /// Waits up to 800 ms by default for the server; a timeout, an absent server, empty input or
    /// JSON that is not an object all give null.
    /// </summary>
    public static JsonObject Lees(int ms = 800)
    {
        try
        {
            using var pijp = new NamedPipeClientStream(".", Naam, PipeDirection.In);
            pijp.Connect(ms);
            using var lezer = new StreamReader(pijp, Encoding.UTF8);
            // ReadLine stops at the newline the server appends; an empty string makes Parse throw,
            // which the catch turns into null.
            return JsonNode.Parse(lezer.ReadLine() ?? "") as JsonObject;
        }
        catch
        {
            return null;
        }
    }
}
