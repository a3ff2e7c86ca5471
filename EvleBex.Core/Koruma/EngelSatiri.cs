namespace EvleBex.Core.Koruma;

/// <summary>Engel defterindeki tek bir adrese ait birikim.</summary>
public sealed partial record EngelSatiri(
    string Adres,
    DateTimeOffset IlkDeneme,
    DateTimeOffset SonDeneme,
    int Deneme,
    DateTimeOffset? Engellendi,
    DateTimeOffset? Bitis,
    string Kullanicilar
)
{
    /// <summary>Engel kaydi acik; suresi gecmis bir engel acilana kadar engelli sayilir.</summary>
    public bool Engelli => Engellendi != null;

    /// <summary>
    /// Permanent means blocked with no end time; a block with an end time expires.
    /// </summary>
    public bool Kalici => Engelli && Bitis == null;

    public string Durum =>
        Engelli ? (Bitis == null ? Dil.Al("kalıcı engel") : Dil.Al("engelli")) : Dil.Al("izleniyor");

    public string KalanSure
    {
        get
        {
            if (!Engelli || Bitis == null)
                return Engelli ? "-" : "";
            var kalan = Bitis.Value - DateTimeOffset.Now;
            // Whole minutes are truncated, so 90 seconds left shows "1 dk"; zero or less shows
            // "bitti".
            return kalan <= TimeSpan.Zero ? "bitti" : $"{(int)kalan.TotalMinutes} dk";
        }
    }
}
