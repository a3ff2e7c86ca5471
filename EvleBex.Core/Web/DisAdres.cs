using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace EvleBex.Core.Web;

/// <summary>
/// Lisans IP'sinin asildigi passthrough agda NAT'tan cikan gercek adres. Lisans sunucusu
/// istegin kaynagini kendi gordugu icin dogru deger, sistemin bakabilecegi tek yer burasi.
/// </summary>
public static class DisAdres
{
    public const string VarsayilanUc = "https://crm.ornek-saglayici.example/ip.php";

    /// <summary>Lisans dogrulamasindan bagimsiz salt-okunur yoklama.</summary>
    public static async Task<string> BulAsync(
        string uc = null,
        HttpClient http = null,
        CancellationToken iptal = default)
    {
        var adres = string.IsNullOrWhiteSpace(uc) ? VarsayilanUc : uc.Trim();
        // Only a client created here is disposed; a caller's HttpClient stays open for reuse.
        var kendi = http == null;
        var istemci = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        try
        {
            var yanit = await istemci.GetStringAsync(adres, iptal).ConfigureAwait(false);
            return Coz(yanit);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException
            or OperationCanceledException or UriFormatException or JsonException)
        {
            return null;
        }
        finally
        {
            if (kendi)
                istemci.Dispose();
        }
    }

    /// <summary>Tam yanit, cilalanacak govde veya JSON olabilir; once adresi okunur kilar.</summary>
    public static string Coz(string yanit)
    {
        var govde = (yanit ?? "").Trim();
        // Empty bodies and bodies over 4096 characters are rejected before any parsing.
        if (govde.Length == 0 || govde.Length > 4096)
            return null;

        // A body starting with '{' must carry a string "ip" property; any other JSON shape yields
        // null rather than being parsed as raw text.
        if (govde.StartsWith('{'))
        {
            try
            {
                using var belge = JsonDocument.Parse(govde);
                if (belge.RootElement.TryGetProperty("ip", out var ip)
                    && ip.ValueKind == JsonValueKind.String)
                    govde = (ip.GetString() ?? "").Trim();
                else
                    return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Round-tripping through IPAddress normalises the text, so only a parseable address is
        // ever returned.
        return IPAddress.TryParse(govde, out var adres) ? adres.ToString() : null;
    }
}
