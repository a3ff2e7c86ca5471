/*
 * Counts failed logins per IP string and locks an IP out for a while once too many fall inside a
 * sliding window. Basarisiz records failures and sets the lock, Engelli checks it, and Basarili
 * forgets the IP entirely. All three share one dictionary under one lock, with case-insensitive
 * keys. Stale entries are purged only from Basarisiz, at most once a minute. YerelMi separately
 * classifies an address as loopback or private.
 */
using System.Net;
using System.Net.Sockets;

namespace EvleBex.Core.Web;

/// <summary>
/// Yuz formunda internetten gelen kaba kuvvete karsi: art arda hatali girise IP basina sure
/// koyar. HTTPS bunu durdurmaz, sifreyi tahmin etmekten kaciratmaz.
/// </summary>
public sealed class GirisKisitlayici
{
    private sealed class Durum
    {
        public DateTimeOffset? EngelBitis { get; set; }
        public List<DateTimeOffset> Basarisizlar { get; } = new List<DateTimeOffset>();
    }

    private readonly object _kilit = new object();
    private readonly Dictionary<string, Durum> _harita = new Dictionary<string, Durum>(StringComparer.OrdinalIgnoreCase);

    private DateTimeOffset _sonAyiklama = DateTimeOffset.MinValue;

    /// <summary>Engel suresi dolmamissa kalan sureyi doner.</summary>
    public bool Engelli(string ip, DateTimeOffset an, out TimeSpan kalan)
    {
        kalan = TimeSpan.Zero;
        lock (_kilit)
        {
            if (!_harita.TryGetValue(ip, out var d))
                return false;

            // An expired lock leaves the entry in place and returns false. The purge removes it
            // later.
            if (d.EngelBitis is { } bitis && bitis > an)
            {
                kalan = bitis - an;
                return true;
            }
        }
        return false;
    }

    public void Basarisiz(string ip, int esik, int sayimDakika, int engelDakika, DateTimeOffset an)
    {
        // A threshold of zero or less disables counting altogether.
        if (esik <= 0)
            return;

        var pencere = TimeSpan.FromMinutes(Math.Max(1, sayimDakika));
        lock (_kilit)
        {
            AyiklaKilitli(an, pencere, TimeSpan.FromMinutes(Math.Max(1, engelDakika)));
            if (!_harita.TryGetValue(ip, out var d))
            {
                d = new Durum();
                _harita[ip] = d;
            }

            // For example, with esik 5 and a 10-minute window, suppose failures came at minutes 0,
            // 2, 4 and 6. A new failure at minute 12 drops only minute 0, because 12-2 is not
            // greater than 10, which leaves four failures and no lock.
            d.Basarisizlar.RemoveAll(z => an - z > pencere);
            d.Basarisizlar.Add(an);
            if (d.Basarisizlar.Count >= esik)
            {
                d.EngelBitis = an.AddMinutes(Math.Max(1, engelDakika));
                // The list is cleared so that counting starts again from zero once the lock ends.
                d.Basarisizlar.Clear();
            }
        }
    }

    public void Basarili(string ip)
    {
        lock (_kilit)
            _harita.Remove(ip);
    }

    private void AyiklaKilitli(DateTimeOffset an, TimeSpan pencere, TimeSpan engel)
    {
        if (an - _sonAyiklama < TimeSpan.FromMinutes(1))
            return;

        _sonAyiklama = an;
        // Failures older than the window plus the lock length are dropped. Entries with no active
        // lock and no failures left are removed.
        var olu = pencere + engel;
        foreach (var anahtar in _harita.Keys.ToList())
        {
            var d = _harita[anahtar];
            d.Basarisizlar.RemoveAll(z => an - z > olu);
            var engelli = d.EngelBitis is { } bitis && bitis > an;

            if (!engelli && d.Basarisizlar.Count == 0)
                _harita.Remove(anahtar);
        }
    }

    public static bool YerelMi(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip) || !IPAddress.TryParse(ip, out var adres))
            return false;

        if (IPAddress.IsLoopback(adres))
            return true;

        var bayt = adres.MapToIPv4().GetAddressBytes();
        if (adres.AddressFamily == AddressFamily.InterNetwork || adres.IsIPv4MappedToIPv6)
        {
            // These are 10/8, 172.16/12, 192.168/16 and link-local 169.254/16. IPv4-mapped IPv6
            // addresses are checked through their mapped bytes.
            return bayt[0] == 10
                   || (bayt[0] == 172 && bayt[1] >= 16 && bayt[1] <= 31)
                   || (bayt[0] == 192 && bayt[1] == 168)
                   || (bayt[0] == 169 && bayt[1] == 254);
        }

        // A native IPv6 address counts as local only if it is link-local or site-local.
        return adres.IsIPv6LinkLocal || adres.IsIPv6SiteLocal;
    }
}
