namespace EvleBex.Core.Dogrulama;

/// <summary>
/// Bir iki adimli dogrulama kurulumunun tasidigi bilgi: yayinci/hesap etiketi,
/// TOTP gizli anahtari (ham ve okunakli hali), otpauth:// adresi ve yedek kodlar.
/// </summary>
/// <param name="Kullanici">Yayinci etiketi (Authenticator'da gorunen)</param>
/// <param name="Gizli">TOTP gizli anahtari — Base32 (RFC 4648), paddingsiz</param>
/// <param name="GizliOkunakli">Ayni gizli — el ile kurulum icin 4'lu gruplanmis bicimde</param>
/// <param name="YedekKodlar">Yedek kurtarma kodlari</param>
/// <param name="Adres">otpauth:// adresi — QR uretmeden kopyalayip kurmak isteyenler icin</param>
public sealed record KurulumBilgisi(string Kullanici, string Gizli, string GizliOkunakli, string Adres, IReadOnlyList<string> YedekKodlar);
