/*
 * Builds password-protected backups of users, settings and selected database tables, and can
 * restore or inspect them. DisaAktar collects the parts chosen by a Kapsam flag set into a Paket,
 * serializes it to JSON and encrypts it with Sifrele. IceAktar and Incele run the reverse path
 * through Coz and deserialization. On export, Isaretle wraps binary column values as base64
 * objects, and on import Duzelt unwraps them. Settings named in Tasinmaz are never exported or
 * overwritten. Sifrele and Coz share the Imza header and the salt, nonce and tag sizes, so the
 * file layout depends on both staying in step.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Depo;

public static class Aktarim
{
    /// <summary>
    /// Bit flags, so scopes can be combined; Hepsi sets all four bits, which is the value 15.
    /// Tablolar and KapsamAdi only match single flags, so callers pass them one flag at a time.
    /// </summary>
    [Flags]
    public enum Kapsam
    {

        Yok = 0,
        Kullanicilar = 1,
        Ayarlar = 2,
        Etkinlik = 4,
        Koruma = 8,
        Hepsi = Kullanicilar | Ayarlar | Etkinlik | Koruma,
    }

    /// <summary>
    /// Written at the start of every backup and also passed to AES-GCM as associated data, so a
    /// changed header fails authentication as well as the signature check.
    /// </summary>
    private static readonly byte[] Imza = "RDTWOYEDEK1\n"u8.ToArray();
    /// <summary>
    /// Byte sizes of the header fields that follow Imza; Coz reads them back in this same order.
    /// </summary>
    private const int TuzUzunluk = 16, NonceUzunluk = 12, EtiketUzunluk =16;
    /// <summary>
    /// PBKDF2 iteration count; Coz derives the key with the same value, so changing it makes
    /// existing backups impossible to decrypt.
    /// </summary>
    private const int Tur = 200_000;

    private static readonly JsonSerializerOptions Secenek = new() { WriteIndented = false, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    /// <summary>
    /// Root JSON object of a backup; any part outside the exported scope keeps its empty default.
    /// </summary>
    private sealed class Paket
    {
        [JsonPropertyName("surum")] public string Surum { get; set; } = "";
        [JsonPropertyName("zaman")] public DateTimeOffset Zaman { get; set; }
        [JsonPropertyName("kapsam")] public int Kapsam { get; set; }
        [JsonPropertyName("ayarlar")] public Dictionary<string, JsonElement> Ayarlar { get; set; } = new();
        [JsonPropertyName("tablolar")] public Dictionary<string, JsonElement> Tablolar { get; set; } = new();
        [JsonPropertyName("kullanicilar")] public List<KullaniciKaydi> Kullanicilar { get; set; } = [];
        }

        /// <summary>
        /// Serialized copy of a Kullanici; SonGiris has no field here, so it is not carried over
        /// and restored users get its default.
        /// </summary>
        private sealed class KullaniciKaydi
        {
            [JsonPropertyName("ad")] public string Ad { get; set; } = "";
            [JsonPropertyName("goruntu_ad")] public string? GoruntuAd { get; set; }
            [JsonPropertyName("yontem")] public int Yontem { get; set; }
            [JsonPropertyName("totp")] public string? TotpGizli { get; set; }
            [JsonPropertyName("telefon")] public string? Telefon { get; set; }
            [JsonPropertyName("eposta")] public string? Eposta { get; set; }
            [JsonPropertyName("kurulu")] public bool Kurulu { get; set; }
            [JsonPropertyName("atlama")] public int AtlamaSayisi { get; set; }
            [JsonPropertyName("devredisi")] public bool DevreDisi { get; set; }
            [JsonPropertyName("olusturma")] public DateTimeOffset Olusturma { get; set; }

            public static KullaniciKaydi Kullanicidan(Kullanici k) => new()
            {
                Ad = k.Ad,
                GoruntuAd = k.GoruntuAd,
                Yontem = (int)k.Yontem,
                TotpGizli = k.TotpGizli,
                Telefon = k.Telefon,
                Eposta = k.Eposta,
                Kurulu = k.Kurulu,
                AtlamaSayisi = k.AtlamaSayisi,
                DevreDisi = k.DevreDisi,
                Olusturma = k.Olusturma
            };

            public Kullanici Kullaniciya() => new()
            {
                Ad = Ad,
                GoruntuAd = GoruntuAd,
                Yontem = (Yontem)Yontem,
                TotpGizli = TotpGizli,
                Telefon = Telefon,
                Eposta = Eposta,
                Kurulu = Kurulu,
                AtlamaSayisi = AtlamaSayisi,
                DevreDisi = DevreDisi,
                Olusturma = Olusturma
            };
        }

        /// <summary>
        /// Combined flags fall through to ToString, so Kullanicilar | Ayarlar gives "Kullanicilar,
        /// Ayarlar".
        /// </summary>
        public static string KapsamAdi(Kapsam k) => k switch
        {
            Kapsam.Kullanicilar => "Kullanıcılar ve yedek kodlar",
            Kapsam.Ayarlar => "Ayarlar",
            Kapsam.Etkinlik => "Oturum ve etkinlik kayıtları",
            Kapsam.Koruma => "Engeller ve deneme kayıtları",
            _ => k.ToString()
        };

        /// <summary>
        /// Database tables that belong to a single scope flag. Ayarlar has none because settings
        /// travel in Paket.Ayarlar, and any combined value returns an empty array.
        /// </summary>
        private static string[] Tablolar(Kapsam k) => k switch
        {
            Kapsam.Kullanicilar => ["yedek_kodlar"],
            Kapsam.Etkinlik => ["oturum_kaydi", "etkinlik"],
            Kapsam.Koruma => ["engel", "deneme_kaydi"],
            _ => []
        };

        /// <summary>
        /// Rejects a blank password, one shorter than 8 characters, or an empty scope before any
        /// data is read.
        /// </summary>
        public static byte[] DisaAktar(Ayarlar ayar, KullaniciDeposu depo, string parola, Kapsam kapsam = Kapsam.Hepsi)
    {
        if (string.IsNullOrWhiteSpace(parola) || parola.Length < 8)
            throw new ArgumentException("Parola en az 8 karakter olmali.", nameof(parola));
        if (kapsam == Kapsam.Yok)
            throw new ArgumentException("Yedeklenecek bir sey secilmedi.", nameof(kapsam));

        var paket = new Paket
        {
            Surum = Ayarlar.Surum,
            Zaman = DateTimeOffset.Now,
            Kapsam = (int)kapsam
        };
        if (kapsam.HasFlag(Kapsam.Ayarlar)) paket.Ayarlar = AyarSozlugu(ayar);
        if (kapsam.HasFlag(Kapsam.Kullanicilar))
            paket.Kullanicilar = [.. depo.Hepsi().Select(KullaniciKaydi.Kullanicidan)];
        // Iterates single flags because Tablolar only recognizes one flag at a time. Each table's
        // rows are read, any byte arrays are wrapped by Isaretle, and the rows are stored as a
        // JSON array under the table name.
        foreach (Kapsam k in new[] { Kapsam.Kullanicilar, Kapsam.Etkinlik, Kapsam.Koruma })
        {
            if (!kapsam.HasFlag(k)) continue;
            foreach (var tablo in Tablolar(k))
                paket.Tablolar[tablo] = JsonSerializer.SerializeToElement(
                    depo.TabloOku(tablo).Select(Isaretle).ToList());
        }

        // Secenek omits null properties, so a user without a phone, for example, carries no
        // telefon key.
        return Sifrele(JsonSerializer.SerializeToUtf8Bytes(paket, Secenek), parola);
    }

        /// <summary>
        /// Restores only the parts selected in istenen that the package contains. Users are saved
        /// first, then tables, then settings, which are also persisted through ayar.Yaz with
        /// ayarYolu. The returned count is the number of users saved, not the number in the file.
        /// </summary>
        public static AktarimSonuc IceAktar(byte[] dosya, Ayarlar ayar, KullaniciDeposu depo, string parola, string? ayarYolu = null,
        Kapsam istenen = Kapsam.Hepsi)
    {
        byte[] acik = Coz(dosya, parola);
        Paket paket = JsonSerializer.Deserialize<Paket>(acik, Secenek)
            ?? throw new InvalidDataException("Paket okunamadi.");

        int kullanici = 0;
        if (istenen.HasFlag(Kapsam.Kullanicilar))
            foreach (var k in paket.Kullanicilar)
            {
                depo.Kaydet(k.Kullaniciya());
                kullanici++;
            }

        foreach (Kapsam k in new[] { Kapsam.Kullanicilar, Kapsam.Etkinlik, Kapsam.Koruma })
        {
            if (!istenen.HasFlag(k)) continue;
            foreach (var tablo in Tablolar(k))
            {
                // A table that is requested but absent from the backup is skipped, and its current
                // contents are left untouched.
                if (!paket.Tablolar.TryGetValue(tablo, out JsonElement e)) continue;
                // Cells come back as JsonElement values, which Duzelt turns into plain objects
                // before TabloYaz writes them.
                var satirlar = JsonSerializer.Deserialize<List<Dictionary<string, object?>>>(e, Secenek);
                if (satirlar is not null)
                    depo.TabloYaz(tablo, [.. satirlar.Select(Duzelt)]);
            }
        }

        // An empty settings dictionary, such as one from a backup made without Ayarlar, changes
        // and writes nothing.
        if (istenen.HasFlag(Kapsam.Ayarlar) && paket.Ayarlar.Count > 0)
        {
            AyarlariUygula(ayar, paket.Ayarlar);
            ayar.Yaz(ayarYolu);
        }

        return new AktarimSonuc(kullanici, paket.Surum, paket.Zaman, (Kapsam)paket.Kapsam);
    }

    public static AktarimSonuc Incele(byte[] dosya, string parola)
    {
        byte[] acik = Coz(dosya, parola);
        Paket paket = JsonSerializer.Deserialize<Paket>(acik, Secenek)
            ?? throw new InvalidDataException("Paket okunamadi.");
        // A stored kapsam of 0, which is also what a package without that field deserializes to,
        // is reported as users plus settings.
        var kapsam = paket.Kapsam == 0 ? Kapsam.Kullanicilar | Kapsam.Ayarlar : (Kapsam)paket.Kapsam;
        return new AktarimSonuc(paket.Kullanicilar.Count, paket.Surum, paket.Zaman, kapsam);
    }

    /// <summary>
    /// Wraps each byte[] cell as a {"$b64": base64} object so binary data survives JSON; all other
    /// values pass through unchanged.
    /// </summary>
    private static Dictionary<string, object?> Isaretle(Dictionary<string, object?> satir)
    {
        var cikti = new Dictionary<string, object?>(satir.Count);
        foreach (var (anahtar, deger) in satir)
            cikti[anahtar] = deger is byte[] b ? new Dictionary<string, string> { [BlobAlani] = Convert.ToBase64String(b) } : deger;
        return cikti;
    }

    private const string BlobAlani = "$b64";

    private static Dictionary<string, object?> Duzelt(Dictionary<string, object?> satir)
    {
        var cikti = new Dictionary<string, object?>(satir.Count);
        foreach (var (anahtar, deger) in satir)
            cikti[anahtar] = deger is JsonElement e ? Deger(e) : deger;
        return cikti;
    }

    /// <summary>
    /// Maps one JSON cell back to a plain value. A $b64 object becomes byte[], an integral number
    /// becomes long and any other number double, true and false become 1L and 0L, and arrays or
    /// other objects become their raw JSON text. For example, 3 gives 3L and 2.5 gives 2.5.
    /// </summary>
    private static object? Deger(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(BlobAlani, out JsonElement b)
            && b.ValueKind == JsonValueKind.String)
            return Convert.FromBase64String(b.GetString() ?? "");
        return e.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.Number => e.TryGetInt64(out long x) ? x : e.GetDouble(),
            JsonValueKind.True => 1L,
            JsonValueKind.False => 0L,
            JsonValueKind.String => e.GetString(),
            _ => e.ToString()
        };
    }

    /// <summary>
    /// Exports every serialized settings property except the Tasinmaz names; Clone keeps each value
    /// valid independently of the temporary element.
    /// </summary>
    private static Dictionary<string, JsonElement> AyarSozlugu(Ayarlar ayar)
    {
        var el = JsonSerializer.SerializeToElement(ayar);
        var sozluk = new Dictionary<string, JsonElement>();
        foreach (JsonProperty p in el.EnumerateObject())
            if (!Tasinmaz.Contains(p.Name)) sozluk[p.Name] = p.Value.Clone();
        return sozluk;
    }

    /// <summary>
    /// Merges incoming values over the current settings, so keys missing from the backup and
    /// Tasinmaz keys keep their current values, then rebuilds an Ayarlar from the merged JSON.
    /// Properties are copied into the existing instance rather than replacing it, so anything
    /// holding ayar sees the new values.
    /// </summary>
    private static void AyarlariUygula(Ayarlar ayar, Dictionary<string, JsonElement> gelen)
    {
        var mevcut = JsonSerializer.SerializeToElement(ayar);
        var duz = mevcut.EnumerateObject().ToDictionary(a => a.Name, a => a.Value.Clone());
        foreach (var (anahtar, deger) in gelen)
            if (!Tasinmaz.Contains(anahtar)) duz[anahtar] = deger;

        Ayarlar? tasinan = JsonSerializer.Deserialize<Ayarlar>(JsonSerializer.SerializeToUtf8Bytes(duz));
        if (tasinan is null) return;

        foreach (PropertyInfo oz in typeof(Ayarlar).GetProperties().Where(p => p.CanRead && p.CanWrite))
            oz.SetValue(ayar, oz.GetValue(tasinan));
    }

    /// <summary>
    /// Each call uses a fresh random 16-byte salt, and therefore a fresh key, plus a random 12-byte
    /// nonce. The output layout is Imza, salt, nonce, tag, then ciphertext, and the ciphertext is
    /// the same length as the plaintext.
    /// </summary>
    private static byte[] Sifrele(byte[] acik, string parola)
    {
        byte[] tuz = RandomNumberGenerator.GetBytes(TuzUzunluk);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceUzunluk);
        byte[] anahtar = Anahtar(parola, tuz);
        var cipher = new byte[acik.Length];
        var etiket = new byte[EtiketUzunluk];
        using (var gcm = new AesGcm(anahtar, EtiketUzunluk))
            gcm.Encrypt(nonce, acik, cipher, etiket, Imza);

        var cikti = new byte[Imza.Length + TuzUzunluk + NonceUzunluk + EtiketUzunluk + cipher.Length];
        int yer = 0;
        void Ekle(byte[] parca) { parca.CopyTo(cikti, yer); yer += parca.Length; }
        Ekle(Imza); Ekle(tuz); Ekle(nonce); Ekle(etiket); Ekle(cipher);
        return cikti;
    }

    /// <summary>
    /// The file must start with the signature and be longer than the 56 header bytes (12 + 16 + 12
    /// + 16), so a file with an empty ciphertext is rejected.
    /// </summary>
    private static byte[] Coz(byte[] dosya, string parola)
    {
        int asgari = Imza.Length + TuzUzunluk + NonceUzunluk + EtiketUzunluk;
        if (dosya.Length <= asgari || !dosya.AsSpan(0, Imza.Length).SequenceEqual(Imza))
            throw new InvalidDataException("Bu dosya bir EvleBex yedegi degil.");

        int yer = Imza.Length;
        byte[] tuz = dosya.AsSpan(yer, TuzUzunluk).ToArray(); yer += TuzUzunluk;
        byte[] nonce = dosya.AsSpan(yer, NonceUzunluk).ToArray(); yer += NonceUzunluk;
        byte[] etiket = dosya.AsSpan(yer, EtiketUzunluk).ToArray(); yer += EtiketUzunluk;
        byte[] cipher = dosya.AsSpan(yer).ToArray();

        var acik = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(Anahtar(parola, tuz), EtiketUzunluk);
            gcm.Decrypt(nonce, cipher, etiket, acik, Imza);
        }
        catch (CryptographicException)
        {
            // A wrong password and a modified file both fail the tag check, so they cannot be told
            // apart and share one message.
            throw new InvalidDataException("Parola yanlis ya da dosya bozulmus.");
        }
        return acik;
    }

    /// <summary>
    /// PBKDF2 with HMAC-SHA256 and the salt stored in the file, producing 32 bytes, which is an
    /// AES-256 key.
    /// </summary>
    private static byte[] Anahtar(string parola, byte[] tuz) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(parola), tuz, Tur, HashAlgorithmName.SHA256, 32);
    /// <summary>
    /// Serialized settings names that are never exported and never overwritten on import; they must
    /// match the property names Ayarlar serializes to.
    /// </summary>
    private static readonly string[] Tasinmaz =
    [
        "veri_klasoru",
        "sunucu_adi",
        "lisans_adres",
        "deneme_adres", "guncelleme_adresi",
        "satin_alma_adresi",
        "acik_anahtar",
        "deneme_gun"
    ];
}

public readonly record struct AktarimSonuc(int Kullanici, string Surum, DateTimeOffset Zaman, Aktarim.Kapsam Kapsam = Aktarim.Kapsam.Hepsi);
