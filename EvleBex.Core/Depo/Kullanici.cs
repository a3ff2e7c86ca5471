/*
 * Holds a user's second-factor settings and derives whether the user still needs setup or is ready
 * to sign in with the chosen method.
 */
namespace EvleBex.Core.Depo;

public sealed class Kullanici
{
    public required string Ad { get; set; }
    public string? GoruntuAd { get; set; }
    public Yontem Yontem { get; set; }
    public string? TotpGizli { get; set; }
    public string? Telefon { get; set; }
    public string? Eposta { get; set; }
    public bool Kurulu { get; set; }
    public int AtlamaSayisi { get; set; }
    public bool DevreDisi { get; set; }
    public DateTimeOffset? SonGiris { get; set; }
    public DateTimeOffset Olusturma { get; set; } = DateTimeOffset.Now;
    
    public bool KurulumBekliyor => !DevreDisi && !Kurulu;

    /// <summary>
    /// Ready only when the user is enabled and set up and the field the method needs is non-blank;
    /// for example, Sms with a whitespace-only Telefon is not ready. Unknown methods are never
    /// ready.
    /// </summary>
    public bool Hazir =>
        !DevreDisi && Kurulu && Yontem switch

        {
            Yontem.Uygulama => !string.IsNullOrWhiteSpace(TotpGizli),
            Yontem.Sms => !string.IsNullOrWhiteSpace(Telefon),
            Yontem.Eposta => !string.IsNullOrWhiteSpace(Eposta),
            _ => false
        };

    public static string YontemAdi(Yontem yontem) => yontem switch
    {
        Yontem.Uygulama => "uygulama",
        Yontem.Sms => "sms",
        Yontem.Eposta => "eposta",
        _ => "bilinmiyor"
    };

    /// <summary>
    /// Trims and lowercases the name before matching; null or any unrecognized name, including
    /// "uygulama" and "bilinmiyor", becomes Uygulama.
    /// </summary>
    public static Yontem YontemCoz(string? ad) => (ad ?? "").Trim().ToLowerInvariant() switch
    {
        "sms" => Yontem.Sms,
        "eposta" => Yontem.Eposta,
        _ => Yontem.Uygulama
    };
}
