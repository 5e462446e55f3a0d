/*
 * Stand-in for the Windows shell's file associations (shlwapi.dll, AssocQueryStringW). It answers
 * only ASSOCSTR_EXECUTABLE, from the file named by ETABLI_ASSOC_FILE: one
 * `extension<TAB>executable` line each (UTF-8). The verb is not looked at.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar16;

#define S_OK 0u
#define E_POINTER 0x80004003u
#define E_INVALIDARG 0x80070057u
#define HRESULT_NO_ASSOCIATION 0x80070483u /* HRESULT_FROM_WIN32(ERROR_NO_ASSOCIATION) */
#define ASSOCSTR_EXECUTABLE 2

/* ASCII-only narrowing of the extension, enough to compare it with the file's. */
static int etroit(const wchar16 *s, char *sortie, size_t taille)
{
    size_t i = 0;
    for (; s[i]; i++) {
        if (s[i] > 0x7F || i + 1 >= taille) return 0;
        sortie[i] = (char)s[i];
    }
    sortie[i] = 0;
    return 1;
}

/* UTF-8 to UTF-16; returns the count of UTF-16 units, without the terminator. */
static size_t large(const unsigned char *s, wchar16 *sortie, size_t taille)
{
    size_t n = 0;
    while (*s) {
        uint32_t c = *s++;
        int suite = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (suite) c &= 0x3F >> suite;
        while (suite-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 1 < taille) { sortie[n] = 0xD800 + ((c - 0x10000) >> 10); sortie[n + 1] = 0xDC00 + (c & 0x3FF); }
            n += 2;
        } else {
            if (n < taille) sortie[n] = (wchar16)c;
            n++;
        }
    }
    return n;
}

uint32_t AssocQueryStringW(uint32_t flags, uint32_t what, const wchar16 *assoc, const wchar16 *verb,
                           wchar16 *resultat, uint32_t *longueur)
{
    const char *fichier = getenv("ETABLI_ASSOC_FILE");
    char extension[256], ligne[4096];
    uint32_t rc = HRESULT_NO_ASSOCIATION;
    FILE *f;
    (void)flags; (void)verb;
    if (what != ASSOCSTR_EXECUTABLE || !assoc || !longueur) return E_INVALIDARG;
    if (!etroit(assoc, extension, sizeof extension)) return HRESULT_NO_ASSOCIATION;
    if (!fichier || !(f = fopen(fichier, "r"))) return HRESULT_NO_ASSOCIATION;
    while (fgets(ligne, sizeof ligne, f)) {
        char *tab = strchr(ligne, '\t');
        if (!tab) continue;
        *tab = 0;
        if (strcasecmp(ligne, extension) != 0) continue;
        tab[1 + strcspn(tab + 1, "\r\n")] = 0;
        size_t n = large((const unsigned char *)tab + 1, resultat, resultat ? *longueur : 0);
        if (!resultat || n + 1 > *longueur) {
            rc = resultat ? E_POINTER : S_OK;
        } else {
            resultat[n] = 0;
            rc = S_OK;
        }
        *longueur = (uint32_t)(n + 1);
        break;
    }
    fclose(f);
    return rc;
}

uint32_t AssocQueryString(uint32_t flags, uint32_t what, const wchar16 *assoc, const wchar16 *verb,
                          wchar16 *resultat, uint32_t *longueur)
{
    return AssocQueryStringW(flags, what, assoc, verb, resultat, longueur);
}
