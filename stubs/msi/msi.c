/* Stand-in for the Windows Installer engine (msi.dll): only the entry points that the custom
 * actions' Session reaches. Properties are held per install handle; a record's text is printed
 * on stdout when it is processed as a message. Strings are UTF-16, as Mono passes them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned short wchar;

struct property { int install; wchar *name, *value; struct property *next; };
struct record { int handle; unsigned count; wchar **fields; struct record *next; };

static struct property *properties;
static struct record *records;
static int nextRecord = 1000000;

static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static int wsame(const wchar *a, const wchar *b)
{
    size_t n = wlen(a);
    return n == wlen(b) && memcmp(a, b, n * sizeof(wchar)) == 0;
}

static wchar *wdup(const wchar *s)
{
    size_t n = wlen(s);
    wchar *copy = calloc(n + 1, sizeof(wchar));
    if (s) memcpy(copy, s, n * sizeof(wchar));
    return copy;
}

static struct property *find(int install, const wchar *name)
{
    for (struct property *p = properties; p; p = p->next)
        if (p->install == install && wsame(p->name, name)) return p;
    return NULL;
}

static struct record *record(int handle)
{
    for (struct record *r = records; r; r = r->next)
        if (r->handle == handle) return r;
    return NULL;
}

int MsiGetMode(int install, unsigned mode) { return 0; }

unsigned MsiGetProperty(int install, const wchar *name, wchar *buffer, unsigned *size)
{
    struct property *p = find(install, name);
    const wchar *value = p ? p->value : NULL;
    unsigned n = (unsigned)wlen(value), room = *size;
    *size = n;
    if (n >= room) return 234; /* ERROR_MORE_DATA */
    if (n) memcpy(buffer, value, n * sizeof(wchar));
    buffer[n] = 0;
    return 0;
}

unsigned MsiSetProperty(int install, const wchar *name, const wchar *value)
{
    struct property *p = find(install, name);
    if (!p)
    {
        p = calloc(1, sizeof *p);
        p->install = install;
        p->name = wdup(name);
        p->next = properties;
        properties = p;
    }
    free(p->value);
    p->value = wdup(value);
    return 0;
}

int MsiCreateRecord(unsigned count)
{
    struct record *r = calloc(1, sizeof *r);
    r->handle = nextRecord++;
    r->count = count;
    r->fields = calloc(count + 1, sizeof(wchar *));
    r->next = records;
    records = r;
    return r->handle;
}

unsigned MsiRecordGetFieldCount(int handle)
{
    struct record *r = record(handle);
    return r ? r->count : (unsigned)-1;
}

unsigned MsiRecordSetString(int handle, unsigned field, const wchar *value)
{
    struct record *r = record(handle);
    if (!r) return 6; /* ERROR_INVALID_HANDLE */
    if (field > r->count) return 1639; /* ERROR_INVALID_FIELD */
    free(r->fields[field]);
    r->fields[field] = wdup(value);
    return 0;
}

int MsiProcessMessage(int install, int type, int handle)
{
    struct record *r = record(handle);
    const wchar *s = r ? r->fields[0] : NULL;
    for (size_t i = 0, n = wlen(s); i < n; i++)
    {
        unsigned c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
    putchar('\n');
    fflush(stdout);
    return 0;
}

unsigned MsiCloseHandle(int handle)
{
    for (struct record **r = &records; *r; r = &(*r)->next)
        if ((*r)->handle == handle)
        {
            struct record *gone = *r;
            *r = gone->next;
            for (unsigned i = 0; i <= gone->count; i++) free(gone->fields[i]);
            free(gone->fields);
            free(gone);
            break;
        }
    return 0;
}
