using System.Net;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace EvleBex.Tests;

/// <summary>Istekleri verilen islevle yanitlayan sahte tasima katmani.</summary>
sealed class Yanitlayici(Func<HttpRequestMessage, HttpResponseMessage> yanit) : HttpMessageHandler
{
    /// <summary>
    /// Requests are kept so tests can check the URI and body.
    /// </summary>
    public List<HttpRequestMessage> Istekler { get; } = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage istek, CancellationToken iptal)
    {
        Istekler.Add(istek);
        return Task.FromResult(yanit(istek));
    }

    public static HttpResponseMessage Metin(string govde, HttpStatusCode kod = HttpStatusCode.OK)
        => new(kod) { Content = new StringContent(govde, Encoding.UTF8) };
}

/// <summary>Testin kendi Ed25519 anahtar cifti; urunun anahtari degil.</summary>
sealed class TestAnahtari
{
    /// <summary>
    /// A new random key for each instance. Its signatures verify only against this instance's Acik.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _gizli = new(new SecureRandom());

    public string Acik => Convert.ToBase64String(_gizli.GeneratePublicKey().GetEncoded());

    public string Imzala(byte[] veri)
    {
        var imzaci = new Ed25519Signer();
        imzaci.Init(true, _gizli);
        imzaci.BlockUpdate(veri, 0, veri.Length);
        return Convert.ToBase64String(imzaci.GenerateSignature());
    }

    /// <summary>{"veri": base64(json), "imza": base64(imza)}.</summary>
    public string Zarf(string json)
    {
        var ham = Encoding.UTF8.GetBytes(json);
        return $$"""{"veri":"{{Convert.ToBase64String(ham)}}","imza":"{{Imzala(ham)}}"}""";
    }
}

static class Gecici
{
    public static string Klasor()
    {
        // Each call makes a new folder under a shared parent. Callers delete it themselves.
        var yol = Path.Combine(Path.GetTempPath(), "evlebex-test", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(yol);
        return yol;
    }

    /// <summary>Bos, gecici bir veri klasorunun ayarlari.</summary>
    public static EvleBex.Core.Ayar.Ayarlar Ayar() =>
        EvleBex.Core.Ayar.Ayarlar.Oku(Path.Combine(Klasor(), "ayarlar.json"));
}
