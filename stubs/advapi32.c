/* Stands in for advapi32.dll: DuplicateTokenEx and CreateProcessAsUserW as OturumBaslatici calls
   them. A start in a listed session (its token from WTSQueryUserToken) runs nothing: it is
   logged with its command line (see ortak.h) and reported as done. */
#include "ortak.h"
#include <stdlib.h>

typedef struct { void *hProcess, *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

int DuplicateTokenEx(int64_t kaynak, uint32_t erisim, void *guvenlik, int duzey, int tur,
                     int64_t *yeni)
{
    if (!kaynak) return 0;
    *yeni = kaynak;
    return 1;
}

int CreateProcessAsUser(int64_t belirtec, const uint16_t *uygulama, uint16_t *komut,
                        void *surecGuvenlik, void *isGuvenlik, int devral, uint32_t bayrak,
                        void *ortam, const uint16_t *klasor, void *baslangic,
                        PROCESS_INFORMATION *bilgi)
{
    static uint32_t sira = 1000;
    uint32_t id = (uint32_t)(belirtec - BELIRTEC);
    Oturum o;
    char *metin;
    if (belirtec < BELIRTEC || !oturum_bul(id, &o)) return 0;
    metin = utf8(komut ? komut : uygulama, -1);
    gunluk("baslat", id, metin, NULL);
    free(metin);
    bilgi->hProcess = (void *)4;
    bilgi->hThread = (void *)8;
    bilgi->dwProcessId = bilgi->dwThreadId = ++sira;
    return 1;
}
