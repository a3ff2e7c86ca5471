/*
 * Decides whether an address must never be blocked. The sources are single addresses given by
 * hand, IPv4 network blocks in CIDR form, and optionally the machine's own active IPv4 networks,
 * added at construction. Ekle sorts each entry into either the text set or the block list, Muaf
 * checks an address against both, and Girdiler lists them back as text.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EvleBex.Core.Koruma;

/// <summary>
/// Hiçbir zaman engellenmeyecek adresler: makinenin kendisi, yerel ağlar, elle
/// eklenenler.
/// </summary>
public sealed class MuafListesi
{
    /// <summary>
    /// IPv4 blocks stored as a base address and a prefix length from 0 to 32. The base need not be
    /// the network address, because both sides are masked when they are compared.
    /// </summary>
    private readonly List<(IPAddress Ag, int Bit)> _bloklar = [];
    /// <summary>
    /// Single addresses, matched against the exact text passed to Muaf with case ignored, rather
    /// than by parsed value.
    /// </summary>
    private readonly HashSet<string> _tekil = new(StringComparer.OrdinalIgnoreCase);

    public MuafListesi(IEnumerable<string> adresler, bool yerelAgiEkle)
    {
        foreach (var a in adresler)
            Ekle(a);
        if (yerelAgiEkle)
            foreach (var ag in YerelAglar())
                Ekle(ag);
    }

    public IReadOnlyList<string> Girdiler
    {
        get
        {
            var sonuc = new List<string>(_tekil);
            sonuc.AddRange(_bloklar.Select(b => $"{b.Ag}/{b.Bit}"));
            return sonuc;
        }
    }

    public void Ekle(string girdi)
    {
        var s = girdi.Trim();
        // Empty entries and entries that do not parse are ignored without notice.
        if (s.Length == 0)
            return;
        var bolu = s.IndexOf('/');
        if (bolu < 0)
        {
            if (IPAddress.TryParse(s, out _))
                _tekil.Add(s);
            return;
        }
        // A block is kept only when the part before the slash is an IPv4 address and the prefix
        // parses to a value from 0 to 32. A single address without a slash may be IPv4 or IPv6.
        if (IPAddress.TryParse(s[..bolu], out var ag) &&
            int.TryParse(s[(bolu + 1)..], out var bit) && bit is >= 0 and <= 32 &&
            ag.AddressFamily == AddressFamily.InterNetwork)
        {
            _bloklar.Add((ag, bit));
        }
    }

    public bool Muaf(string adres)
    {
        // Unparseable text, loopback addresses and listed single addresses all count as exempt. As
        // a result, only a well-formed, non-loopback IPv4 address can ever be reported as
        // blockable.
        if (!IPAddress.TryParse(adres, out var ip) || IPAddress.IsLoopback(ip) || _tekil.Contains(adres))
            return true;
        if (ip.AddressFamily != AddressFamily.InterNetwork)
            // IPv6 bu sürümde engellenmez
            return true;
        var sayi = Sayi(ip);
        foreach (var (ag, bit) in _bloklar)
        {
            // Prefix 0 covers every address and is handled separately. In C#, a uint shift by 32
            // wraps to a shift of 0, which would give an all-ones mask instead of zero.
            if (bit == 0)
                return true;
            var maske = 0xFFFFFFFFu << (32 - bit);
            if ((sayi & maske) == (Sayi(ag) & maske))
                return true;
        }
        return false;
    }

    private static uint Sayi(IPAddress adres)
    {
        var b = adres.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    /// <summary>Makinenin etkin IPv4 ağları (örn. 192.168.1.0/24).</summary>
    public static IReadOnlyList<string> YerelAglar()
    {
        var sonuc = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                foreach (var ad in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ad.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    var bit = OnekUzunlugu(ad);
                    if (bit is > 0 and < 32)
                        sonuc.Add($"{AgAdresi(ad.Address, bit)}/{bit}");
                }
            }
        }
        catch (NetworkInformationException)
        {
        }
        // If listing the interfaces throws NetworkInformationException, the networks collected so
        // far are returned, which may be none at all.
        return sonuc;
    }

    private static int OnekUzunlugu(UnicastIPAddressInformation adres)
    {
        try
        {
            return adres.PrefixLength;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NotImplementedException) // Mono: uygulanmamis
        {
            // Bazı bağdaştırıcılarda PrefixLength desteklenmiyor; gerçek alt ağ
            // öneki buradan çıkarılamadığı için en yaygın yerel ağ boyutu (/24)
            // varsayılıyor.
            return 24;
        }
    }

    private static IPAddress AgAdresi(IPAddress adres, int bit)
    {
        // Clears the host bits. Here bit is from 1 to 31, so the shift never wraps.
        var maske = 0xFFFFFFFFu << (32 - bit);
        var deger = Sayi(adres) & maske;
        return new IPAddress([(byte)(deger >> 24), (byte)(deger >> 16), (byte)(deger >> 8), (byte)deger]);
    }
}
