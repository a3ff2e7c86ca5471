/* Stands in for user32.dll, the functions the code declares: SetWinEventHook installs no hook
   (returns 0), so the gate (KapiPenceresi) relies on its own polling; UnhookWinEvent fails.
   ShowWindow, BringWindowToTop and SetForegroundWindow (the gate's Oturum.OneGetir) have no
   other window to pass over here: they succeed. */
#include <stdint.h>

void *SetWinEventHook(uint32_t enDusuk, uint32_t enYuksek, void *modul, void *geriCagirim,
                      uint32_t surec, uint32_t isParcacigi, uint32_t bayrak)
{
    return 0;
}

int UnhookWinEvent(void *kanca) { return 0; }

int ShowWindow(void *pencere, int komut) { return 1; }
int BringWindowToTop(void *pencere) { return 1; }
int SetForegroundWindow(void *pencere) { return 1; }
