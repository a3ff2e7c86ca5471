namespace EvleBex.Core.Koruma;

/// <summary>Bir başarısız oturum açma denemesi.</summary>
public sealed record BasarisizGiris(string Adres, string Kullanici, DateTimeOffset Zaman, int Tur, string Sebep = "", string? Istasyon = null);
