using System.Security.Cryptography;

namespace App.Licensing;

/// <summary>
/// Token generator backed by 128 random bits.
/// </summary>
internal static class TokenGenerator
{
    /// <summary>
    /// Generate a token from 16 bytes of cryptographically-secure randomness
    /// (<see cref="RandomNumberGenerator"/>), encoded by <see cref="ByteEncoder"/>.
    /// </summary>
    internal static string CreateToken()
    {
        byte[] bytes = new byte[16];
        using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        // The token carries exactly the 16 random bytes, so its entropy never depends on how
        // ByteEncoder.A lays them out.
        return ByteEncoder.A(bytes);
    }
}
