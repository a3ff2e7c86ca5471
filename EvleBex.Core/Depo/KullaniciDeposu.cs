using EvleBex.Core.Ayar;
using EvleBex.Core.Dogrulama;
using EvleBex.Core.Koruma;
using Microsoft.Data.Sqlite;

namespace EvleBex.Core.Depo;

/// <summary>
/// Veri klasorundeki tek SQLite dosyasi (evlebex.db): kullanicilar, kodlar, olaylar, oturum ve
/// etkinlik kayitlari, engeller ve denemeler. Zamanlar Unix milisaniyesi olarak tutulur.
/// </summary>
public sealed class KullaniciDeposu : IDisposable
{
    /// <summary>Yedeklerin tasidigi tablolar; TabloOku/TabloYaz yalniz bunlari kabul eder.</summary>
    private static readonly string[] Tasinan = ["yedek_kodlar", "oturum_kaydi", "etkinlik", "engel", "deneme_kaydi"];

    /// <summary>
    /// IF NOT EXISTS makes reopening harmless, but a table that already exists keeps its old
    /// columns.
    /// </summary>
    private const string Sema = """
        CREATE TABLE IF NOT EXISTS kullanici (ad TEXT PRIMARY KEY, goruntu_ad TEXT, yontem INTEGER NOT NULL,
            totp BLOB, telefon BLOB, eposta BLOB, kurulu INTEGER NOT NULL, atlama INTEGER NOT NULL,
            devredisi INTEGER NOT NULL, son_giris INTEGER, olusturma INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS yedek_kodlar (id INTEGER PRIMARY KEY, ad TEXT NOT NULL, ozet TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS gecici_kod (ad TEXT PRIMARY KEY, ozet TEXT NOT NULL, yontem INTEGER NOT NULL,
            bitis INTEGER NOT NULL, deneme INTEGER NOT NULL);
        CREATE TABLE IF NOT EXISTS olay (id INTEGER PRIMARY KEY, kullanici TEXT, yontem TEXT, sonuc TEXT NOT NULL,
            ayrinti TEXT, zaman INTEGER NOT NULL, bildirildi INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS oturum_kaydi (id INTEGER PRIMARY KEY, kullanici TEXT NOT NULL, oturum INTEGER NOT NULL,
            baslangic INTEGER NOT NULL, son INTEGER NOT NULL, bitis INTEGER,
            calisma INTEGER NOT NULL DEFAULT 0, bosta INTEGER NOT NULL DEFAULT 0, kopuk INTEGER NOT NULL DEFAULT 0);
        CREATE TABLE IF NOT EXISTS etkinlik (kullanici TEXT NOT NULL, dakika INTEGER NOT NULL, tur TEXT NOT NULL,
            PRIMARY KEY (kullanici, dakika));
        CREATE TABLE IF NOT EXISTS engel (adres TEXT PRIMARY KEY, ilk INTEGER NOT NULL, son INTEGER NOT NULL,
            pencere INTEGER, deneme INTEGER NOT NULL, engellendi INTEGER, bitis INTEGER, kullanicilar TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS deneme_kaydi (id INTEGER PRIMARY KEY, adres TEXT NOT NULL, kullanici TEXT,
            tur INTEGER NOT NULL, sebep TEXT, istasyon TEXT, zaman INTEGER NOT NULL);
        """;

    private readonly SqliteConnection _baglanti;

    // Sistem sqlite3 kutuphanesi bir kez baglanir.
    static KullaniciDeposu() => SQLitePCL.Batteries_V2.Init();

