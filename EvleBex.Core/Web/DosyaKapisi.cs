using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace EvleBex.Core.Web;

/// <summary>
/// Baglanti kurulurken masaustune inen kullanici dosyalari. Myrtille'in transfer ekrani
/// sunucudaki bir dizini okudugu icin LocalService gormez; RunAs kullaniciya gecmis olsa da.
/// Boylece dosya kullanicinin onunden akar: gelir, kendi kendine acilir, degisiklik geri
/// gider. Tarayici indirme yonergesiyle ayni is, torba yerine.
/// </summary>
public sealed partial class DosyaKapisi
{
    private readonly Dictionary<string, Iz> _izler = new Dictionary<string, Iz>();
    private readonly object _kilit = new object();

    /// <summary>Bu sureden uzun sessiz kalan izler dusurulur.</summary>
    public static readonly TimeSpan Omur = TimeSpan.FromHours(12);

    /// <summary>Kopyasi bitmis sayilmaya yetecek sessizlik.</summary>
    public static readonly TimeSpan Durulma = TimeSpan.FromSeconds(2);

    /// <summary>Masaustu + Belgeler + Indirilenler; kotayi onlara dogru dondururuz.</summary>
    public const int AzamiDosya = 400;
    public const int AzamiDerinlik = 3;

    // Gorunmez, sistem, bitmemis kopya ve uygulama kisayolu diske inince basli basina indirme
    // sayilir; hepsi de bayatti. Gizli/sistem ayri gecilir: ozyinelemeli numaralandirmada ust
    // nitelik alt hicbir cocuguna yayilmiyor, yani ust gidince icindeki gorunur dosyalar da
    // gidiyordu.
    private static readonly EnumerationOptions Tarama = new EnumerationOptions
    {
        RecurseSubdirectories = true,
        MaxRecursionDepth = AzamiDerinlik,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        ReturnSpecialDirectories = false
    };

    private static readonly string[] AtlanacakUzanti =
    {
        ".tmp", ".crdownload", ".part", ".partial", ".lnk", ".url", ".ini"
    };

    /// <summary>
    /// One Iz per connection token, holding the folders to watch and which files were already
    /// offered.
    /// </summary>
    private sealed class Iz
    {
        public required string Kullanici { get; init; }

        public required IReadOnlyList<string> Klasorler { get; set; }

        // Baglanti kuruldugu an; yalnizca bundan sonra yazilmis dosyalar gonderilir.
        public required DateTime Baslangic { get; init; }
        public bool Soruldu { get; set; }

        public DateTimeOffset An { get; set; }
        /// <summary>
        /// Paths compare case-insensitively, matching Windows, so the same file in different casing
        /// is not offered twice.
        /// </summary>
        public Dictionary<string, DateTime> Gonderilen { get; } =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a one-time id to a full path; Yol removes the entry, so each id can be redeemed
        /// only once.
        /// </summary>
        public Dictionary<string, string> Hazir { get; } = new Dictionary<string, string>();
    }

    public bool Ac(string jeton, string kullanici, IReadOnlyList<string> klasorler, DateTimeOffset an)
    {
        if (string.IsNullOrWhiteSpace(jeton))
            return false;

        lock (_kilit)
        {
            // Stale trails are pruned on each open, so the dictionary cannot grow without bound.
            Unut(an);
            // Reopening an existing token replaces its trail and resets every sent record.
            _izler[jeton] = new Iz
            {
                Kullanici = kullanici,
                Klasorler = klasorler ?? Array.Empty<string>(),
                Baslangic = an.UtcDateTime,
                An = an
            };
            return true;
        }
    }

    /// <summary>Her iz icin yalnizca bir kez true doner.</summary>
    public bool IlkSoru(string jeton)
    {
        lock (_kilit)
        {
            if (jeton == null || !_izler.TryGetValue(jeton, out var iz) || iz.Soruldu)
                return false;

            iz.Soruldu = true;
            return true;
        }
    }

