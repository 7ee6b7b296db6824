/*
 * Verifies Ed25519 signatures with BigInteger arithmetic modulo P = 2^255 − 19, keeping points in
 * extended twisted Edwards coordinates (X, Y, Z, T). Verify turns the key and the first 32
 * signature bytes into points with Decode, reads the last 32 bytes as the scalar s, and derives h
 * from a SHA-512 hash reduced modulo L. It then uses Mul, Add and Equal to check s·Base against R
 * + h·A. Mul uses double-and-add, so Add also does the doubling.
 */
using System.Numerics;
using System.Security.Cryptography;

namespace Altevio;

/// <summary>Minimal Ed25519 verification, RFC 8032 / extended twisted Edwards.</summary>
internal static class Ed25519
{
    static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    static readonly BigInteger L =
        BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
    static readonly BigInteger D = Mod(-121665 * Inv(121666));
    static readonly BigInteger D2 = Mod(2 * D);
    /// <summary>
    /// 2^((P−1)/4) mod P is a square root of −1, used when Decode's candidate gives v·x² = −u
    /// instead of u.
    /// </summary>
    static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

    private sealed record Point(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    static readonly Point Identity = new(0, 1, 1, 0);
    static readonly Point Base = Decode(Convert.FromHexString(
        "5866666666666666666666666666666666666666666666666666666666666666"))!;

    private static BigInteger Mod(BigInteger a)
    {
        // C# % keeps the dividend's sign, so −3 % P is −3 and adding P yields P − 3.
        BigInteger r = a % P;
        return r.Sign >= 0 ? r : r + P;
    }

    /// <summary>
    /// Fermat inversion works because P is prime; Inv(0) yields 0.
    /// </summary>
    private static BigInteger Inv(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

    private static Point Add(Point a, Point b)
    {
        BigInteger A = Mod((a.Y - a.X) * (b.Y - b.X));
        BigInteger B = Mod((a.Y + a.X) * (b.Y + b.X));
        BigInteger C = Mod(a.T * D2 % P * b.T);
        BigInteger Dd = Mod(2 * a.Z * b.Z);
        BigInteger E = B - A;
        BigInteger F = Dd - C;
        BigInteger G = Dd + C;
        BigInteger H = B + A;
        return new Point(Mod(E * F), Mod(G * H), Mod(F * G), Mod(E * H));
    }

    private static Point Mul(BigInteger k, Point p)
    {
        Point q = Identity;
        // Scans k from its top bit: for k = 5 (101), q goes Identity, p, 2p, 4p, 5p; k = 0 returns
        // Identity.
        for (int i = (int)k.GetBitLength() - 1; i >= 0; i--)
        {
            q = Add(q, q);
            if (!((k >> i) & 1).IsEven) q = Add(q, p);
        }
        return q;
    }

    private static bool Equal(Point a, Point b)
    {
        // Cross-multiplying by Z compares affine x and y without inversions; T is not compared.
        BigInteger x = Mod(a.X * b.Z - b.X * a.Z);
        BigInteger y = Mod(a.Y * b.Z - b.Y * a.Z);
        return x.IsZero && y.IsZero;
    }

    private static BigInteger FromLe(ReadOnlySpan<byte> b) =>
        new(b, isUnsigned: true, isBigEndian: false);

    private static Point? Decode(ReadOnlySpan<byte> s)
    {
        if (s.Length != 32) return null;
        byte[] u = s.ToArray();
        // The top bit of byte 31 carries the parity of x, and the remaining bits hold y in
        // little-endian order.
        int sign = u[31] >> 7;
        u[31] &= 0x7f;
        BigInteger y = FromLe(u);
        if (y >= P) return null;
        BigInteger y2 = Mod(y * y);
        BigInteger u1 = Mod(y2 - 1);
        BigInteger v = Mod(D * y2 + 1);
        BigInteger v3 = Mod(v * v * v);
        // With u = y² − 1 and v = d·y² + 1, the candidate is u·v³·(u·v⁷)^((P−5)/8), so x² = u/v
        // whenever a root exists.
        BigInteger x = Mod(u1 * v3
            * BigInteger.ModPow(Mod(u1 * v3 * v3 * v), (P - 5) / 8, P));
        BigInteger chk = Mod(v * x * x);
        if (chk != u1)
        {
            if (chk == Mod(-u1)) x = Mod(x * SqrtM1);
            else return null;
        }
        if (x.IsZero && sign == 1) return null;
        // P is odd, so for nonzero x, P − x has the opposite low bit.
        if (x % 2 != sign) x = P - x;
        return new Point(x, y, 1, Mod(x * y));
    }

    /// <summary>RFC 8032 verification (cofactor-less).</summary>
    public static bool Verify(byte[] key, byte[] sig, byte[] msg)
    {
        if (sig.Length != 64) return false;
        Point? A = Decode(key);
        Point? R = Decode(sig.AsSpan(0, 32));
        if (A is null || R is null) return false;
        BigInteger s = FromLe(sig.AsSpan(32));
        if (s >= L) return false;
        BigInteger h = FromLe(SHA512.HashData(B.Cat(sig[..32], key, msg))) % L;
        // The equation is checked without cofactor multiplication.
        return Equal(Mul(s, Base), Add(R, Mul(h, A)));
    }
}
