/*
 * Decides whether a program file carries a signature from the expected publisher: it returns null
 * when the file passes and a Dutch explanation when it does not. Probleem first has Windows judge
 * the signature through WinVerifyTrust, and Uitleg turns any non-zero status into text. Only after
 * that does it read the signer certificate and pass it to Keur, which checks the subject, the
 * identity OID in the enhanced key usage and the thumbprint of the chain's root. Exceptions while
 * reading become messages and are not thrown.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Connect;

// Controleert of een programmabestand ondertekend is door de uitgever die we
// kennen (Microsoft Artifact Signing).
//
// Drie stappen, in deze volgorde:
//   1. Windows keurt de handtekening (WinVerifyTrust): geldig en niet
//      ingetrokken.
//   2. De uitgever erin is de naam en de organisatie die we kennen.
//   3. Het certificaat draagt onze identiteit bij Artifact Signing en de
//      keten eindigt bij het vastgezette wortelcertificaat.
public static class Handtekening
{
    // Wat op de handtekening moet staan.
    public const string Uitgever = "Norralor ICT";
    /// <summary>
    /// Keur compares this with cert.Subject using ordinal string equality, so component order,
    /// spacing and casing must match the way .NET formats the subject exactly.
    /// </summary>
    public const string Onderwerp = "CN=Norralor ICT, O=Norralor ICT, L=Voorbeelddorp, "
        + "S=Voorbeeldprovincie, C=NL";

    // Onze identiteit bij Artifact Signing. Staat als OID (de standaardcode voor
    // een kenmerk) in het certificaat.
    public static readonly string[] Identiteit =
    [
        "<ARTIFACT-SIGNING-IDENTITEIT-OID>"
    ];

    // De vingerafdruk van het wortelcertificaat waarop de keten van ons
    // certificaat moet eindigen.
    public const string Wortel = "F40042E2E5F7E8EF8189FED15519AECE42C3BFA2";

    // WinVerifyTrust-structuren.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        /// <summary>
        /// cbStruct receives the marshalled size of this struct, and the field order follows the
        /// native file-info layout that WinVerifyTrust reads.
        /// </summary>
        public int cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    /// <summary>
    /// The fields mirror the native trust-data structure in order, so reordering, adding or
    /// removing one changes the layout the native call reads.
    /// </summary>
    private struct WinTrustData
    {
        public int cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public nint pFile;
        public int dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public nint pSignatureSettings;
    }

    /// <summary>
    /// A return of 0 means Windows accepts the signature; any other value goes to Uitleg.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid actie, ref WinTrustData data);

    // Wat er aan de handtekening niet klopt.
    // Niets als het in orde is: dan mag het programma doorgaan.
    public static string? Probleem(string pad)
    {
        // 1. De handtekening zelf, met de politiek van Windows.
        int stand = Controleer(pad);
        // A non-zero status stops here, before the certificate is read at all.
        if (stand != 0) return Uitleg(stand);

        // 2/3. Het certificaat dat erachter zit.
        try
        {
            // CreateFromSignedFile takes the signer certificate from the file's Authenticode
            // signature; wrapping it in X509Certificate2 gives access to extensions and chain
            // building, and using disposes it.
            using var cert = new X509Certificate2(
                X509Certificate.CreateFromSignedFile(pad));
            return Keur(cert);
        }
        catch (Exception ex)
        {
            return "De handtekening is niet te lezen: " + ex.Message;
        }
    }

    /// <summary>
    /// Public so a certificate obtained elsewhere can be judged by the same subject, identity and
    /// root rules.
    /// </summary>
    public static string? Keur(X509Certificate2 cert)
    {
        try
        {
            // 2. De uitgever zoals ze in het certificaat staat.
            if (cert.Subject != Onderwerp)
                return $"Het programma is ondertekend door {cert.GetNameInfo(X509NameType.SimpleName, false)}, niet door {Uitgever}.";

            // 3. Onze identiteit bij Artifact Signing staat in het
            // 'enhanced key usage' van het certificaat.
            var usages = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                .SelectMany(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
                .Select(o => o.Value).ToHashSet();
            // The check passes when at least one OID in Identiteit appears among the values of
            // every enhanced key usage extension on the certificate.
            if (!Identiteit.Any(usages.Contains))
                return "Het programma is ondertekend met een certificaat op naam van Norralor ICT, maar niet met onze identiteit bij Artifact Signing.";

            // De keten moet eindigen bij het vastgezette wortelcertificaat.
            // Intrekking heeft Windows in stap 1 al nagekeken.
            using var keten = new X509Chain();
            // Revocation is left out here because step 1 asked WinVerifyTrust to check the whole
            // chain.
            keten.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Expiry does not count as a chain error, so a certificate whose validity period has
            // ended still gets its root compared.
            keten.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
            keten.Build(cert);
            // The last element is the top of the chain that could be built; an empty chain gives
            // "", which never matches Wortel.
            var wortel = keten.ChainElements.Count > 0
                ? keten.ChainElements[^1].Certificate.Thumbprint : "";
            // Thumbprints are hex strings, so casing is ignored.
            if (!string.Equals(wortel, Wortel, StringComparison.OrdinalIgnoreCase))
                return "Het certificaat van het programma komt niet van de verwachte uitgever (Microsoft Artifact Signing).";
        }
        catch (Exception ex)
        {
            return "De handtekening is niet te lezen: " + ex.Message;
        }
        return null;
    }

    private static int Controleer(string pad)
    {
        var finfo = new WinTrustFileInfo
        {
            cbStruct = Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = pad,
        };
        // Unmanaged memory is needed because WinTrustData holds only a pointer to the file info;
        // the finally block frees it on every path.
        var finfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(finfo, finfoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,            // WTD_UI_NONE: geen vensters
                dwUnionChoice = 1,         // WTD_CHOICE_FILE
                pFile = finfoPtr,
                fdwRevocationChecks = 1,   // WTD_REVOKE_WHOLECHAIN: ook intrekking nakijken
                dwProvFlags = 0x80,        // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            // WINTRUST_ACTION_GENERIC_VERIFY_V2
            var actie = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            // dwStateAction stays 0, so no state handle is returned and nothing has to be closed
            // afterwards.
            return WinVerifyTrust((nint)(-1), ref actie, ref data);
        }
        finally
        {
            // DestroyStructure releases the path string that StructureToPtr allocated for the
            // LPWStr field, before the block itself is freed.
            Marshal.DestroyStructure<WinTrustFileInfo>(finfoPtr);
            Marshal.FreeHGlobal(finfoPtr);
        }
    }

    /// <summary>
    /// Known status codes get a specific message, and both codes of the first pair share the
    /// "cannot check revocation now" text. Any other code appears as eight hex digits, so -1 is
    /// shown as 0xFFFFFFFF.
    /// </summary>
    public static string Uitleg(int r) => r switch
    {
        -2146885614 or -2146885613 =>
            "Of de handtekening is ingetrokken, is nu niet na te gaan (geen verbinding met de lijst van Microsoft). Probeer het later opnieuw.",
        -2146762484 => "Het certificaat waarmee het programma is ondertekend, is ingetrokken.",
        -2146762482 =>
            "Of de handtekening is ingetrokken, kon niet worden nagegaan (de controle bij Microsoft mislukte). Zorg dat deze computer www.microsoft.com en oneocsp.microsoft.com kan bereiken (http, poort 80), en probeer het opnieuw.",
        _ => $"Het programma is niet (geldig) ondertekend (code 0x{r:X8}).",
    };
}
