/*
 * Runs netsh with the given arguments and no console window, counting a zero exit code as success
 * and optionally returning standard output. Both public methods share Kosum, which reports
 * timeouts and start failures through the callback instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace EvleBex.Core.Koruma;

/// <summary>
/// netsh çağrıları konsol penceresi açmadan çalıştırılır; çıktı okunur ve
/// belirli bir süre içinde bitmeyen süreç sonlandırılır.
/// </summary>
public static class Netsh
{
    /// <summary>
    /// Time limit of 15 seconds for netsh to exit once its output has been read.
    /// </summary>
    private const int ZamanAsimiMs = 15000;

    public static bool Calistir(string arguman, Action<string> gunluk) =>
        Kosum(arguman, gunluk, out _);

    public static string CiktiAl(string arguman, Action<string> gunluk)
    {
        // The success flag is ignored, so a failed command still returns whatever output was read,
        // or an empty string if netsh never started.
        Kosum(arguman, gunluk, out var cikti);
        return cikti;
    }

    private static bool Kosum(string arguman, Action<string> gunluk, out string cikti)
    {
        cikti = "";
        try
        {
            using var surec = Process.Start(new ProcessStartInfo
            {
                FileName = "netsh",
                Arguments = arguman,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            });
            if (surec is null)
                return false;
            cikti = surec.StandardOutput.ReadToEnd();
            _ = surec.StandardError.ReadToEnd();
            if (!surec.WaitForExit(ZamanAsimiMs))
            {
                // Kill throws InvalidOperationException if the process has already exited. That
                // exception is ignored, and the call is still reported as failed.
                try { surec.Kill(); } catch (InvalidOperationException) { }
                gunluk("Guvenlik duvari komutu zaman asimina ugradi.");
                return false;
            }
            return surec.ExitCode == 0;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            gunluk("Guvenlik duvari komutu calistirilamadi: " + e.Message);
            return false;
        }
    }
}
