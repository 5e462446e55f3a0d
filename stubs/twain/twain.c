/*
 * Stand-in for the TWAIN Source Manager (twain_32.dll, entry #1) and for the four kernel32 global
 * memory calls that read its native transfers. No scanner is driven: each subfolder of the folder
 * named by ETABLI_TWAIN_SOURCES is a source (its name is the ProductName, the first in name order is
 * the default), and its BMP files, in name order, are the pages it scans. Only the triplets that
 * TwainShim.cs sends are answered; the structures follow its Pack = 2 layouts.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#pragma pack(push, 2)
typedef struct {
    uint16_t major, minor, language, country;
    char info[34];
} tw_version;

typedef struct {
    uint32_t id;
    tw_version version;
    uint16_t protocol_major, protocol_minor;
    uint32_t supported_groups;
    char manufacturer[34], product_family[34], product_name[34];
} tw_identity;

typedef struct {
    void *event;
    uint16_t message;
} tw_event;

typedef struct {
    uint16_t count;
    uint32_t eoj;
} tw_pending;
#pragma pack(pop)

enum { DG_CONTROL = 1, DG_IMAGE = 2 };
enum { DAT_EVENT = 2, DAT_IDENTITY = 3, DAT_PARENT = 4, DAT_PENDINGXFERS = 5,
       DAT_USERINTERFACE = 9, DAT_IMAGENATIVEXFER = 0x104 };
enum { MSG_GET = 1, MSG_GETDEFAULT = 3, MSG_GETFIRST = 4, MSG_GETNEXT = 5, MSG_RESET = 7,
       MSG_XFERREADY = 0x101, MSG_CLOSEDSREQ = 0x102, MSG_OPENDSM = 0x301, MSG_CLOSEDSM = 0x302,
       MSG_OPENDS = 0x401, MSG_CLOSEDS = 0x402, MSG_DISABLEDS = 0x501, MSG_ENABLEDS = 0x502,
       MSG_PROCESSEVENT = 0x601, MSG_ENDXFER = 0x701 };
enum { TWRC_SUCCESS = 0, TWRC_FAILURE = 1, TWRC_DSEVENT = 4, TWRC_NOTDSEVENT = 5,
       TWRC_XFERDONE = 6, TWRC_ENDOFLIST = 7 };

#define MAX_ENTRIES 256

static char racine[4096];
static char *sources[MAX_ENTRIES];
static int nb_sources, suivante, ouverte = -1, active;
static char *pages[MAX_ENTRIES];
static int nb_pages, page;

static int compare(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Names in dir, sorted; folders only, or files ending in .bmp. */
static int lister(const char *dir, int dossiers, char **noms)
{
    DIR *d = opendir(dir);
    struct dirent *e;
    int n = 0;
    if (!d) return 0;
    while ((e = readdir(d)) && n < MAX_ENTRIES) {
        char chemin[8192];
        struct stat st;
        size_t l = strlen(e->d_name);
        if (e->d_name[0] == '.') continue;
        snprintf(chemin, sizeof chemin, "%s/%s", dir, e->d_name);
        if (stat(chemin, &st) != 0) continue;
        if (dossiers ? S_ISDIR(st.st_mode)
                     : S_ISREG(st.st_mode) && l > 4 && !strcasecmp(e->d_name + l - 4, ".bmp"))
            noms[n++] = strdup(e->d_name);
    }
    closedir(d);
    qsort(noms, n, sizeof *noms, compare);
    return n;
}

static void vider(char **noms, int *n)
{
    while (*n > 0) free(noms[--*n]);
}

static void remplir(tw_identity *id, int index)
{
    memset(id, 0, sizeof *id);
    id->id = (uint32_t)index + 1;
    id->version.major = 1;
    strcpy(id->version.info, "1");
    id->protocol_major = 1;
    id->protocol_minor = 9;
    id->supported_groups = DG_CONTROL | DG_IMAGE;
    strcpy(id->manufacturer, "Etabli");
    strcpy(id->product_family, "Dossier");
    snprintf(id->product_name, sizeof id->product_name, "%s", sources[index]);
}

/* A global memory handle: its size, then its bytes. */
typedef struct {
    size_t taille;
    unsigned char octets[];
} bloc;

/* The next page as a packed DIB: info header and palette, then the pixels from bfOffBits. */
static void *dib(const char *chemin)
{
    FILE *f = fopen(chemin, "rb");
    unsigned char *fichier;
    long taille;
    bloc *b = NULL;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    taille = ftell(f);
    rewind(f);
    fichier = malloc(taille > 0 ? taille : 1);
    if (taille >= 54 && fread(fichier, 1, taille, f) == (size_t)taille
        && fichier[0] == 'B' && fichier[1] == 'M') {
        uint32_t debut, entete, utilisees;
        uint16_t bits;
        memcpy(&debut, fichier + 10, 4);
        memcpy(&entete, fichier + 14, 4);
        memcpy(&bits, fichier + 28, 2);
        memcpy(&utilisees, fichier + 46, 4);
        size_t palette = entete + 4 * (utilisees ? utilisees : bits <= 8 ? 1u << bits : 0);
        if (14 + palette <= (size_t)taille && debut <= (size_t)taille) {
            b = malloc(sizeof *b + palette + (taille - debut));
            b->taille = palette + (taille - debut);
            memcpy(b->octets, fichier + 14, palette);
            memcpy(b->octets + palette, fichier + debut, taille - debut);
        }
    }
    free(fichier);
    fclose(f);
    return b;
}

