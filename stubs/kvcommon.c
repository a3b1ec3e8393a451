/*
 * Stand-in code shared by the stand-ins for the native filter engine, its extraction library and
 * the INI reader: input reading, format detection, XML walking and charset conversion.
 */
#define _GNU_SOURCE
#include "kvcommon.h"

#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void buf_add(Buf *b, const void *data, size_t n)
{
    if (b->n + n + 1 > b->cap) {
        b->cap = (b->n + n + 1) * 2;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, data, n);
    b->n += n;
    b->p[b->n] = 0;
}

int kv_read_input(const char *path, const KVInputStream *in, unsigned char **data, size_t *len)
{
    Buf b = {0};
    unsigned char chunk[4096];
    int ok = 1;
    if (path) {
        FILE *f = fopen(path, "rb");
        size_t got;
        if (!f)
            return 0;
        while ((got = fread(chunk, 1, sizeof chunk, f)) > 0)
            buf_add(&b, chunk, got);
        ok = !ferror(f);
        fclose(f);
    } else if (in && in->fpRead) {
        int got;
        if (in->fpOpen && !in->fpOpen(in->key))
            return 0;
        if (in->fpSeek)
            in->fpSeek(in->key, 0, 0);
        while ((got = in->fpRead(in->key, chunk, sizeof chunk)) > 0)
            buf_add(&b, chunk, (size_t)got);
        ok = got == 0;
        if (in->fpClose)
            in->fpClose(in->key);
    } else {
        return 0;
    }
    if (!ok) {
        free(b.p);
        return 0;
    }
    buf_add(&b, "", 0);
    *data = b.p;
    *len = b.n;
    return 1;
}

int kv_detect(const unsigned char *d, size_t n, DocFormatInfo *info)
{
    static const struct { const char *mark; int format, docClass; } xml[] = {
        { "progid=\"Word.Document\"", MS_Word_XML_Fmt, WordProcessor },
        { "progid=\"Excel.Sheet\"", MS_Excel_XML_Fmt, Spreadsheet },
        { "<VisioDocument", MS_Visio_XML_Fmt, Drawing },
        { "office:class=\"text\"", SO_Text_XML_Fmt, WordProcessor },
        { "office:class=\"spreadsheet\"", SO_Spreadsheet_XML_Fmt, Spreadsheet },
        { "office:class=\"presentation\"", SO_Presentation_XML_Fmt, Presentation },
    };
    size_t i;
    info->eFormat = Unknown_Fmt;
    info->eClass = AutoDetFail;
    if (!d || n == 0)
        return 0;
    if (n >= 262 && memcmp(d + 257, "ustar", 5) == 0) {
        info->eFormat = TAR_Fmt;
        info->eClass = Archive;
        return 1;
    }
    info->eClass = AutoDetNoFormat;
    if (memchr(d, 0, n))
        return 0;
    for (i = 0; i < sizeof xml / sizeof xml[0]; i++) {
        if (memmem(d, n, xml[i].mark, strlen(xml[i].mark))) {
            info->eFormat = xml[i].format;
            info->eClass = xml[i].docClass;
            return 1;
        }
    }
    info->eFormat = Text_Fmt;
    info->eClass = Text;
    return 1;
}

int kv_can_filter(int format)
{
    return format == Text_Fmt || (format >= MS_Word_XML_Fmt && format <= SO_Presentation_XML_Fmt);
}

static void put_utf8(Buf *out, unsigned long c)
{
    unsigned char u[4];
    size_t n;
    if (c < 0x80) { u[0] = (unsigned char)c; n = 1; }
    else if (c < 0x800) { u[0] = 0xC0 | (c >> 6); u[1] = 0x80 | (c & 0x3F); n = 2; }
    else if (c < 0x10000) { u[0] = 0xE0 | (c >> 12); u[1] = 0x80 | ((c >> 6) & 0x3F); u[2] = 0x80 | (c & 0x3F); n = 3; }
    else { u[0] = 0xF0 | (c >> 18); u[1] = 0x80 | ((c >> 12) & 0x3F); u[2] = 0x80 | ((c >> 6) & 0x3F); u[3] = 0x80 | (c & 0x3F); n = 4; }
    buf_add(out, u, n);
}

