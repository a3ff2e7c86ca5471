/*
 * Starts a program in a given Windows session as that session's logged-on user, from a service
 * running as LocalSystem. Baslat gets the session's user token and turns it into a primary token.
 * It then builds that user's environment block and calls CreateProcessAsUser on the interactive
 * desktop. Any failing step makes it return false. The finally block releases whatever handles and
 * blocks were obtained, and the new process's handles are closed at once, so the caller gets only
 * a success flag.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EvleBex.Core.Oturumlar;

/// <summary>
/// Bekçi <c>LocalSystem</c> olarak çalışıyor. Kapı süreci ise kullanıcının
/// masaüstünde görünmeli — bu yüzden süreç kullanıcının token'ıyla,
/// kullanıcının oturumunda başlatılır.
///
/// Akış:
///   1. <see cref="WTSQueryUserToken"/>  → kullanıcının primary token'ı
///   2. <see cref="DuplicateTokenEx"/>   → SecurityImpersonation → TokenPrimary
///   3. <see cref="CreateProcessAsUser"/> → hedef oturumda (lpDesktop = "winsta0\\default")
/// </summary>
public static class OturumBaslatici
{
    /// <summary>
    /// These flag values go straight to the native calls. CREATE_UNICODE_ENVIRONMENT must go with
    /// the environment block from CreateEnvironmentBlock, which is Unicode.
    /// </summary>
    private const uint TOKEN_ALL_ACCESS = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NEW_CONSOLE = 0x00000010;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint oturum, out nint belirtec);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(
        nint kaynak, uint erisim, nint guvenlik,
        int duzey, int tur, out nint yeni);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        nint belirtec, string? uygulama, string komut,
        nint surecGuvenlik, nint isParcacigiGuvenlik, bool devral,
        uint bayrak, nint ortam, string? calismaKlasoru,
        ref STARTUPINFO baslangic, out PROCESS_INFORMATION bilgi);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint ortam, nint belirtec, bool devral);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint ortam);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint tutamak);

    /// <returns>Başlatıldıysa <c>true</c>.</returns>
    public static bool Baslat(uint oturum, string program, string argumanlar = "")
    {
        // All three start at zero so the finally block can tell which ones were obtained and must
        // be released.
        nint belirtec = IntPtr.Zero;
        nint yeni = IntPtr.Zero;
        nint ortam = IntPtr.Zero;
        try
        {
            // Fails for a session with no logged-on user, among other causes; false here means no
            // process was started.
            if (!WTSQueryUserToken(oturum, out belirtec)) return false;
            if (!DuplicateTokenEx(belirtec, TOKEN_ALL_ACCESS,
                    IntPtr.Zero, SecurityImpersonation, TokenPrimary, out yeni))
                return false;

            // Ortam bloğu olmadan başlatılan süreç, kullanıcının kendi ortam
            // değişkenlerini (ör. USERPROFILE) göremez.
            if (!CreateEnvironmentBlock(out ortam, yeni, devral: false))
                ortam = IntPtr.Zero;

            var bilgi = new PROCESS_INFORMATION();
            // cb must hold the structure's size or CreateProcessAsUser rejects the structure.
            var giris = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                // İnteraktif oturumda masaüstüne açılır; yoksa görünmez kalır.
                lpDesktop = @"winsta0\default",
            };

            // The path is quoted so a folder with spaces stays one token: C:\Program
            // Files\App\a.exe with argumanlar -x gives "C:\Program Files\App\a.exe" -x. With
            // uygulama null, Windows takes the executable from this first token.
            var komut = argumanlar.Length > 0
                ? $"\"{program}\" {argumanlar}"
                : $"\"{program}\"";
            var sonuc = CreateProcessAsUser(
                yeni,
                uygulama: null,
                komut: komut,
                surecGuvenlik: IntPtr.Zero,
                isParcacigiGuvenlik: IntPtr.Zero,
                devral: false,
                bayrak: CREATE_UNICODE_ENVIRONMENT | CREATE_NEW_CONSOLE,
                ortam: ortam,
                calismaKlasoru: Path.GetDirectoryName(program),
                ref giris, out bilgi);

            // Only our copies of the process and thread handles are closed; the started process
            // keeps running and nothing about it is returned.
            if (sonuc)
            {
                CloseHandle(bilgi.hProcess);
                CloseHandle(bilgi.hThread);
            }
            return sonuc;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Only a missing DLL or entry point becomes false; other exceptions propagate after
            // the finally block runs.
            return false;
        }
        finally
        {
            // Released in reverse order of acquisition; a failed CreateEnvironmentBlock left ortam
            // at zero, so it is skipped.
            if (ortam != IntPtr.Zero) DestroyEnvironmentBlock(ortam);
            if (yeni != IntPtr.Zero) CloseHandle(yeni);
            if (belirtec != IntPtr.Zero) CloseHandle(belirtec);
        }
    }

    /// <summary>
    /// Field order and sizes mirror the native STARTUPINFOW layout; strings marshal as Unicode
    /// pointers and unset ones stay null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public nint lpReserved2;
        public nint hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }
}