uint16_t DSM_Entry(tw_identity *origine, tw_identity *destination, uint32_t dg, uint16_t dat,
                   uint16_t msg, void *donnees)
{
    (void)origine;
    if (dg == DG_CONTROL && dat == DAT_PARENT) {
        if (msg == MSG_OPENDSM) {
            const char *dossier = getenv("ETABLI_TWAIN_SOURCES");
            if (!dossier || !*dossier) return TWRC_FAILURE;
            snprintf(racine, sizeof racine, "%s", dossier);
            vider(sources, &nb_sources);
            nb_sources = lister(racine, 1, sources);
            suivante = 0;
            return TWRC_SUCCESS;
        }
        if (msg == MSG_CLOSEDSM) {
            vider(sources, &nb_sources);
            return TWRC_SUCCESS;
        }
    }
    if (dg == DG_CONTROL && dat == DAT_IDENTITY) {
        tw_identity *source = donnees;
        switch (msg) {
        case MSG_GETFIRST:
            suivante = 0;
            /* fall through */
        case MSG_GETNEXT:
            if (suivante >= nb_sources) return TWRC_ENDOFLIST;
            remplir(source, suivante++);
            return TWRC_SUCCESS;
        case MSG_GETDEFAULT:
            if (nb_sources == 0) return TWRC_FAILURE;
            remplir(source, 0);
            return TWRC_SUCCESS;
        case MSG_OPENDS:
            for (int i = 0; i < nb_sources; i++) {
                if (strncmp(sources[i], source->product_name, sizeof source->product_name) == 0) {
                    char dossier[8192];
                    snprintf(dossier, sizeof dossier, "%s/%s", racine, sources[i]);
                    vider(pages, &nb_pages);
                    nb_pages = lister(dossier, 0, pages);
                    for (int p = 0; p < nb_pages; p++) {
                        char *nom = pages[p];
                        pages[p] = malloc(strlen(dossier) + strlen(nom) + 2);
                        sprintf(pages[p], "%s/%s", dossier, nom);
                        free(nom);
                    }
                    page = 0;
                    ouverte = i;
                    source->id = (uint32_t)i + 1;
                    return TWRC_SUCCESS;
                }
            }
            return TWRC_FAILURE;
        case MSG_CLOSEDS:
            if (ouverte < 0) return TWRC_FAILURE;
            vider(pages, &nb_pages);
            ouverte = -1;
            active = 0;
            return TWRC_SUCCESS;
        }
    }
    if (ouverte < 0 || !destination) return TWRC_FAILURE;
    if (dg == DG_CONTROL && dat == DAT_USERINTERFACE) {
        if (msg == MSG_ENABLEDS) { active = 1; return TWRC_SUCCESS; }
        if (msg == MSG_DISABLEDS) { active = 0; return TWRC_SUCCESS; }
    }
    if (dg == DG_CONTROL && dat == DAT_EVENT && msg == MSG_PROCESSEVENT) {
        tw_event *evenement = donnees;
        if (!active) return TWRC_NOTDSEVENT;
        evenement->message = page < nb_pages ? MSG_XFERREADY : MSG_CLOSEDSREQ;
        return TWRC_DSEVENT;
    }
    if (dg == DG_IMAGE && dat == DAT_IMAGENATIVEXFER && msg == MSG_GET) {
        void *b;
        if (page >= nb_pages || !(b = dib(pages[page]))) return TWRC_FAILURE;
        *(void **)donnees = b;
        return TWRC_XFERDONE;
    }
    if (dg == DG_CONTROL && dat == DAT_PENDINGXFERS) {
        tw_pending *reste = donnees;
        if (msg == MSG_ENDXFER) page++;
        else if (msg == MSG_RESET) page = nb_pages;
        else return TWRC_FAILURE;
        reste->count = (uint16_t)(nb_pages - page);
        reste->eoj = 0;
        return TWRC_SUCCESS;
    }
    return TWRC_FAILURE;
}

void *GlobalLock(void *h) { return h ? ((bloc *)h)->octets : NULL; }
int GlobalUnlock(void *h) { (void)h; return 0; }
size_t GlobalSize(void *h) { return h ? ((bloc *)h)->taille : 0; }
void *GlobalFree(void *h) { free(h); return NULL; }
