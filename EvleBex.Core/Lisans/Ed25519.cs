using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace EvleBex.Core.Lisans;

/// <summary>Lisans ve guncelleme imzalarinin Ed25519 dogrulamasi (BouncyCastle).</summary>
public static class Ed25519
{
    /// <summary>Base64 32 baytlik acik anahtar; bicimi bozuksa hata firlatir.</summary>
    public static byte[] AnahtarCoz(string acikAnahtarBase64)
    {
        // Trim allows a trailing newline in the configured key. Invalid base64 throws
        // FormatException.
        var anahtar = Convert.FromBase64String(acikAnahtarBase64.Trim());
        if (anahtar.Length != Ed25519PublicKeyParameters.KeySize)
            throw new FormatException("Ed25519 acik anahtari 32 bayt olmali.");
        return anahtar;
    }

    public static bool Dogrula(byte[] imza, byte[] veri, byte[] acikAnahtar)
    {
        // An Ed25519 signature is 64 bytes (2 × 32). Wrong lengths return false instead of letting
        // the signer throw.
        if (imza.Length != Ed25519PublicKeyParameters.KeySize * 2 || acikAnahtar.Length != Ed25519PublicKeyParameters.KeySize)
            return false;
        var dogrulayici = new Ed25519Signer();
        // false puts the signer in verify mode.
        dogrulayici.Init(false, new Ed25519PublicKeyParameters(acikAnahtar, 0));
        dogrulayici.BlockUpdate(veri, 0, veri.Length);
        return dogrulayici.VerifySignature(imza);
    }
}