void kv_decode_text(Buf *out, const char *s, size_t n)
{
    static const struct { const char *name; char c; } named[] = {
        { "lt", '<' }, { "gt", '>' }, { "amp", '&' }, { "quot", '"' }, { "apos", '\'' },
    };
    size_t i = 0;
    while (i < n) {
        const char *semi = s[i] == '&' ? memchr(s + i, ';', n - i) : NULL;
        size_t k, len = semi ? (size_t)(semi - (s + i + 1)) : 0;
        int done = 0;
        if (semi && len > 1 && s[i + 1] == '#') {
            char *end;
            unsigned long c = (s[i + 2] == 'x' || s[i + 2] == 'X') ? strtoul(s + i + 3, &end, 16) : strtoul(s + i + 2, &end, 10);
            if (end == semi && c > 0 && c <= 0x10FFFF) {
                put_utf8(out, c);
                done = 1;
            }
        }
        for (k = 0; semi && !done && k < sizeof named / sizeof named[0]; k++) {
            if (len == strlen(named[k].name) && memcmp(s + i + 1, named[k].name, len) == 0) {
                buf_add(out, &named[k].c, 1);
                done = 1;
            }
        }
        if (done) {
            i += len + 2;
        } else {
            buf_add(out, s + i, 1);
            i++;
        }
    }
}

static size_t find(const char *s, size_t n, size_t from, const char *what)
{
    const char *p = from < n ? memmem(s + from, n - from, what, strlen(what)) : NULL;
    return p ? (size_t)(p - s) : n;
}

void kv_xml_walk(const char *s, size_t n, const XmlHandler *h, void *user)
{
    size_t i = 0;
    while (i < n) {
        if (s[i] != '<') {
            size_t j = find(s, n, i, "<");
            h->text(user, s + i, j - i, 0);
            i = j;
        } else if (n - i >= 4 && memcmp(s + i, "<!--", 4) == 0) {
            i = find(s, n, i + 4, "-->") + 3;
        } else if (n - i >= 9 && memcmp(s + i, "<![CDATA[", 9) == 0) {
            size_t end = find(s, n, i + 9, "]]>");
            h->text(user, s + i + 9, end - (i + 9), 1);
            i = end + 3;
        } else if (i + 1 < n && s[i + 1] == '?') {
            i = find(s, n, i + 2, "?>") + 2;
        } else if (i + 1 < n && s[i + 1] == '!') {
            i = find(s, n, i + 2, ">") + 1;
        } else {
            int closing = i + 1 < n && s[i + 1] == '/';
            size_t name = i + 1 + closing, j = name, k;
            char quote = 0;
            while (j < n && !isspace((unsigned char)s[j]) && s[j] != '>' && s[j] != '/')
                j++;
            for (k = j; k < n; k++) {
                if (quote) {
                    if (s[k] == quote)
                        quote = 0;
                } else if (s[k] == '"' || s[k] == '\'') {
                    quote = s[k];
                } else if (s[k] == '>') {
                    break;
                }
            }
            if (closing)
                h->end(user);
            else
                h->start(user, s + name, j - name, k < n && s[k - 1] == '/');
            i = k + 1;
        }
    }
}

void kv_utf8_to_utf16(Buf *out, const unsigned char *s, size_t n, int bigEndian)
{
    size_t i = 0;
    while (i < n) {
        unsigned long c = s[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        unsigned short units[2];
        int count = 1, u;
        if (extra)
            c &= 0x3F >> extra;
        for (i++; extra > 0 && i < n; extra--, i++)
            c = (c << 6) | (s[i] & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            units[0] = 0xD800 | (c >> 10);
            units[1] = 0xDC00 | (c & 0x3FF);
            count = 2;
        } else {
            units[0] = (unsigned short)c;
        }
        for (u = 0; u < count; u++) {
            unsigned char b[2];
            b[bigEndian ? 0 : 1] = units[u] >> 8;
            b[bigEndian ? 1 : 0] = units[u] & 0xFF;
            buf_add(out, b, 2);
        }
    }
}

char *kv_utf16_to_utf8(const uint16_t *s)
{
    Buf b = {0};
    buf_add(&b, "", 0);
    while (s && *s) {
        unsigned long c = *s++;
        if (c >= 0xD800 && c < 0xDC00 && *s >= 0xDC00 && *s < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*s++ - 0xDC00);
        put_utf8(&b, c);
    }
    return (char *)b.p;
}

int64_t kv_filetime(int64_t unixSeconds)
{
    return (unixSeconds + 11644473600LL) * 10000000LL;
}
