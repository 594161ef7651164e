using System.Numerics;
using System.Security.Cryptography;

namespace Oblatix.ManicTime.Server;

public static class RandomIdFactory
{
    /// <summary>
    /// A random non-negative 128-bit number.
    /// </summary>
    public static BigInteger BigRandom() => new(RandomNumberGenerator.GetBytes(16), isUnsigned: true);
}
