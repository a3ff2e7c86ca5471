/* Stands in for user32.dll, the functions the code declares: SetWinEventHook installs no hook
   (returns 0), so the gate (KapiPenceresi) relies on its own polling; UnhookWinEvent fails. */
#include <stdint.h>

void *SetWinEventHook(uint32_t enDusuk, uint32_t enYuksek, void *modul, void *geriCagirim,
                      uint32_t surec, uint32_t isParcacigi, uint32_t bayrak)
{
    return 0;
}

int UnhookWinEvent(void *kanca) { return 0; }
