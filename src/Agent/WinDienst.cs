/*
 * The Windows service: it runs the same agent as 'voorgrond' does and stops it when the service
 * control manager stops the service.
 */
using System.ServiceProcess;

namespace Connect.Agent;

internal sealed class WinDienst : ServiceBase
{
    readonly CancellationTokenSource _stop = new();
    Task _agent;

    public WinDienst() => ServiceName = "ConnectServer";

    protected override void OnStart(string[] args) => _agent = Program.DraaiAgent(false, _stop.Token);

    protected override void OnStop()
    {
        _stop.Cancel();
        _agent?.Wait(TimeSpan.FromSeconds(10));
    }
}
