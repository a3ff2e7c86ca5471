namespace EvleBex.Core.Oturumlar;

/// <summary>Terminal sunucusundaki bir oturum; durum WTS'nin baglanti durumudur.</summary>
public sealed record OturumBilgisi(uint Kimlik, string Kullanici, OturumDurumu Durum, TimeSpan Bosta, TimeSpan Kopuk)
{
    /// <summary>Bir kullanicinin oturumu: 0. oturum (servisler) ve kullanicisiz dinleyiciler degil.</summary>
    public bool KullaniciOturumu => Kimlik != 0 && Kullanici.Length > 0;
}

/// <summary>WTS_CONNECTSTATE_CLASS degerleri.</summary>
public enum OturumDurumu
{
    Aktif = 0,
    Kopuk = 4
}
