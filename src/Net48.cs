/*
 * For the net48 build only: the few newer .NET members that the sources call and that neither
 * .NET Framework 4.8 nor the served Polyfill package has.
 */
#if NETFRAMEWORK
using System.IO.Pipes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Connect;

internal static class Net48
{
    [DllImport("libc", SetLastError = true)]
    static extern int symlink(string doel, string pad);

    extension(File)
    {
        /// <summary>Alleen buiten Windows nodig (de koppeling in /usr/local/bin).</summary>
        public static FileSystemInfo CreateSymbolicLink(string pad, string doel)
        {
            if (symlink(doel, pad) != 0) throw new IOException("Koppeling " + pad + " mislukt (fout " + Marshal.GetLastWin32Error() + ").");
            return new FileInfo(pad);
        }
    }

    extension(ExceptionDispatchInfo)
    {
        public static void Throw(Exception fout) => ExceptionDispatchInfo.Capture(fout).Throw();
    }
}

internal static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string naam, PipeDirection richting, int aantal, PipeTransmissionMode soort, PipeOptions opties,
        int inBuffer, int uitBuffer, PipeSecurity veiligheid, HandleInheritability erven) =>
        new(naam, richting, aantal, soort, opties, inBuffer, uitBuffer, veiligheid, erven);
}
#endif
