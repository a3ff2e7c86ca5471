namespace EvleBex.Core.Depo;

/// <summary>Ikinci adim yontemi; sayi degeri yedeklerde ve veritabaninda saklanir.</summary>
public enum Yontem
{
    Uygulama = 0,
    Sms = 1,
    Eposta = 2
}
