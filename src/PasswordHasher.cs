/*
 * PBKDF2 with HMAC-SHA256 and a random 16-byte salt per password; the iteration count is stored
 * with each hash so it can be raised later without breaking older accounts.
 */
namespace Cablink.Server;

using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

public static class PasswordHasher
{
    private const int Iterations = 100_000;

    public static (byte[] Hash, byte[] Salt, int Iterations) Hash(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return (Derive(password, salt, Iterations), salt, Iterations);
    }

    public static bool Verify(string password, byte[] hash, byte[] salt, int iterations) =>
        CryptographicOperations.FixedTimeEquals(Derive(password, salt, iterations), hash);

    private static byte[] Derive(string password, byte[] salt, int iterations)
    {
        var gen = new Pkcs5S2ParametersGenerator(new Sha256Digest());
        gen.Init(Encoding.UTF8.GetBytes(password), salt, iterations);
        return ((KeyParameter)gen.GenerateDerivedMacParameters(256)).GetKey();
    }
}