    /// <summary>
    /// Private; instances come from Ac so the data folder exists first.
    /// </summary>
    private KullaniciDeposu(string yol)
    {
        _baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = yol }.ToString());
        _baglanti.Open();
        Calistir(Sema);
    }

    public static KullaniciDeposu Ac(Ayarlar ayar)
    {
        // SQLite creates the file but not missing folders, so the folder is created first.
        Directory.CreateDirectory(ayar.VeriKlasoru);
        return new KullaniciDeposu(ayar.Yol("evlebex.db"));
    }

    public void Dispose() => _baglanti.Dispose();

    /// <summary>FIRMA\ahmet, ahmet ve Ahmet ayni anahtardir.</summary>
    public static string Anahtarla(string kullanici)
    {
        // Null throws here. Trimming happens before the prefix is cut, so " FIRMA\ahmet " gives
        // "ahmet". Without a backslash, LastIndexOf gives -1 and the whole name is kept.
        var ad = kullanici.Trim();
        return ad[(ad.LastIndexOf('\\') + 1)..].ToLowerInvariant();
    }

    // ---- kullanicilar ----

    public Kullanici? Bul(string kullanici) =>
        Oku("SELECT * FROM kullanici WHERE ad = $ad", KullaniciOku, ("$ad", Anahtarla(kullanici))).FirstOrDefault();

    public IReadOnlyList<Kullanici> Hepsi() => Oku("SELECT * FROM kullanici ORDER BY ad", KullaniciOku);

    /// <summary>
    /// INSERT OR REPLACE rewrites the whole row, so every column must be supplied. Secret fields
    /// are stored as Koruma.Kilitle output.
    /// </summary>
    public void Kaydet(Kullanici k) => Calistir("""
        INSERT OR REPLACE INTO kullanici (ad, goruntu_ad, yontem, totp, telefon, eposta, kurulu, atlama, devredisi, son_giris, olusturma)
        VALUES ($ad, $g, $y, $t, $te, $e, $k, $a, $d, $s, $o)
        """, ("$ad", Anahtarla(k.Ad)), ("$g", k.GoruntuAd), ("$y", (int)k.Yontem), ("$t", Koruma.Kilitle(k.TotpGizli)),
        ("$te", Koruma.Kilitle(k.Telefon)), ("$e", Koruma.Kilitle(k.Eposta)), ("$k", k.Kurulu), ("$a", k.AtlamaSayisi),
        ("$d", k.DevreDisi), ("$s", Ms(k.SonGiris)), ("$o", Ms(k.Olusturma)));

    public void Sil(string ad)
    {
        // Removes the user and both kinds of codes. Events, sessions and activity rows keep the
        // name.
        foreach (var tablo in new[] { "kullanici", "yedek_kodlar", "gecici_kod" })
            Calistir($"DELETE FROM {tablo} WHERE ad = $ad", ("$ad", Anahtarla(ad)));
    }

    public void GirisIsle(string ad, DateTimeOffset an) =>
        Calistir("UPDATE kullanici SET son_giris = $s WHERE ad = $ad", ("$s", Ms(an)), ("$ad", Anahtarla(ad)));

    /// <summary>Erteleme sayacini bir artirir; yeni degeri doner.</summary>
    public int AtlamaArtir(string ad)
    {
        Calistir("UPDATE kullanici SET atlama = atlama + 1 WHERE ad = $ad", ("$ad", Anahtarla(ad)));
        // For an unknown user no row changed and nothing is found, so this returns 0.
        return (int)Sayi("SELECT atlama FROM kullanici WHERE ad = $ad", ("$ad", Anahtarla(ad)));
    }

    public void AtlamaSifirla(string ad) =>
        Calistir("UPDATE kullanici SET atlama = 0 WHERE ad = $ad", ("$ad", Anahtarla(ad)));

    /// <summary>
    /// Column positions follow the CREATE TABLE order because the queries use SELECT *. Reordering
    /// columns would shift these indexes.
    /// </summary>
    private static Kullanici KullaniciOku(SqliteDataReader o) => new()
    {
        Ad = o.GetString(0),
        GoruntuAd = o.IsDBNull(1) ? null : o.GetString(1),
        Yontem = (Yontem)o.GetInt32(2),
        TotpGizli = Koruma.Ac(Blob(o, 3)),
        Telefon = Koruma.Ac(Blob(o, 4)),
        Eposta = Koruma.Ac(Blob(o, 5)),
        Kurulu = o.GetBoolean(6),
        AtlamaSayisi = o.GetInt32(7),
        DevreDisi = o.GetBoolean(8),
        SonGiris = Zaman(o, 9),
        Olusturma = Zaman(o, 10)!.Value
    };

    // ---- yedek ve gecici kodlar (yalniz Ozet olarak) ----

    /// <summary>Eski yedek kodlari siler, yenilerini uretir; duz kodlar yalniz burada doner.</summary>
    public IReadOnlyList<string> YedekKodYenile(string ad, int adet = YedekKodlar.VarsayilanAdet)
    {
        // Codes are made before the transaction. The delete and all inserts then commit together.
        var kodlar = YedekKodlar.Uret(adet);
        using var islem = _baglanti.BeginTransaction();
        Calistir("DELETE FROM yedek_kodlar WHERE ad = $ad", ("$ad", Anahtarla(ad)));
        // Only a hash of the normalised code is stored; plain codes exist only in the return
        // value.
        foreach (var kod in kodlar)
            Calistir("INSERT INTO yedek_kodlar (ad, ozet) VALUES ($ad, $o)",
                ("$ad", Anahtarla(ad)), ("$o", Ozet.Uret(YedekKodlar.Sadelestir(kod))));
        islem.Commit();
        return kodlar;
    }

    public int YedekKodKalan(string ad) =>
        (int)Sayi("SELECT count(*) FROM yedek_kodlar WHERE ad = $ad", ("$ad", Anahtarla(ad)));

    /// <summary>Tutan yedek kod silinir, yani bir kez kullanilir.</summary>
    public bool YedekKodHarca(string ad, string girilen)
    {
        var sade = YedekKodlar.Sadelestir(girilen);
        // Yedek kodlar 8 karakterdir; baska uzunluk ozet hesaplatmaz.
        if (sade.Length != 8) return false;
        // Matching is done in code with Ozet.Dogrula over the user's rows, not in SQL.
        var satir = Oku("SELECT id, ozet FROM yedek_kodlar WHERE ad = $ad", o => (Id: o.GetInt64(0), Ozet: o.GetString(1)),
            ("$ad", Anahtarla(ad))).FirstOrDefault(s => Ozet.Dogrula(sade, s.Ozet));
        // No match leaves the default tuple, whose Ozet is null.
        if (satir.Ozet is null) return false;
        // If another call already deleted the row, zero rows change and the code is refused.
        return Calistir("DELETE FROM yedek_kodlar WHERE id = $id", ("$id", satir.Id)) == 1;
    }

    /// <summary>Yeni gecici kod; oncekinin yerini alir, GecerlilikSaniye boyunca AzamiDeneme hakla gecerlidir.</summary>
    public string GeciciKodUret(string ad, Yontem yontem, DateTimeOffset an)
    {
        var kod = GeciciKod.Uret();
        // ad is the primary key, so each user has one pending code, and a new code resets deneme
        // to 0.
        Calistir("INSERT OR REPLACE INTO gecici_kod (ad, ozet, yontem, bitis, deneme) VALUES ($ad, $o, $y, $b, 0)",
            ("$ad", Anahtarla(ad)), ("$o", Ozet.Uret(kod)), ("$y", (int)yontem),
            ("$b", Ms(an.AddSeconds(GeciciKod.GecerlilikSaniye))));
        return kod;
    }

    public bool GeciciKodDogrula(string ad, string girilen, DateTimeOffset an)
    {
        var satir = Oku("SELECT ozet, bitis, deneme FROM gecici_kod WHERE ad = $ad",
            o => (Ozet: o.GetString(0), Bitis: o.GetInt64(1), Deneme: o.GetInt32(2)), ("$ad", Anahtarla(ad))).FirstOrDefault();
        // A code still counts at exactly its bitis millisecond. Once deneme reaches AzamiDeneme,
        // even the right code fails.
        if (satir.Ozet is null || Ms(an) > satir.Bitis || satir.Deneme >= GeciciKod.AzamiDeneme) return false;
        // Input is normalised the same way as backup codes before checking.
        if (Ozet.Dogrula(YedekKodlar.Sadelestir(girilen), satir.Ozet))
        {
            // A correct code is deleted, so it works once.
            Calistir("DELETE FROM gecici_kod WHERE ad = $ad", ("$ad", Anahtarla(ad)));
            return true;
        }
        // Only wrong entries count an attempt.
        Calistir("UPDATE gecici_kod SET deneme = deneme + 1 WHERE ad = $ad", ("$ad", Anahtarla(ad)));
        return false;
    }

    // ---- olaylar ----

    public void OlayYaz(string kullanici, Yontem? yontem, string sonuc, string? ayrinti, DateTimeOffset? an = null) =>
        Calistir("INSERT INTO olay (kullanici, yontem, sonuc, ayrinti, zaman) VALUES ($k, $y, $s, $a, $z)",
            ("$k", kullanici), ("$y", yontem is { } y ? Kullanici.YontemAdi(y) : null), ("$s", sonuc), ("$a", ayrinti),
            ("$z", Ms(an ?? DateTimeOffset.Now)));

    /// <summary>
    /// Oldest unreported first, at most azami rows.
    /// </summary>
    public IReadOnlyList<OlayKaydi> BildirilmemisOlaylar(int azami) =>
        Oku("SELECT id, kullanici, yontem, sonuc, ayrinti, zaman FROM olay WHERE bildirildi = 0 ORDER BY id LIMIT $n",
            o => new OlayKaydi(o.GetInt64(0), Metin(o, 1), Metin(o, 2), o.GetString(3), Metin(o, 4), Zaman(o, 5)!.Value),
            ("$n", azami));

    public void OlaylariIsaretle(IEnumerable<long> idler)
    {
        // All ids are marked in one commit.
        using var islem = _baglanti.BeginTransaction();
        foreach (var id in idler) Calistir("UPDATE olay SET bildirildi = 1 WHERE id = $id", ("$id", id));
        islem.Commit();
    }

    public Sayim Say(DateTimeOffset an)
    {
        // Counts cover the 24 hours before an.
        var gun = Ms(an.AddDays(-1));
        long Olay(string sonuc) => Sayi("SELECT count(*) FROM olay WHERE sonuc = $s AND zaman >= $z", ("$s", sonuc), ("$z", gun));
        // max over an empty table is NULL, which becomes null.
        var son = Oku("SELECT max(son_giris) FROM kullanici", o => Zaman(o, 0)).FirstOrDefault();
        return new Sayim((int)Sayi("SELECT count(*) FROM kullanici"), (int)Sayi("SELECT count(*) FROM kullanici WHERE kurulu = 1"),
            (int)Olay("basarili"), (int)Olay("basarisiz"), son);
    }

    // ---- oturum kayitlari ----

    public long OturumAc(string kullanici, uint oturum, DateTimeOffset an)
    {
        // baslangic and son start equal; the time counters start at 0 from the column defaults.
        Calistir("INSERT INTO oturum_kaydi (kullanici, oturum, baslangic, son) VALUES ($k, $o, $z, $z)",
            ("$k", Anahtarla(kullanici)), ("$o", (long)oturum), ("$z", Ms(an)));
        // last_insert_rowid is per connection, so it returns the row inserted just above.
        return Sayi("SELECT last_insert_rowid()");
    }

    /// <summary>Son islemden bu yana gecen sure (saniye) o anki ture eklenir.</summary>
    public void OturumIsle(long id, string tur, DateTimeOffset an)
    {
        // Any value other than calisma or kopuk counts as bosta. Only these three literal column
        // names can reach the interpolated SQL.
        var sutun = tur switch { "calisma" => "calisma", "kopuk" => "kopuk", _ => "bosta" };
        // Adds whole seconds since son and moves son forward. E.g. son at 10:00:00.000 and an at
        // 10:00:59.900 adds 59 s and drops 900 ms. An earlier an adds 0 and leaves son alone.
        // Closed sessions are not touched.
        Calistir($"UPDATE oturum_kaydi SET {sutun} = {sutun} + max(0, ($z - son) / 1000), son = max(son, $z) WHERE id = $id AND bitis IS NULL",
            ("$z", Ms(an)), ("$id", id));
    }

    /// <summary>
    /// Time between the last OturumIsle and closing is not added to any counter.
    /// </summary>
    public void OturumKapat(long id, DateTimeOffset an) =>
        Calistir("UPDATE oturum_kaydi SET bitis = $z WHERE id = $id", ("$z", Ms(an)), ("$id", id));

    public int AcikOturumlariKapat(DateTimeOffset an) =>
        Calistir("UPDATE oturum_kaydi SET bitis = $z WHERE bitis IS NULL", ("$z", Ms(an)));

    /// <summary>
    /// Open sessions have NULL bitis and are never pruned.
    /// </summary>
    public void OturumBudama(int gun) =>
        Calistir("DELETE FROM oturum_kaydi WHERE bitis < $z", ("$z", Ms(DateTimeOffset.Now.AddDays(-gun))));

    /// <summary>Doneme degen oturumlar, baslangica gore.</summary>
    public IReadOnlyList<OturumSatiri> Oturumlar(DateTimeOffset bas, DateTimeOffset bit) =>
        Oku("""
            SELECT kullanici, baslangic, bitis, (coalesce(bitis, son) - baslangic) / 60000, calisma / 60, bosta / 60, kopuk / 60
            FROM oturum_kaydi WHERE baslangic <= $bit AND coalesce(bitis, son) >= $bas ORDER BY baslangic
            """, o => new OturumSatiri(o.GetString(0), Zaman(o, 1)!.Value, Zaman(o, 2), o.GetInt32(3), o.GetInt32(4), o.GetInt32(5), o.GetInt32(6)),
            ("$bas", Ms(bas)), ("$bit", Ms(bit)));

    /// <summary>Gunun basindan verilen ana kadar olan oturumlarin ozeti.</summary>
    public KullanimOzeti Kullanim(DateTimeOffset an)
    {
        // Starts at midnight of an's date, in an's own offset.
        var oturumlar = Oturumlar(new DateTimeOffset(an.Date, an.Offset), an);
        return new KullanimOzeti(an.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), oturumlar.Count, oturumlar.Select(o => o.Kullanici).Distinct().Count(),
            oturumlar.Sum(o => o.BagliDakika), oturumlar.Sum(o => o.Calisma), oturumlar.Sum(o => o.Bosta), oturumlar.Sum(o => o.Kopuk));
    }

    // ---- etkinlik ornekleri (kullanici basina dakikada bir satir) ----

    /// <summary>Ayni dakikada iki oturumu olan kullanicida "calisma" ustun gelir.</summary>
    public void EtkinlikEkle(string kullanici, string tur, DateTimeOffset an) =>
        Calistir("""
            INSERT INTO etkinlik (kullanici, dakika, tur) VALUES ($k, $d, $t)
            ON CONFLICT (kullanici, dakika) DO UPDATE SET tur = excluded.tur WHERE excluded.tur = 'calisma'
            """, ("$k", Anahtarla(kullanici)), ("$d", an.ToUnixTimeSeconds() / 60), ("$t", tur));

    /// <summary>
    /// dakika is whole minutes since the Unix epoch, the same unit EtkinlikEkle stores.
    /// </summary>
    public void EtkinlikBudama(int gun) =>
        Calistir("DELETE FROM etkinlik WHERE dakika < $d", ("$d", DateTimeOffset.Now.AddDays(-gun).ToUnixTimeSeconds() / 60));

    /// <summary>
    /// Groups by day in the database host's local time; dakika * 60 turns minutes back into
    /// seconds.
    /// </summary>
    private const string GunSql = "date(dakika * 60, 'unixepoch', 'localtime')";

    /// <summary>
    /// BETWEEN includes both ends. A comparison is 0 or 1 in SQLite, so each sum counts minutes of
    /// that kind.
    /// </summary>
    public IReadOnlyList<EtkinlikSatiri> EtkinlikRaporu(DateTimeOffset bas, DateTimeOffset bit) =>
        Oku($"""
            SELECT kullanici, sum(tur = 'calisma'), sum(tur = 'bosta'), sum(tur = 'kopuk'), count(DISTINCT {GunSql})
            FROM etkinlik WHERE dakika BETWEEN $bas AND $bit GROUP BY kullanici ORDER BY kullanici
            """, o => new EtkinlikSatiri(o.GetString(0), o.GetInt32(1), o.GetInt32(2), o.GetInt32(3), o.GetInt32(4)),
            ("$bas", bas.ToUnixTimeSeconds() / 60), ("$bit", bit.ToUnixTimeSeconds() / 60));

    public IReadOnlyList<EtkinlikGunSatiri> EtkinlikGunluk(DateTimeOffset bas, DateTimeOffset bit) =>
        Oku($"""
            SELECT {GunSql} AS gun, kullanici, sum(tur = 'calisma'), sum(tur = 'bosta'), sum(tur = 'kopuk')
            FROM etkinlik WHERE dakika BETWEEN $bas AND $bit GROUP BY gun, kullanici ORDER BY gun, kullanici
            """, o => new EtkinlikGunSatiri(o.GetString(0), o.GetString(1), o.GetInt32(2), o.GetInt32(3), o.GetInt32(4)),
            ("$bas", bas.ToUnixTimeSeconds() / 60), ("$bit", bit.ToUnixTimeSeconds() / 60));

    // ---- engeller ve denemeler ----

    /// <summary>
    /// Adresin denemesini sayar: pencere (ilk sayilan deneme) sayimDakika'dan eskiyse sayim yeniden baslar.
    /// </summary>
    public EngelSatiri DenemeIsle(string adres, string? kullanici, DateTimeOffset zaman, int sayimDakika)
    {
        // In an UPDATE every expression reads the old row, so deneme and pencere both test the old
        // pencere and their order does not matter. With sayimDakika 10, attempts at 0, 5 and 11
        // minutes count 1, 2, then 1 again. Names are added once: ali, veli, ali gives "ali,veli",
        // and an empty name leaves the list alone. son never moves back.
        Calistir("""
            INSERT INTO engel (adres, ilk, son, pencere, deneme, kullanicilar) VALUES ($a, $z, $z, $z, 1, $k)
            ON CONFLICT (adres) DO UPDATE SET son = max(son, $z),
                deneme = CASE WHEN pencere IS NULL OR $z - pencere > $p THEN 1 ELSE deneme + 1 END,
                pencere = CASE WHEN pencere IS NULL OR $z - pencere > $p THEN $z ELSE pencere END,
                kullanicilar = CASE WHEN $k = '' OR instr(',' || kullanicilar || ',', ',' || $k || ',') > 0 THEN kullanicilar
                    WHEN kullanicilar = '' THEN $k ELSE kullanicilar || ',' || $k END
            """, ("$a", adres), ("$z", Ms(zaman)), ("$p", sayimDakika * 60_000L), ("$k", (kullanici ?? "").Trim()));
        // Reads the row back to return the updated count.
        return EngelOku("WHERE adres = $a", ("$a", adres)).First();
    }

    /// <summary>bitis null ise engel kalicidir.</summary>
    public void Engelle(string adres, DateTimeOffset an, DateTimeOffset? bitis) =>
        Calistir("UPDATE engel SET engellendi = $z, bitis = $b WHERE adres = $a", ("$z", Ms(an)), ("$b", Ms(bitis)), ("$a", adres));

    /// <summary>Elle kaldirilan adresin sayimi da sifirlanir.</summary>
    public void EngeliKaldir(string adres) =>
        Calistir("UPDATE engel SET engellendi = NULL, bitis = NULL, deneme = 0, pencere = NULL WHERE adres = $a", ("$a", adres));

    /// <summary>
    /// Permanent blocks have NULL bitis and are never lifted here. Counts and window are kept.
    /// </summary>
    public int SuresiDolanlariAc(DateTimeOffset an) =>
        Calistir("UPDATE engel SET engellendi = NULL, bitis = NULL WHERE engellendi IS NOT NULL AND bitis <= $z", ("$z", Ms(an)));

    /// <summary>
    /// Only blocks still in force, newest block first.
    /// </summary>
    public IReadOnlyList<EngelSatiri> AcikEngeller(DateTimeOffset an, int azami) =>
        EngelOku("WHERE engellendi IS NOT NULL AND (bitis IS NULL OR bitis > $z) ORDER BY engellendi DESC LIMIT $n",
            ("$z", Ms(an)), ("$n", azami));

    /// <summary>Once engelliler, sonra son denemeye gore.</summary>
    public IReadOnlyList<EngelSatiri> Engeller(int azami) =>
        EngelOku("ORDER BY engellendi IS NULL, son DESC LIMIT $n", ("$n", azami));

    /// <summary>
    /// Lifted blocks have engellendi cleared and no longer count.
    /// </summary>
    public int EngelSayisi(DateTimeOffset sonra) =>
        (int)Sayi("SELECT count(*) FROM engel WHERE engellendi >= $z", ("$z", Ms(sonra)));

    /// <summary>Yalniz engelli olmayan, uzun suredir denemesi gelmeyen adresler silinir.</summary>
    public void EngelBudama(DateTimeOffset oncesi) =>
        Calistir("DELETE FROM engel WHERE engellendi IS NULL AND son < $z", ("$z", Ms(oncesi)));

    public void DenemeKaydet(string adres, string kullanici, int tur, string sebep, string? istasyon, DateTimeOffset zaman) =>
        Calistir("INSERT INTO deneme_kaydi (adres, kullanici, tur, sebep, istasyon, zaman) VALUES ($a, $k, $t, $s, $i, $z)",
            ("$a", adres), ("$k", kullanici), ("$t", tur), ("$s", sebep), ("$i", istasyon), ("$z", Ms(zaman)));

    /// <summary>Eski denemeleri siler, en yeni <paramref name="azami"/> kayit kalir.</summary>
    public void DenemeBudama(DateTimeOffset oncesi, int azami)
    {
        // Age limit first, then the count cap.
        Calistir("DELETE FROM deneme_kaydi WHERE zaman < $z", ("$z", Ms(oncesi)));
        // OFFSET picks the (azami+1)th newest id, and that id and every older one are deleted.
        // E.g. ids 1 to 5 with azami 3 removes 1 and 2. With azami or fewer rows the subquery is
        // NULL and nothing is deleted.
        Calistir("DELETE FROM deneme_kaydi WHERE id <= (SELECT id FROM deneme_kaydi ORDER BY id DESC LIMIT 1 OFFSET $n)", ("$n", azami));
    }

    /// <summary>Adres null ise tum adreslerin denemeleri, en yeniden.</summary>
    public IReadOnlyList<DenemeKaydiSatiri> Denemeler(string? adres, int azami) =>
        Oku("""
            SELECT adres, kullanici, tur, sebep, istasyon, zaman FROM deneme_kaydi
            WHERE $a IS NULL OR adres = $a ORDER BY zaman DESC, id DESC LIMIT $n
            """, o => new DenemeKaydiSatiri(o.GetString(0), Metin(o, 1) ?? "", o.GetInt32(2), Metin(o, 3) ?? "", Metin(o, 4) ?? "",
            Zaman(o, 5)!.Value), ("$a", adres), ("$n", azami));

    public int DenemeKaydiSayisi(string? adres) =>
        (int)Sayi("SELECT count(*) FROM deneme_kaydi WHERE $a IS NULL OR adres = $a", ("$a", adres));

    /// <summary>Tum denemeleri ve artik engelli olmayan adresleri siler; istenirse yururlukteki engelleri de.</summary>
    public (int SilinenDeneme, int SilinenEngel) KorumaTemizle(DateTimeOffset an, bool engelleriKaldir) =>
        (Calistir("DELETE FROM deneme_kaydi"),
         Calistir("DELETE FROM engel WHERE $k OR engellendi IS NULL OR bitis <= $z", ("$k", engelleriKaldir), ("$z", Ms(an))));

    /// <summary>
    /// kosul is appended as raw SQL text; values must go through degerler.
    /// </summary>
    private IReadOnlyList<EngelSatiri> EngelOku(string kosul, params (string, object?)[] degerler) =>
        Oku("SELECT adres, ilk, son, deneme, engellendi, bitis, kullanicilar FROM engel " + kosul,
            o => new EngelSatiri(o.GetString(0), Zaman(o, 1)!.Value, Zaman(o, 2)!.Value, o.GetInt32(3), Zaman(o, 4), Zaman(o, 5), o.GetString(6)),
            degerler);

    // ---- yedekler ----

    public IEnumerable<Dictionary<string, object?>> TabloOku(string tablo) =>
        Oku("SELECT * FROM " + Tablo(tablo), o =>
        {
            // Keys are column names. NULL becomes null, and BLOB columns come back as byte[].
            var satir = new Dictionary<string, object?>();
            for (int i = 0; i < o.FieldCount; i++) satir[o.GetName(i)] = o.IsDBNull(i) ? null : o.GetValue(i);
            return satir;
        });

    /// <summary>Tablonun icerigini yedektekiyle degistirir; tabloda olmayan sutunlar atlanir.</summary>
    public void TabloYaz(string tablo, IReadOnlyList<Dictionary<string, object?>> satirlar)
    {
        // The name is checked against Tasinan before it is put into SQL text.
        tablo = Tablo(tablo);
        // Column names come from the live table, so only they are interpolated, and unknown backup
        // keys are dropped.
        var sutunlar = Oku($"PRAGMA table_info({tablo})", o => o.GetString(1)).ToHashSet();
        // The delete and the inserts share one transaction. If any insert throws, disposal without
        // Commit rolls back and the old rows remain.
        using var islem = _baglanti.BeginTransaction();
        Calistir("DELETE FROM " + tablo);
        foreach (var satir in satirlar)
        {
            var adlar = satir.Keys.Where(sutunlar.Contains).ToList();
            // Values bind by position as $p0, $p1, and so on.
            Calistir($"INSERT INTO {tablo} ({string.Join(", ", adlar)}) VALUES ({string.Join(", ", adlar.Select((_, i) => "$p" + i))})",
                [.. adlar.Select((a, i) => ("$p" + i, satir[a]))]);
        }
        islem.Commit();
    }

    private static string Tablo(string tablo) =>
        Tasinan.Contains(tablo) ? tablo : throw new ArgumentException("Bilinmeyen tablo: " + tablo, nameof(tablo));

    // ---- yardimcilar ----

    private SqliteCommand Komut(string sql, (string Ad, object? Deger)[] degerler)
    {
        var komut = _baglanti.CreateCommand();
        komut.CommandText = sql;
        // C# null is sent as SQL NULL.
        foreach (var (ad, deger) in degerler) komut.Parameters.AddWithValue(ad, deger ?? DBNull.Value);
        return komut;
    }

    private int Calistir(string sql, params (string, object?)[] degerler)
    {
        using var komut = Komut(sql, degerler);
        return komut.ExecuteNonQuery();
    }

    private long Sayi(string sql, params (string, object?)[] degerler)
    {
        using var komut = Komut(sql, degerler);
        // A NULL or empty result gives 0.
        return komut.ExecuteScalar() is long n ? n : 0;
    }

    private List<T> Oku<T>(string sql, Func<SqliteDataReader, T> donustur, params (string, object?)[] degerler)
    {
        using var komut = Komut(sql, degerler);
        using var okuyucu = komut.ExecuteReader();
        var liste = new List<T>();
        while (okuyucu.Read()) liste.Add(donustur(okuyucu));
        return liste;
    }

    private static long? Ms(DateTimeOffset? an) => an?.ToUnixTimeMilliseconds();
    private static DateTimeOffset? Zaman(SqliteDataReader o, int i) =>
        o.IsDBNull(i) ? null : DateTimeOffset.FromUnixTimeMilliseconds(o.GetInt64(i)).ToLocalTime();
    private static string? Metin(SqliteDataReader o, int i) => o.IsDBNull(i) ? null : o.GetString(i);
    private static byte[]? Blob(SqliteDataReader o, int i) => o.IsDBNull(i) ? null : (byte[])o.GetValue(i);

    // ---- satir turleri ----

    public sealed record Sayim(int KullaniciSayisi, int Kurulu2fa, int Basarili24s, int Basarisiz24s, DateTimeOffset? SonGiris);

    public sealed record OlayKaydi(long Id, string? Kullanici, string? Yontem, string Sonuc, string? Ayrinti, DateTimeOffset Zaman);

    public sealed record KullanimOzeti(string Gun, int Oturum, int Kisi, int BagliDakika, int CalismaDakika, int BostaDakika, int KopukDakika)
    {
        /// <summary>
        /// True once at least one session touches the day.
        /// </summary>
        public bool Dolu => Oturum > 0;
    }

    /// <summary>Bir oturum kaydi; sureler dakika.</summary>
    public sealed record OturumSatiri(string Kullanici, DateTimeOffset Baslangic, DateTimeOffset? Bitis, int BagliDakika, int Calisma, int Bosta, int Kopuk);

    /// <summary>Donemdeki bir kullanicinin etkinlik toplami; sureler dakika, Gun etkinlik gorulen gun sayisi.</summary>
    public sealed record EtkinlikSatiri(string Kullanici, int Calisma, int Bosta, int Kopuk, int Gun)
    {
        /// <summary>Calisma + bosta suresinin yuzde kaci calisma.</summary>
        public int Yuzde => Calisma + Bosta > 0 ? Calisma * 100 / (Calisma + Bosta) : 0;
        public string CalismaMetni => SureMetni(Calisma);
        public string BostaMetni => SureMetni(Bosta);
        public string KopukMetni => SureMetni(Kopuk);
        /// <summary>
        /// E.g. 3 active days at 480 gives a target of 1440. 1200 working minutes then give Fark
        /// -240 and Doluluk 83, with integer division.
        /// </summary>
        public int Hedef(int gunlukHedef) => Gun * gunlukHedef;
        public int Fark(int gunlukHedef) => Calisma - Hedef(gunlukHedef);
        public int Doluluk(int gunlukHedef) => Hedef(gunlukHedef) > 0 ? Calisma * 100 / Hedef(gunlukHedef) : 0;

        /// <summary>Orn. 125 -> "2 sa 05 dk", -30 -> "-0 sa 30 dk".</summary>
        public static string SureMetni(int dakika) =>
            (dakika < 0 ? "-" : "") + $"{Math.Abs(dakika) / 60} sa {Math.Abs(dakika) % 60:00} dk";
    }

    /// <summary>Bir gun ve kullanicinin etkinligi; Gun yyyy-MM-dd, sureler dakika.</summary>
    public sealed record EtkinlikGunSatiri(string Gun, string Kullanici, int Calisma, int Bosta, int Kopuk)
    {
        public int Fark(int hedef) => Calisma - hedef;
        public bool Eksik(int hedef) => Calisma < hedef;
    }
}
