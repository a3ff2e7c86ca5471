namespace EvleBex.Core.Koruma;

/// <summary>
/// Tek bir oturum denemesi kaydinin satiri. <see cref="TurAdi"/> oturum turu numarasini okunur ada cevirir.
/// </summary>
public sealed record DenemeKaydiSatiri(
    string Adres, string Kullanici, int Tur, string Sebep, string Istasyon, DateTimeOffset Zaman)
{
    /// <summary>
    /// Numbers are Windows logon types; any other value is shown as its number.
    /// </summary>
    public string TurAdi => Tur switch
    {
        2 => Dil.Al("konsol"),
        3 => Dil.Al("ağ"), // 3: ağ
        4 => Dil.Al("toplu iş"),
        5 => Dil.Al("servis"),
        7 => Dil.Al("kilit açma"),
        8 => Dil.Al("ağ (açık metin)"),
        10 => Dil.Al("uzak masaüstü"),
        11 => Dil.Al("önbellekli"),
        _ => Tur.ToString(),
    };
}
