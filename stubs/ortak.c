/* Shared code of the Windows DLL stand-ins: the session file and the log (see ortak.h). */
#include "ortak.h"
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

int oturumlar(Oturum *dizi, int azami)
{
    const char *yol = getenv("EVLEBEX_OTURUMLAR");
    FILE *f = yol ? fopen(yol, "r") : NULL;
    char satir[512];
    int n = 0;
    if (!f) return 0;
    while (n < azami && fgets(satir, sizeof satir, f)) {
        Oturum *o = &dizi[n];
        o->bosta = o->kopuk = 0;
        if (satir[0] != '#' && sscanf(satir, "%u %d %63s %lf %lf", &o->id, &o->durum,
                                      o->kullanici, &o->bosta, &o->kopuk) >= 3) {
            if (!strcmp(o->kullanici, "-")) o->kullanici[0] = 0;
            n++;
        }
    }
    fclose(f);
    return n;
}

int oturum_bul(uint32_t id, Oturum *o)
{
    Oturum dizi[256];
    int n = oturumlar(dizi, 256);
    while (n--)
        if (dizi[n].id == id) { *o = dizi[n]; return 1; }
    return 0;
}

int oturum_sil(uint32_t id)
{
    const char *yol = getenv("EVLEBEX_OTURUMLAR");
    char yeni[4096], satir[512];
    unsigned n;
    int bulundu = 0;
    FILE *f, *g;
    if (!yol || !(f = fopen(yol, "r"))) return 0;
    snprintf(yeni, sizeof yeni, "%s.yeni", yol);
    if (!(g = fopen(yeni, "w"))) { fclose(f); return 0; }
    while (fgets(satir, sizeof satir, f))
        if (satir[0] != '#' && sscanf(satir, "%u", &n) == 1 && n == id) bulundu = 1;
        else fputs(satir, g);
    fclose(f);
    fclose(g);
    return rename(yeni, yol) == 0 && bulundu;
}

static void kacir(FILE *f, const char *s)
{
    fputc('\t', f);
    for (; *s; s++)
        if (*s == '\n') fputs("\\n", f);
        else if (*s == '\t') fputs("\\t", f);
        else if (*s != '\r') fputc(*s, f);
}

void gunluk(const char *tur, uint32_t id, const char *a, const char *b)
{
    const char *yol = getenv("EVLEBEX_OTURUMLAR");
    char ad[4096], zaman[32];
    time_t t = time(NULL);
    FILE *f;
    if (!yol) return;
    snprintf(ad, sizeof ad, "%s.log", yol);
    if (!(f = fopen(ad, "a"))) return;
    strftime(zaman, sizeof zaman, "%Y-%m-%dT%H:%M:%S", localtime(&t));
    fprintf(f, "%s\t%s\t%u", zaman, tur, id);
    kacir(f, a);
    if (b) kacir(f, b);
    fputc('\n', f);
    fclose(f);
}

char *utf8(const uint16_t *s, long n)
{
    char *sonuc, *g = (char *)s, *c;
    size_t giren, kalan;
    iconv_t cd;
    if (!s) return strdup("");
    if (n < 0) for (n = 0; s[n]; n++) ;
    giren = n * 2;
    kalan = n * 4;
    c = sonuc = calloc(kalan + 1, 1);
    cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &g, &giren, &c, &kalan);
    iconv_close(cd);
    return sonuc;
}

void utf16(const char *s, uint16_t *hedef, int azami)
{
    char *g = (char *)s, *c = (char *)hedef;
    size_t giren = strlen(s), kalan = (azami - 1) * 2;
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    memset(hedef, 0, azami * 2);
    iconv(cd, &g, &giren, &c, &kalan);
    iconv_close(cd);
}
