/*
 * Checks that an exported private key loads back with the same seed, and that a
 * passphrase-protected export needs the right passphrase and yields the same public key. It also
 * checks that a wrong passphrase, a missing passphrase and garbage input are refused as format
 * errors.
 */
using A = Altevio.Altevio;

namespace Altevio.Tests;

public class KeyTests
{
    [Fact]
    public void ExportedKeyLoadsBackWithAndWithoutPassphrase()
    {
        var key = A.GenerateKey();
        Assert.Equal(key.Seed, A.LoadPrivateKey(A.ExportPrivateKey(key)).Seed);
        var locked = A.ExportPrivateKey(key, "correct horse");
        Assert.Contains("ENCRYPTED PRIVATE KEY", locked);
        Assert.Equal(key.PublicKey, A.LoadPrivateKey(locked, "correct horse").PublicKey);
        var wrong = Assert.Throws<AltevioFormatException>(() => A.LoadPrivateKey(locked, "wrong"));
        Assert.StartsWith("Cannot load private key (wrong passphrase or unsupported key file)", wrong.Message);
        Assert.Throws<AltevioFormatException>(() => A.LoadPrivateKey(locked));
        Assert.Throws<AltevioFormatException>(() => A.LoadPrivateKey("not a key file"u8.ToArray()));
    }
}
