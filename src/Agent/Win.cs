/*
 * Windows calls that Program needs; they are reached only on Windows.
 */
using System.Runtime.InteropServices;

namespace Connect.Agent;

internal static class Win
{
    /// <summary>Hoeveel processen deze console delen; 1 betekent een eigen venster (dubbelgeklikt).</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint GetConsoleProcessList(uint[] processen, uint aantal);

    /// <summary>-4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SetProcessDpiAwarenessContext(nint context);
}
