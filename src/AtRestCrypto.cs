/*
 * AES-256-GCM for the text that Database stores. A blob is a 12-byte random nonce followed by the
 * ciphertext and its 16-byte tag; the context string is the associated data, so a blob only opens
 * with the key and the context it was sealed with. The key is made once and kept in atrest.key,
 * protected for this machine with DPAPI where Windows provides it. BouncyCastle does the cipher,
 * as Mono has no AesGcm.
 */
namespace Cablink.Server;

using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

public sealed class AtRestCrypto(byte[] key)
{
    private const int NonceBytes = 12;
    private const int TagBits = 128;

    public static AtRestCrypto LoadOrCreate(string dataDir)
    {
        string path = Path.Combine(dataDir, "atrest.key");
        bool dpapi = Environment.OSVersion.Platform == PlatformID.Win32NT;
        if (File.Exists(path))
        {
            byte[] stored = File.ReadAllBytes(path);
            return new AtRestCrypto(dpapi ? ProtectedData.Unprotect(stored, null, DataProtectionScope.LocalMachine) : stored);
        }
        byte[] key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, dpapi ? ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine) : key);
        return new AtRestCrypto(key);
    }

    public byte[] Encrypt(string text, string context)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceBytes);
        byte[] result = Run(true, nonce, context, Encoding.UTF8.GetBytes(text), 0);
        return [.. nonce, .. result];
    }

    /// <summary>Throws <see cref="CryptographicException"/> for a wrong key or context, or a changed blob.</summary>
    public string Decrypt(byte[] blob, string context)
    {
        if (blob.Length < NonceBytes + TagBits / 8)
            throw new CryptographicException("Données chiffrées trop courtes.");
        return Encoding.UTF8.GetString(Run(false, blob.AsSpan(0, NonceBytes).ToArray(), context, blob, NonceBytes));
    }

    private byte[] Run(bool encrypt, byte[] nonce, string context, byte[] input, int offset)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), TagBits, nonce, Encoding.UTF8.GetBytes(context)));
        var output = new byte[gcm.GetOutputSize(input.Length - offset)];
        try
        {
            int n = gcm.ProcessBytes(input, offset, input.Length - offset, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException ex)
        {
            throw new CryptographicException(ex.Message, ex);
        }
        return output;
    }
}
