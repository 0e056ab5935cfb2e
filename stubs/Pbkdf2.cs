// Stand-in for .NET 8's static Rfc2898DeriveBytes.Pbkdf2, which net48 lacks: it hands on to
// net48's Rfc2898DeriveBytes(byte[], byte[], int, HashAlgorithmName).
using System.Security.Cryptography;

namespace ParcheadorDRV3;

internal static class Pbkdf2Extension
{
    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return pbkdf2.GetBytes(outputLength);
        }
    }
}
