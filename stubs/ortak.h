/* Shared by the Windows DLL stand-ins (wtsapi32, advapi32): the terminal sessions of a run and
   its log. Sessions come from the text file named by EVLEBEX_OTURUMLAR, one line a session:
     id state user idleMinutes disconnectedMinutes
   (state is the WTS_CONNECTSTATE_CLASS number: 0 active, 4 disconnected; user "-" for none;
   blank lines and lines starting with '#' are skipped). Log-offs, message boxes and process
   starts are appended to EVLEBEX_OTURUMLAR + ".log", one tab-separated line each (tabs and
   newlines in texts written as \t and \n):
     time  kapat   sessionId  user
     time  uyar    sessionId  title  text
     time  baslat  sessionId  commandLine                                                     */
#include <stdint.h>

#pragma GCC visibility push(hidden)
#define BELIRTEC 0x100000000LL /* the user token of session n is BELIRTEC + n */
typedef struct { uint32_t id; int durum; char kullanici[64]; double bosta, kopuk; } Oturum;

int oturumlar(Oturum *dizi, int azami);          /* reads the file; returns the count */
int oturum_bul(uint32_t id, Oturum *o);          /* 1 when the session is listed */
int oturum_sil(uint32_t id);                     /* drops its line; 1 when it was there */
void gunluk(const char *tur, uint32_t id, const char *a, const char *b); /* b may be NULL */
char *utf8(const uint16_t *s, long n);           /* UTF-16 (n chars, -1: to NUL) to malloc'd UTF-8 */
void utf16(const char *s, uint16_t *hedef, int azami); /* UTF-8 to NUL-ended UTF-16 */
#pragma GCC visibility pop
