using System.Text;

namespace EvleBex.Core;

public sealed class Gunluk
{
    private readonly string _yol;
    private readonly bool _ekranaDa;
    private readonly object _kilit = new object();

    public Gunluk(string yol, bool ekranaDa = false)
    {
        _yol = yol;
        _ekranaDa = ekranaDa;
        if (!ekranaDa)
            return;

        try { Console.OutputEncoding = Encoding.UTF8; }
        // Cift tiklanmis script'te standart cikisin yonu bos. Gunluk dosyaya duser.
        catch (IOException) { }
    }

    /// <summary>Zaman damgali bir satir ekler; ekranaDa ise konsola da yazar.</summary>
    public void Yaz(string metin)
    {
        var satir = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {metin}";
        lock (_kilit)
        {
            try
            {
                Budama();
                File.AppendAllText(_yol, satir + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            if (_ekranaDa) Console.WriteLine(satir);
        }
    }

    /// <summary>Gunluk kilitliyken geldigi icin cagiran kilitte olmak zorunda.</summary>
    private void Budama()
    {
        // Budama only acts once the file reaches 2 MiB; a missing or smaller file is left
        // untouched.
        var bilgi = new FileInfo(_yol);
        if (!bilgi.Exists || bilgi.Length < 2 * 1024 * 1024)
            return;

        var satirlar = File.ReadAllLines(_yol);
        // Keeps the newer half of the lines, e.g. 10,000 lines become the last 5,000, so the file
        // shrinks without losing recent entries.
        File.WriteAllLines(_yol, satirlar.Skip(satirlar.Length / 2));
    }
}