    /// <summary>
    /// Siradaki gonderilecek dosya. Tarama kilit disinda yapilir; disk yavasken diger
    /// cagrilar beklemesin diye.
    /// </summary>
    public (string Kimlik, string Ad)? Siradaki(string jeton, string kullanici, DateTimeOffset an)
    {
        Iz iz;
        lock (_kilit)
        {
            // The user must match the one who opened the trail; the domain prefix is ignored by
            // Ayni.
            if (jeton == null || !_izler.TryGetValue(jeton, out iz) || !Ayni(iz.Kullanici, kullanici))
                return null;

            iz.An = an;
        }

        // The scan runs outside the lock, so the file can change before the check below.
        var dosya = Bul(iz, an);
        if (dosya == null)
            return null;

        var kimlik = Guid.NewGuid().ToString("N");
        lock (_kilit)
        {
            // A file is offered again only if its write time moved forward since it was last sent.
            if (iz.Gonderilen.TryGetValue(dosya.FullName, out var gonderildi) && gonderildi >= dosya.LastWriteTimeUtc)
                return null;

            iz.Gonderilen[dosya.FullName] = dosya.LastWriteTimeUtc;
            iz.Hazir[kimlik] = dosya.FullName;
        }

        return (kimlik, dosya.Name);
    }

    public string Yol(string jeton, string kullanici, string kimlik)
    {
        lock (_kilit)
        {
            // Fails with null for unknown token, wrong user or an unknown or already used id.
            return jeton != null
                && kimlik != null
                && _izler.TryGetValue(jeton, out var iz)
                && Ayni(iz.Kullanici, kullanici)
                && iz.Hazir.Remove(kimlik, out var yol)
                    ? yol
                    : null;
        }
    }

    public void Kapat(string jeton)
    {
        if (jeton == null)
            return;

        lock (_kilit)
            _izler.Remove(jeton);
    }

    public int Sayi
    {
        get { lock (_kilit) return _izler.Count; }
    }

