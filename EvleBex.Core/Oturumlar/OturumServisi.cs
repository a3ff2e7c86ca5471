/*
 * Wraps the Windows Terminal Services API to list sessions, show a message box in a session and
 * log a session off. Listele enumerates session ids, then Oku queries each one's extended info and
 * converts its timestamps into idle and disconnected durations. Sessions whose query fails are
 * left out. Native buffers are freed with WTSFreeMemory in finally blocks. A missing wtsapi32 DLL
 * or entry point yields an empty list, null or false instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace EvleBex.Core.Oturumlar;

public static class OturumServisi
{
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONWARNING = 0x00000030;

    /// <summary>
    /// Zero selects the local machine as the server for each call here.
    /// </summary>
    private static readonly nint WTS_CURRENT_SERVER = IntPtr.Zero;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        nint sunucu, uint ayrilmis, uint surum, out nint oturumlar, out int adet);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        nint sunucu, uint oturum, WTS_INFO_CLASS sinif, out nint tampon, out int uzunluk);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint bellek);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSLogoffSession(nint sunucu, uint oturum, bool bWait);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSSendMessage(
        nint sunucu, uint oturum, string baslik, uint baslikUzunluk,
        string ileti, uint iletiUzunluk, uint bicim, uint saniye,
        out int cevap, bool bWait);

    public static IReadOnlyList<OturumBilgisi> Listele()
    {
        var sonuc = new List<OturumBilgisi>();
        nint oturumlar = IntPtr.Zero;
        try
        {
            // Reserved must be 0 and version 1; on failure an empty list is returned.
            if (!WTSEnumerateSessions(WTS_CURRENT_SERVER, 0, 1, out oturumlar, out var adet))
                return sonuc;

            var boyut = Marshal.SizeOf<WTS_SESSION_INFO>();
            // The buffer holds adet structures laid out back to back, so element i starts at i *
            // boyut bytes.
            for (var i = 0; i < adet; i++)
            {
                var ham = Marshal.PtrToStructure<WTS_SESSION_INFO>(
                    IntPtr.Add(oturumlar, i * boyut));
                var bilgi = Oku(ham.SessionId);
                if (bilgi is not null) sonuc.Add(bilgi);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        finally
        {
            if (oturumlar != IntPtr.Zero) WTSFreeMemory(oturumlar);
        }
        return sonuc;
    }

    private static OturumBilgisi? Oku(uint oturum)
    {
        nint tampon = IntPtr.Zero;
        try
        {
            if (!WTSQuerySessionInformation(WTS_CURRENT_SERVER, oturum,
                    WTS_INFO_CLASS.WTSSessionInfoEx, out tampon, out var uzunluk))
                return null;
            // A buffer shorter than the managed layout would make PtrToStructure read past its
            // end, so it is rejected; only the level-1 layout is understood.
            if (uzunluk < Marshal.SizeOf<WTSINFOEX>()) return null;

            var ham = Marshal.PtrToStructure<WTSINFOEX>(tampon);
            if (ham.Level != 1) return null;
            var d = ham.Data;

            // The times are in 100-nanosecond units, the same unit as TimeSpan ticks, so a
            // difference converts directly: 18,000,000,000 ticks is 30 minutes. A zero timestamp,
            // or one not earlier than CurrentTime, gives zero rather than a negative duration.
            var simdi = d.CurrentTime;
            var bosta = d.LastInputTime > 0 && simdi > d.LastInputTime
                ? TimeSpan.FromTicks(simdi - d.LastInputTime)
                : TimeSpan.Zero; // Zaman damgasi okunamayan oturum bosta sayilmaz.
            // KOPUK hesabini WTS'nin kendi disconnect_time alanindan al.
            var kopuk = d.DisconnectTime > 0 && simdi > d.DisconnectTime
                ? TimeSpan.FromTicks(simdi - d.DisconnectTime)
                : TimeSpan.Zero;

            // The name is trimmed and a null name becomes empty; the native state integer is cast
            // to OturumDurumu unchanged.
            return new OturumBilgisi(
                d.SessionId,
                (d.UserName ?? "").Trim(),
                (OturumDurumu)d.SessionState,
                bosta,
                kopuk);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            if (tampon != IntPtr.Zero) WTSFreeMemory(tampon);
        }
    }

    /// <summary>Oturumun ekranına uyarı kutusu verir. Cevap beklemez.</summary>
    public static bool Uyar(uint oturum, string baslik, string ileti, int saniye = 60)
    {
        try
        {
            // Lengths are in bytes, two per UTF-16 character. With bWait false the call returns
            // without waiting for a reply, and saniye is the box's timeout.
            return WTSSendMessage(WTS_CURRENT_SERVER, oturum, baslik,
                (uint)(baslik.Length * 2), ileti, (uint)(ileti.Length * 2),
                MB_OK | MB_ICONWARNING, (uint)saniye, out _, bWait: false);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public static bool Kapat(uint oturum)
    {
        try
        {
            // With bWait false the call returns without waiting for the logoff to finish, so true
            // means the request was accepted.
            return WTSLogoffSession(WTS_CURRENT_SERVER, oturum, bWait: false);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    private enum WTS_INFO_CLASS { WTSSessionInfoEx = 25 }

    private struct WTS_SESSION_INFO
    {
        public uint SessionId;
        [MarshalAs(UnmanagedType.LPWStr)] public string WinStationName;
        public int State;
    }

    /// <summary>
    /// Sequential layout mirroring the native WTSINFOEX, with its level-1 payload inline. The
    /// fixed-length name fields are marshaled in place, so this struct's size is what the length
    /// check in Oku compares against.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTSINFOEX
    {
        public int Level;
        public WTSINFOEX_LEVEL1 Data;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WTSINFOEX_LEVEL1
    {
        public uint SessionId;
        public int SessionState;
        public int SessionFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)] public string UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 18)] public string DomainName;
        public long LogonTime;
        public long ConnectTime;
        public long DisconnectTime;
        public long LastInputTime;
        public long CurrentTime;
        public uint IncomingBytes;
        public uint OutgoingBytes;
        public uint IncomingFrames;
        public uint OutgoingFrames;
        public uint IncomingCompressedBytes;
        public uint OutgoingCompressedBytes;
    }
}
