/*
 * Turns the logo file named in the settings into a data: URI, after Sorun has checked that the
 * file exists, has a listed image extension and is between 1 and AzamiBayt bytes. The result for
 * one file is cached in three static fields guarded by Kilit. It is reused while the file's full
 * path and UTC write time stay the same, and OnbellegiBosalt empties the cache so the next call
 * reads the file again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvleBex.Core.Ayar;

namespace EvleBex.Core.Web;

/// <summary>
/// Sitenin markası: ayarlarda seçilen logo dosyası. Dosyadan okunur ve
/// önbelleğe alınır.
/// </summary>
public static partial class Marka
{
    /// <summary>
    /// 524,288 bytes, which matches the 512 KB named in Sorun's message.
    /// </summary>
    public const int AzamiBayt = 512 * 1024;

    private static readonly object Kilit = new();
    /// <summary>
    /// The keys serve both as the list of accepted extensions in Sorun and as the MIME type source
    /// in Logo; lookups ignore case, so ".PNG" is accepted.
    /// </summary>
    private static readonly Dictionary<string, string> Turler = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".svg"] = "image/svg+xml",
    };

    private static string? _yol;
    private static DateTime _yazma;
    private static string? _veri;

    public static string? Logo(Ayarlar ayar) => Logo(ayar.WebLogo);

    /// <summary>
    /// Logo dosyası data: adresi olarak; yol ve yazma zamanı değişmedikçe önbellekten. Dosya
    /// yoksa ya da <see cref="Sorun"/> bir sorun bulursa null.
    /// </summary>
    public static string? Logo(string? yol)
    {
        var ham = (yol ?? "").Trim();
        // The empty check is needed because Sorun treats an empty path as having no problem, and
        // FileInfo would then be given an empty path.
        if (ham.Length == 0 || Sorun(ham) != null)
            return null;
        try
        {
            var dosya = new FileInfo(ham);
            lock (Kilit)
            {
                // Replacing the file changes LastWriteTimeUtc, so the next call misses the cache
                // and reads the file again.
                if (_veri != null && _yol == dosya.FullName && _yazma == dosya.LastWriteTimeUtc)
                    return _veri;
                // A 3-byte file gives 4 base64 characters, for example
                // "data:image/png;base64,AAAA".
                var veri = $"data:{Turler[dosya.Extension]};base64,{Convert.ToBase64String(File.ReadAllBytes(dosya.FullName))}";
                _yol = dosya.FullName;
                _yazma = dosya.LastWriteTimeUtc;
                _veri = veri;
                return veri;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Ayar ekranındaki denetim: dosya var mı, tür ve boyut uygun mu.</summary>
    public static string? Sorun(string? yol)
    {
        var ham = (yol ?? "").Trim();
        if (ham.Length == 0)
        {
            return null;
        }
        try
        {
            var dosya = new FileInfo(ham);
            if (!dosya.Exists)
            {
                return "Dosya bulunamadı.";
            }
            // The checks run in this order, so a missing file reports "not found" before its
            // extension is looked at.
            if (!Turler.ContainsKey(dosya.Extension))
            {
                return "Bu dosya türü kullanılamıyor; PNG, JPG, GIF, WEBP ya da SVG seçin.";
            }
            if (dosya.Length == 0)
            {
                return "Dosya boş.";
            }
            if (dosya.Length > AzamiBayt)
            {
                return "Dosya çok büyük; en çok 512 KB olabilir.";
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
            or NotSupportedException)
        {
            return "Dosya okunamadı.";
        }
    }

    public static void OnbellegiBosalt()
    {
        lock (Kilit)
        {
            _yol = null;
            _veri = null;
            _yazma = default;
        }
    }
}
