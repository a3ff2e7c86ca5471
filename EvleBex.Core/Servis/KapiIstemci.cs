using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;

namespace EvleBex.Core.Servis;

/// <summary>
/// Kapinin servise giden yolu: her istek icin boruya baglanir, bir JSON satiri yazar, bir satir
/// cevap okur. Servise ulasilamazsa <c>Tamam</c> false ve bir ileti doner.
/// </summary>
public sealed class KapiIstemci
{
    /// <summary>Servisin dinledigi boru.</summary>
    public const string BoruAdi = "EvleBex.Kapi";

    private const int BaglantiMs = 5000;

    private readonly string _boru;
    private readonly uint _oturum;

    /// <param name="oturum">Verilmezse bu surecin oturumu.</param>
    public KapiIstemci(string boru = BoruAdi, uint? oturum = null)
    {
        _boru = boru;
        _oturum = oturum ?? (uint)Process.GetCurrentProcess().SessionId;
    }

    /// <summary>Kapinin bu kullanici icin durumu (<see cref="KapiCevap.Eylem"/>).</summary>
    public KapiCevap Durum() => Sor(new KapiIstek { Islem = "durum" });

    /// <summary>SMS/e-posta yonteminde tek seferlik kodu gonderir.</summary>
    public KapiCevap KodGonder() => Sor(new KapiIstek { Islem = "kod_gonder" });

    public KapiCevap Dogrula(string kod) => Sor(new KapiIstek { Islem = "dogrula", Kod = kod });

    /// <summary>Kurulumu acar; uygulama yonteminde QR adresi ve gizli anahtar doner.</summary>
    public KapiCevap KurulumBasla() => Sor(new KapiIstek { Islem = "kurulum_basla" });

    /// <summary>SMS/e-posta hedefini kaydeder ve ilk kodu gonderir.</summary>
    public KapiCevap KurulumHedef(string yontem, string hedef) =>
        Sor(new KapiIstek { Islem = "kurulum_hedef", Yontem = yontem, Hedef = hedef });

    /// <summary>Kurulumu ilk kodla bitirir; yedek kodlar doner.</summary>
    public KapiCevap KurulumBitir(string kod) => Sor(new KapiIstek { Islem = "kurulum_bitir", Kod = kod });

    public KapiCevap KurulumErtele() => Sor(new KapiIstek { Islem = "kurulum_ertele" });

    private KapiCevap Sor(KapiIstek istek)
    {
        istek.Oturum = _oturum;
        try
        {
            // Identification: servis kullanicinin adini borudan okuyabilsin.
            using var boru = new NamedPipeClientStream(".", _boru, PipeDirection.InOut,
                PipeOptions.None, TokenImpersonationLevel.Identification);
            boru.Connect(BaglantiMs);
            var yazici = new StreamWriter(boru);
            yazici.WriteLine(JsonSerializer.Serialize(istek));
            yazici.Flush();
            var satir = new StreamReader(boru).ReadLine();
            return (satir is null ? null : JsonSerializer.Deserialize<KapiCevap>(satir))
                   ?? new KapiCevap { Mesaj = "Servis cevap vermedi." };
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or JsonException or UnauthorizedAccessException)
        {
            return new KapiCevap { Mesaj = "EvleBex servisine ulaşılamadı." };
        }
    }
}
