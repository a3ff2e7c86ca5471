/* Stands in for userenv.dll: CreateEnvironmentBlock gives an empty UTF-16 environment block,
   DestroyEnvironmentBlock frees it (OturumBaslatici). */
#include <stdint.h>
#include <stdlib.h>

int CreateEnvironmentBlock(void **ortam, void *belirtec, int devral)
{
    *ortam = calloc(2, sizeof(uint16_t));
    return 1;
}

int DestroyEnvironmentBlock(void *ortam)
{
    free(ortam);
    return 1;
}
