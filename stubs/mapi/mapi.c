/*
 * Stand-in for the MAPI mail client (MAPI32.DLL, MAPISendMailW). No mail is sent: each message is
 * written as one UTF-8 text file into the folder named by ETABLI_MAPI_OUTBOX, with its subject,
 * recipients (class, name, address), attachments (path, name) and body. The structures follow
 * EtabliMapi.cs (Unicode strings).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

typedef struct {
    int reserved;
    wchar16 *subject, *note_text, *message_type, *date_received, *conversation_id;
    int flags;
    void *originator;
    int recip_count;
    struct recip *recips;
    int file_count;
    struct file_desc *files;
} message;

struct recip {
    int reserved, recip_class;
    wchar16 *name, *address;
    int eid_size;
    void *entry_id;
};

struct file_desc {
    int reserved, flags, position;
    wchar16 *path_name, *file_name;
    void *file_type;
};

enum { SUCCESS_SUCCESS = 0, MAPI_E_FAILURE = 2 };

/* Writes UTF-16 text as UTF-8; a null string writes nothing. */
static void ecrire(FILE *f, const wchar16 *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) fprintf(f, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            fprintf(f, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            fprintf(f, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F),
                    0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

uint32_t MAPISendMailW(void *session, void *hwnd, message *m, uint32_t flags, uint32_t reserved)
{
    static const char *const classes[] = { "From", "To", "Cc", "Bcc" };
    static unsigned numero;
    const char *boite = getenv("ETABLI_MAPI_OUTBOX");
    char chemin[4096];
    FILE *f;
    (void)session; (void)hwnd; (void)flags; (void)reserved;
    if (!boite || !*boite || !m) return MAPI_E_FAILURE;
    snprintf(chemin, sizeof chemin, "%s/message-%ld-%d-%u.txt", boite, (long)time(NULL),
             (int)getpid(), ++numero);
    if (!(f = fopen(chemin, "w"))) return MAPI_E_FAILURE;
    fputs("Subject: ", f);
    ecrire(f, m->subject);
    fputc('\n', f);
    for (int i = 0; i < m->recip_count; i++) {
        struct recip *r = &m->recips[i];
        if (r->recip_class >= 0 && r->recip_class <= 3) fprintf(f, "%s: ", classes[r->recip_class]);
        else fprintf(f, "Class %d: ", r->recip_class);
        ecrire(f, r->name);
        fputs("\t", f);
        ecrire(f, r->address);
        fputc('\n', f);
    }
    for (int i = 0; i < m->file_count; i++) {
        fputs("Attachment: ", f);
        ecrire(f, m->files[i].path_name);
        fputs("\t", f);
        ecrire(f, m->files[i].file_name);
        fputc('\n', f);
    }
    fputc('\n', f);
    ecrire(f, m->note_text);
    return fclose(f) == 0 ? SUCCESS_SUCCESS : MAPI_E_FAILURE;
}
