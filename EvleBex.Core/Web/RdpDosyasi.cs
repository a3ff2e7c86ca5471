/*
 * Builds the text of a .rdp file that opens one application in RemoteApp mode, writing one
 * name:type:value setting per CRLF-terminated line, and also derives the download file name. The
 * user name and gateway lines are written only when those values are given. Free-text values pass
 * through Temizle, so an embedded line break cannot start an extra setting line.
 */
using System;
using System.Linq;
using System.Text;

namespace EvleBex.Core.Web;

/// <summary>
/// Web'deki "İstemciye aç" düğmesinin indirttiği .rdp dosyası: uygulamayı
/// RemoteApp olarak, istenirse ağ geçidi üzerinden açar.
/// </summary>
public static class RdpDosyasi
{
    public static string Uret(string sunucu, Uygulama uygulama, string? kullanici = null, int port = 3389,
        string? agGecidi = null)
    {
        var sb = new StringBuilder();
        // The server and port are written as given; the port defaults to 3389.
        sb.Append("full address:s:").Append(sunucu).Append("\r\n");
        sb.Append("server port:i:").Append(port).Append("\r\n");
        sb.Append("remoteapplicationmode:i:1\r\n");
        sb.Append("remoteapplicationname:s:").Append(Temizle(uygulama.GorunenAd)).Append("\r\n");
        // The program and alternate shell lines both use Takma after "||".
        sb.Append("remoteapplicationprogram:s:||").Append(uygulama.Takma).Append("\r\n");
        sb.Append("alternate shell:s:||").Append(uygulama.Takma).Append("\r\n");
        sb.Append("remoteapplicationcmdline:s:\r\n");
        sb.Append("disableremoteappcapscheck:i:1\r\n");
        if (!string.IsNullOrWhiteSpace(kullanici))
        {
            sb.Append("username:s:").Append(Temizle(kullanici)).Append("\r\n");
        }
        // Credentials are still asked for, so a username line only fills in the name.
        sb.Append("prompt for credentials:i:1\r\n");
        sb.Append("authentication level:i:2\r\n");
        sb.Append("promptcredentialonce:i:1\r\n");
        sb.Append("redirectclipboard:i:1\r\n");
        sb.Append("redirectprinters:i:1\r\n");
        sb.Append("redirectsmartcards:i:1\r\n");
        sb.Append("drivestoredirect:s:\r\n");
        sb.Append("redirectcomports:i:0\r\n");
        sb.Append("audiomode:i:0\r\n");
        sb.Append("audiocapturemode:i:0\r\n");
        // Ağ geçidi verildiyse bağlantı onun üzerinden kurulur.
        if (!string.IsNullOrWhiteSpace(agGecidi))
        {
            sb.Append("gatewayhostname:s:").Append(Temizle(agGecidi)).Append("\r\n");
            sb.Append("gatewayusagemethod:i:1\r\n");
            sb.Append("gatewaycredentialssource:i:4\r\n");
            sb.Append("gatewayprofileusagemethod:i:1\r\n");
        }
        return sb.ToString();
    }

    /// <summary>Dosya adı uygulamanın görünen adından türetilir.</summary>
    public static string DosyaAdi(Uygulama uygulama)
    {
        // Any character other than a letter, digit, space, '-' or '_' becomes '-', so "Kasa/Rapor
        // 2" gives "Kasa-Rapor 2.rdp".
        var temiz = new string(uygulama.GorunenAd.Select(h =>
            char.IsLetterOrDigit(h) || h is ' ' or '-' or '_' ? h : '-').ToArray()).Trim();
        // Takma is used only when the display name is empty or whitespace, because every other
        // character survives as itself or as '-'.
        return (temiz.Length == 0 ? uygulama.Takma : temiz) + ".rdp";
    }

    /// <summary>
    /// "a\r\nb" becomes "a  b", so the value stays on its own setting line.
    /// </summary>
    private static string Temizle(string deger) => deger.Replace("\r", " ").Replace("\n", " ").Trim();
}
