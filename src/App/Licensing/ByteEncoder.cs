using System;

namespace App.Licensing
{
    /// <summary>
    /// Encodes bytes as lower-case hexadecimal text.
    /// </summary>
    internal static class ByteEncoder
    {
        internal static string A(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
