using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Oturumlarla ilgili sistem çağrıları; testlerde yerine sahtesi
/// konabilsin diye arayüzün arkasında.
/// </summary>
public interface IOturumOrtami
{
    IReadOnlyList<OturumBilgisi> Oturumlar();
    bool Baslat(uint oturum, string program);
    bool Kapat(uint oturum);
    bool DosyaVar(string yol);

    /// <summary>
    /// Bu oturumda EvleBex.Kapi SÜRECİ koşuyor mu — DOSYANIN VARLIĞINA DEĞİL.
    /// </summary>
    bool KapiCalisiyor(uint oturum);
}

/// <summary>
/// Gerçek uygulama.
/// </summary>
public sealed class GercekOturumOrtami : IOturumOrtami
{
    /// <summary>
    /// The name has no .exe extension, which is the form GetProcessesByName expects.
    /// </summary>
    public const string KapiSurecAdi = "EvleBex.Kapi";

    public IReadOnlyList<OturumBilgisi> Oturumlar() => OturumServisi.Listele();
    public bool Baslat(uint oturum, string program) =>
        OturumBaslatici.Baslat(oturum, program, "");
    public bool Kapat(uint oturum) => OturumServisi.Kapat(oturum);
    public bool DosyaVar(string yol) => File.Exists(yol);

    public bool KapiCalisiyor(uint oturum)
    {
        // This returns matching processes from every session, and the session filter follows. Each
        // Process holds a handle and is disposed in the finally, including after the early return.
        var surecler = Process.GetProcessesByName(KapiSurecAdi);
        try
        {
            foreach (var p in surecler)
            {
                // SessionId throws for a process that exited after the list was taken, and such a
                // process is skipped.
                try { if (p.SessionId == oturum) return true; }
                catch (InvalidOperationException) { /* kapanmış */ }
            }
            return false;
        }
        finally
        {
            foreach (var p in surecler) p.Dispose();
        }
    }
}
