/*
 * The server's TLS identity: a self-signed RSA certificate made once with BouncyCastle (Mono has no
 * CertificateRequest) and kept with its key as server.pfx in the data folder. Clients pin its
 * SHA-256 fingerprint, so it must not change across restarts.
 */
namespace Cablink.Server;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

public sealed class ServerIdentity
{
    public X509Certificate2 Certificate { get; }

    /// <summary>SHA-256 of the certificate, in upper-case hex.</summary>
    public string Fingerprint { get; }

    private ServerIdentity(X509Certificate2 certificate)
    {
        Certificate = certificate;
        Fingerprint = Convert.ToHexString(SHA256.HashData(certificate.RawData));
    }

    public static ServerIdentity LoadOrCreate(string dataDir, string name)
    {
        string path = Path.Combine(dataDir, "server.pfx");
        if (!File.Exists(path))
            File.WriteAllBytes(path, CreatePfx(name));
        return new ServerIdentity(new X509Certificate2(File.ReadAllBytes(path), "",
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet));
    }

    private static byte[] CreatePfx(string name)
    {
        var random = new SecureRandom();
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(random, 2048));
        var keys = keyGen.GenerateKeyPair();
        var subject = new X509Name("CN=" + name.Replace(",", " ").Replace("=", " "));
        var gen = new X509V3CertificateGenerator();
        gen.SetSerialNumber(BigInteger.ProbablePrime(120, random));
        gen.SetIssuerDN(subject);
        gen.SetSubjectDN(subject);
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(DateTime.UtcNow.AddYears(20));
        gen.SetPublicKey(keys.Public);
        var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

        var store = new Pkcs12StoreBuilder().Build();
        store.SetKeyEntry("server", new AsymmetricKeyEntry(keys.Private), [new X509CertificateEntry(cert)]);
        using var stream = new MemoryStream();
        store.Save(stream, [], random);
        return stream.ToArray();
    }
}
