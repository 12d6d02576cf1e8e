/*
 * The agent's identity: a self-signed RSA certificate whose private key signs the relay's
 * challenge, and its fingerprint for reading aloud.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Connect.Kern;

public static class Beveiliging
{
    /// <summary>Een nieuw certificaat met sleutel, als PKCS#12.</summary>
    public static byte[] NieuwCertificaat(string naam)
    {
        using var rsa = RSA.Create(2048);
        var aanvraag = new CertificateRequest(new X500DistinguishedName("CN=" + naam.Replace(",", " ")), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = aanvraag.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
        return cert.Export(X509ContentType.Pfx);
    }

    public static X509Certificate2 LaadCertificaat(byte[] pfx) => new(pfx, (string)null, X509KeyStorageFlags.Exportable);

    /// <summary>SHA-256 van het certificaat, in paren hexcijfers.</summary>
    public static string Vingerafdruk(X509Certificate2 cert)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace('-', ':');
    }
}
