/*
 * Sends the login code as a plain-text e-mail over SMTP, reading the account details through the
 * supplied delegate on every support check and every send, so both steps see the current settings.
 * A send first checks that the account is usable and that the user has an address, then builds and
 * sends the message and returns the address masked by EpostaGizle. SMTP, format, I/O and
 * cancellation errors become failed results instead of exceptions.
 */
using System.Net;
using System.Net.Mail;
using EvleBex.Core.Ayar;
using EvleBex.Core.Depo;
using EvleBex.Core.Lisans;

namespace EvleBex.Core.Bildirim;

/// <summary>
/// Giris kodunu e-posta ile, yapilandirilmis SMTP hesabi uzerinden gonderir.
/// </summary>
public sealed class SmtpGonderici : IKodGonderici
{
    private readonly Func<EpostaBilgisi?> _bilgiAl;
    private readonly Ayarlar _ayar;

    public SmtpGonderici(Func<EpostaBilgisi?> bilgiAl, Ayarlar ayar)
    {
        _bilgiAl = bilgiAl;
        _ayar = ayar;
    }

    public bool Destekler(Yontem yontem) =>
        yontem == Yontem.Eposta && _bilgiAl() is { Kullanilabilir: true };

    public async Task<GonderimSonuc> GonderAsync(Kullanici kullanici, string kod,
        CancellationToken iptal = default)
    {
        var bilgi = _bilgiAl();
        if (bilgi is null || !bilgi.Kullanilabilir)
            return GonderimSonuc.Olmadi("E-posta hesabi yapilandirilmamis (CRM > SMTP ayarlari).");

        var hedef = kullanici.Eposta;
        if (string.IsNullOrWhiteSpace(hedef))
            return GonderimSonuc.Olmadi("Kullanicinin e-posta adresi yok.");

        try
        {
            using var istemci = new SmtpClient(bilgi.Sunucu, bilgi.Port)
            {
                EnableSsl = bilgi.Ssl,
                Timeout = 20_000,
            };
            if (!string.IsNullOrWhiteSpace(bilgi.Kullanici))
                istemci.Credentials = new NetworkCredential(bilgi.Kullanici, bilgi.Parola);

            using var ileti = new MailMessage
            {
                From = new MailAddress(bilgi.Gonderen, bilgi.GonderenAd ?? _ayar.Yayinci),
                Subject = $"{_ayar.Yayinci} giris kodu: {kod}",
                Body = "Sunucuya giris icin dogrulama kodunuz: " + kod + "\r\n\r\n" +
                       "Kod 5 dakika gecerlidir. Bu girisi siz yapmadiysaniz sistem yoneticinize haber verin.\r\n",
                IsBodyHtml = false,
            };
            ileti.To.Add(hedef);
            await istemci.SendMailAsync(ileti, iptal).ConfigureAwait(false);
            return GonderimSonuc.Oldu(EpostaGizle(hedef));
        }
        catch (Exception ex) when (ex is SmtpException or InvalidOperationException or FormatException
                                       or IOException or OperationCanceledException)
        {
            return GonderimSonuc.Olmadi($"E-posta gonderilemedi: {ex.Message}");
        }
    }

    /// <summary>"kisi@alan.example" → "k**i@alan.example".</summary>
    public static string EpostaGizle(string adres)
    {
        // A result below 1 covers both a missing '@' (-1) and an address that starts with '@' (0);
        // both give "***".
        var a = adres.IndexOf('@');
        if (a < 1) return "***";
        var yerel = adres[..a];
        var domain = adres[a..];
        return yerel.Length <= 2
            ? new string('*', yerel.Length) + domain
            : yerel[0] + new string('*', yerel.Length - 2) + yerel[^1] + domain;
    }
}
