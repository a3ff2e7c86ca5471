/* Stands in for kernel32.dll, the functions the code declares: CloseHandle (OturumBaslatici),
   which succeeds for any handle (the handles of the other stand-ins are plain numbers).
   Mono's /etc/mono/config maps every kernel32 import to "__Internal" (the process's own
   symbols), so a run loads this file with LD_PRELOAD=<abs>/stubs/lib/libkernel32.so. */
int CloseHandle(void *tutamak) { return 1; }