    /// <summary>
    /// Izin klasorlerinde, iz acildiktan sonra yazilmis, Uygun olan ve su anki yazma zamaniyla
    /// henuz gonderilmemis en eski dosya.
    /// </summary>
    private FileInfo Bul(Iz iz, DateTimeOffset an)
    {
        var adaylar = new List<FileInfo>();
        foreach (var klasor in iz.Klasorler)
        {
            try
            {
                if (!Directory.Exists(klasor))
                    continue;
                adaylar.AddRange(new DirectoryInfo(klasor).EnumerateFiles("*", Tarama).Take(AzamiDosya)
                    .Where(d => d.LastWriteTimeUtc > iz.Baslangic && Uygun(d, an)));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        lock (_kilit)
            return adaylar
                .Where(d => !iz.Gonderilen.TryGetValue(d.FullName, out var gonderildi) || gonderildi < d.LastWriteTimeUtc)
                .OrderBy(d => d.LastWriteTimeUtc)
                .FirstOrDefault();
    }

    private static bool Uygun(FileInfo dosya, DateTimeOffset an)
    {
        // Office lock files (~$), dot files, skipped extensions, hidden, system and empty files
        // are never offered.
        if (dosya.Name.StartsWith("~$", StringComparison.Ordinal) || dosya.Name.StartsWith('.')
            || AtlanacakUzanti.Contains(dosya.Extension, StringComparer.OrdinalIgnoreCase)
            || dosya.Attributes.HasFlag(FileAttributes.Hidden)
            || dosya.Attributes.HasFlag(FileAttributes.System)
            || dosya.Length == 0)
            return false;

        // The file must have been quiet for Durulma, e.g. written 1 second ago is too fresh while
        // 2 seconds qualifies.
        return an.UtcDateTime - dosya.LastWriteTimeUtc >= Durulma;
    }

    private void Unut(DateTimeOffset an)
    {
        // Keys are copied to a list first because the dictionary cannot be modified while being
        // enumerated.
        foreach (var anahtar in _izler.Where(p => an - p.Value.An > Omur).Select(p => p.Key).ToList())
            _izler.Remove(anahtar);
    }

    /// <summary>
    /// "ALAN\\ayse" and "ayse" compare equal, because only the part after the last backslash
    /// counts.
    /// </summary>
    private static bool Ayni(string a, string b) => Kisalt(a).Equals(Kisalt(b), StringComparison.OrdinalIgnoreCase);

    private static string Kisalt(string ad)
    {
        var tek = (ad ?? "").Trim();
        var sira = tek.LastIndexOf('\\');
        return sira < 0 ? tek : tek[(sira + 1)..];
    }

    /// <summary>Acilisa bildirilecek klasorler. Bulunamayanlar paketten atlanir.</summary>
    public static IReadOnlyList<string> Klasorler(string kullanici)
    {
        var profil = ProfilKlasoru(kullanici);
        if (profil == null)
            return Array.Empty<string>();

        var liste = new List<string>();

        // Sahibi yonlendirdiyse gercek Belgeler orada; sabit yolu sormak, Belgeler'e
        // konan kopyalarin hic gonderilmemesi demekti.
        Ekle(liste, BelgelerKlasoru(kullanici));
        // Ekle skips duplicates and missing folders, so the list may hold zero to three entries.
        Ekle(liste, Path.Combine(profil, "Desktop"));
        Ekle(liste, Path.Combine(profil, "Downloads"));
        return liste;
    }

    /// <summary>
    /// Belgelerin gercek yeri: sahibi yonlendirdiyse o, aksi halde profilin Documents'i,
    /// o da yoksa My Documents.
    /// </summary>
    public static string BelgelerKlasoru(string kullanici)
    {
        var profil = ProfilKlasoru(kullanici);
        if (profil == null)
            return null;

        var yonlendirilmis = Yonlendirme(kullanici, profil);
        if (yonlendirilmis != null)
            return yonlendirilmis;

        var belgeler = Path.Combine(profil, "Documents");
        if (Directory.Exists(belgeler))
            return belgeler;

        // Eski profillerde klasor "My Documents" adini tasiyor.
        var eski = Path.Combine(profil, "My Documents");
        return Directory.Exists(eski) ? eski : null;
    }

    private static string ProfilKlasoru(string kullanici)
    {
        var ad = Kisalt(kullanici);
        if (ad.Length == 0)
            return null;

        try
        {
            // Klasor adi kullanici adiyla her zaman tutmaz (ornegin ad.001 profilleri);
            // once SID'in kayitli profil yolu sorulur.
            var sid = Sid(kullanici);
            if (sid != null)
            {
                using var asil = Registry.LocalMachine.OpenSubKey(Profilliste + "\\" + sid);
                if (asil?.GetValue("ProfileImagePath") is string yazili)
                {
                    var yol = Environment.ExpandEnvironmentVariables(yazili);
                    if (Directory.Exists(yol))
                        return yol;
                }
            }

            // Fallback when the SID lookup gives no usable path: scan the profiles root directly.
            using var anahtar = Registry.LocalMachine.OpenSubKey(Profilliste);
            var kok = Environment.ExpandEnvironmentVariables(
                anahtar?.GetValue("ProfilesDirectory") as string ?? @"%SystemDrive%\Users");
            if (!Directory.Exists(kok))
                return null;

            var adaylar = new DirectoryInfo(kok).EnumerateDirectories().ToList();
            // An exact name match wins; otherwise the first "name." folder, such as a suffixed
            // profile, is taken.
            return (adaylar.FirstOrDefault(d => d.Name.Equals(ad, StringComparison.OrdinalIgnoreCase))
                    ?? adaylar.FirstOrDefault(d => d.Name.StartsWith(ad + ".", StringComparison.OrdinalIgnoreCase)))?.FullName;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private const string Profilliste = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>Kullanicinin kayit defterindeki Belgeler yonlendirmesi; yoksa ya da klasor yoksa null.</summary>
    private static string Yonlendirme(string kullanici, string profil)
    {
        try
        {
            var sid = Sid(kullanici);
            if (sid == null)
                return null;

            // Ham deger okunur ki %USERPROFILE% servisin degil kullanicinin profiline acilsin.
            using var anahtar = Registry.Users.OpenSubKey(
                sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders");
            var yol = anahtar?.GetValue("Personal", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            if (string.IsNullOrEmpty(yol))
                return null;

            // Replacing %USERPROFILE% before expansion points it at the target user, not the
            // process running this code.
            yol = yol.Replace("%USERPROFILE%", profil, StringComparison.OrdinalIgnoreCase);
            yol = Environment.ExpandEnvironmentVariables(yol);

            // Profilin icini (ornegin bir esitleme klasorunu) gosteren yonlendirme de gercek
            // Belgeler'dir; yalnizca profilin Documents'i ayrica denenir.
            return Directory.Exists(yol)
                ? yol
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            return null;
        }
    }

    private static string Sid(string kullanici)
    {
        try
        {
            var tek = (kullanici ?? "").Trim();
            // An empty name returns null without calling Translate.
            return tek.Length == 0 ? null : new NTAccount(tek).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException)
        {
            return null;
        }
    }

    internal static void Ekle(List<string> liste, string yol)
    {
        // Duplicates are detected case-insensitively, and nonexistent folders are never added.
        if (yol != null && !liste.Contains(yol, StringComparer.OrdinalIgnoreCase) && Directory.Exists(yol))
            liste.Add(yol);
    }
}
