/* Stands in for wtsapi32.dll (Windows Terminal Services) as OturumServisi and OturumBaslatici
   call it: the sessions of the file of ortak.h with their idle and disconnected times, log-off
   (drops the line), message box and user token (logged, see ortak.h). */
#include "ortak.h"
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define DAKIKA 600000000LL /* 100 ns units in a minute */

typedef struct { uint32_t SessionId; uint16_t *pWinStationName; int State; } WTS_SESSION_INFOW;

typedef struct {
    int Level;
    struct {
        uint32_t SessionId;
        int SessionState, SessionFlags;
        uint16_t WinStationName[33], UserName[21], DomainName[18];
        int64_t LogonTime, ConnectTime, DisconnectTime, LastInputTime, CurrentTime;
        uint32_t IncomingBytes, OutgoingBytes, IncomingFrames, OutgoingFrames,
            IncomingCompressedBytes, OutgoingCompressedBytes;
    } Data;
} WTSINFOEXW;

static void istasyon(uint32_t id, uint16_t *hedef)
{
    char ad[24];
    snprintf(ad, sizeof ad, "RDP-Tcp#%u", id);
    utf16(ad, hedef, 33);
}

int WTSEnumerateSessions(void *sunucu, uint32_t ayrilmis, uint32_t surum,
                         WTS_SESSION_INFOW **dizi, int *adet)
{
    Oturum o[256];
    int n = oturumlar(o, 256), i;
    WTS_SESSION_INFOW *s = calloc(1, n * (sizeof *s + 33 * 2) + 1);
    uint16_t *adlar = (uint16_t *)(s + n);
    for (i = 0; i < n; i++) {
        s[i].SessionId = o[i].id;
        s[i].State = o[i].durum;
        s[i].pWinStationName = adlar + i * 33;
        istasyon(o[i].id, s[i].pWinStationName);
    }
    *dizi = s;
    *adet = n;
    return 1;
}

/* Only WTSSessionInfoEx (25). Times are FILETIMEs: CurrentTime is now, LastInputTime the idle
   minutes before it, DisconnectTime the disconnected minutes before it (0 when none). */
int WTSQuerySessionInformation(void *sunucu, uint32_t id, int sinif, void **tampon, int *uzunluk)
{
    Oturum o;
    WTSINFOEXW *b;
    struct timespec t;
    int64_t simdi;
    if (sinif != 25 || !oturum_bul(id, &o)) return 0;
    clock_gettime(CLOCK_REALTIME, &t);
    simdi = ((int64_t)t.tv_sec + 11644473600LL) * 10000000 + t.tv_nsec / 100;
    b = calloc(1, sizeof *b);
    b->Level = 1;
    b->Data.SessionId = id;
    b->Data.SessionState = o.durum;
    istasyon(id, b->Data.WinStationName);
    utf16(o.kullanici, b->Data.UserName, 21);
    b->Data.CurrentTime = simdi;
    b->Data.LastInputTime = simdi - (int64_t)(o.bosta * DAKIKA);
    b->Data.DisconnectTime = o.kopuk > 0 ? simdi - (int64_t)(o.kopuk * DAKIKA) : 0;
    b->Data.LogonTime = b->Data.ConnectTime = b->Data.LastInputTime;
    *tampon = b;
    *uzunluk = sizeof *b;
    return 1;
}

void WTSFreeMemory(void *bellek) { free(bellek); }

int WTSLogoffSession(void *sunucu, uint32_t id, int bekle)
{
    Oturum o;
    if (!oturum_bul(id, &o) || !oturum_sil(id)) return 0;
    gunluk("kapat", id, o.kullanici, NULL);
    return 1;
}

/* Lengths are in bytes. The answer is IDASYNC (32001) when not waiting, else IDOK (1). */
int WTSSendMessage(void *sunucu, uint32_t id, const uint16_t *baslik, uint32_t baslikBayt,
                   const uint16_t *ileti, uint32_t iletiBayt, uint32_t bicim, uint32_t saniye,
                   int *cevap, int bekle)
{
    Oturum o;
    char *b, *i;
    if (!oturum_bul(id, &o)) return 0;
    b = utf8(baslik, baslikBayt / 2);
    i = utf8(ileti, iletiBayt / 2);
    gunluk("uyar", id, b, i);
    free(b);
    free(i);
    *cevap = bekle ? 1 : 32001;
    return 1;
}

/* A token only for a listed session with a user. */
int WTSQueryUserToken(uint32_t id, int64_t *belirtec)
{
    Oturum o;
    if (!oturum_bul(id, &o) || !o.kullanici[0]) return 0;
    *belirtec = BELIRTEC + id;
    return 1;
}
