/*
 * Sends a free-form plain-text e-mail over SMTP with account details passed in by the caller, and
 * reports the outcome as a success flag plus error text instead of throwing for the listed
 * exception kinds. Unlike SmtpGonderici it takes any subject and body and accepts several
 * recipients in one string.
 */
using System.Net;
using System.Net.Mail;
using EvleBex.Core.Lisans;

namespace EvleBex.Core.Bildirim;

/// <summary>
/// Serbest konulu e-postalar icin ortak SMTP gonderimi.
/// </summary>
public static class Posta
{
    /// <summary>(Basarili, Hata) — alici virgul/ noktalı virgul ile ayrılmış liste olabilir.</summary>
    public static async Task<(bool Basarili, string? Hata)> GonderAsync(
        EpostaBilgisi? bilgi, string alici, string konu, string govde,
        string yayinci, CancellationToken iptal = default)
    {
        if (bilgi is null || !bilgi.Kullanilabilir)
            return (false, "E-posta hesabi yapilandirilmamis (CRM > SMTP ayarlari).");
        if (string.IsNullOrWhiteSpace(alici))
            return (false, "Alici adresi bos.");
        try
        {
            // Uses a 30-second timeout; the client and the message are disposed when the method
            // leaves.
            using var istemci = new SmtpClient(bilgi.Sunucu, bilgi.Port)
            {
                EnableSsl = bilgi.Ssl,
                Timeout = 30_000,
            };
            // Credentials are set only when a user name is given; otherwise the client connects
            // without explicit credentials.
            if (!string.IsNullOrWhiteSpace(bilgi.Kullanici))
                istemci.Credentials = new NetworkCredential(bilgi.Kullanici, bilgi.Parola);

            using var ileti = new MailMessage
            {
                From = new MailAddress(bilgi.Gonderen, bilgi.GonderenAd ?? yayinci),
                Subject = konu,
                Body = govde,
                IsBodyHtml = false,
            };
            foreach (var ad in alici.Split(new[] { ',', ';' }).Select(p => p.Trim()).Where(p => p.Length > 0))
                ileti.To.Add(ad);

            await istemci.SendMailAsync(ileti, iptal).ConfigureAwait(false);
            return (true, null);
        }
        catch (Exception ex) when (ex is SmtpException or InvalidOperationException or FormatException
                                       or IOException or OperationCanceledException or ArgumentException)
        {
            // A malformed address makes MailAddress throw FormatException, which is returned here
            // as text like the other caught errors.
            return (false, ex.Message);
        }
    }
}
