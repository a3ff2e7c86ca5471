using EvleBex.Core.Depo;

namespace EvleBex.Core.Bildirim;

/// <summary>Giris kodunu kullanicinin yontemiyle (e-posta, SMS) ileten gonderici.</summary>
public interface IKodGonderici
{
    bool Destekler(Yontem yontem);

    Task<GonderimSonuc> GonderAsync(Kullanici kullanici, string kod, CancellationToken iptal = default);
}
