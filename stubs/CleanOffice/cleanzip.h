/*
 * Shared by the stand-ins for the licensed CleanOffice (cleanoffice_ffi) and CleanSheet
 * (cleansheet_ffi) native libraries: a growing byte buffer, XML text escaping, CRC-32 and a ZIP
 * writer that stores its entries uncompressed ("stored" method), which is a valid Office package.
 */
#ifndef CLEANZIP_H
#define CLEANZIP_H

#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned char *p; size_t len, cap; } cz_buf;

static void cz_put(cz_buf *b, const void *data, size_t n)
{
    if (b->len + n + 1 > b->cap) {
        size_t cap = b->cap ? b->cap : 4096;
        while (cap < b->len + n + 1) cap *= 2;
        b->p = realloc(b->p, cap);
        b->cap = cap;
    }
    if (n) memcpy(b->p + b->len, data, n);
    b->len += n;
    b->p[b->len] = 0;
}

static void cz_puts(cz_buf *b, const char *s) { cz_put(b, s, strlen(s)); }

static void cz_le(cz_buf *b, uint32_t v, int bytes)
{
    unsigned char c[4] = { v & 0xff, (v >> 8) & 0xff, (v >> 16) & 0xff, (v >> 24) & 0xff };
    cz_put(b, c, (size_t)bytes);
}

/* Writes n bytes of UTF-8 text as XML character data; control characters XML forbids are dropped. */
static void cz_xml(cz_buf *b, const char *s, size_t n)
{
    for (size_t i = 0; i < n; i++) {
        unsigned char c = (unsigned char)s[i];
        if (c == '&') cz_puts(b, "&amp;");
        else if (c == '<') cz_puts(b, "&lt;");
        else if (c == '>') cz_puts(b, "&gt;");
        else if (c == '"') cz_puts(b, "&quot;");
        else if (c >= 0x20 || c == '\t' || c == '\n') cz_put(b, &c, 1);
    }
}

static uint32_t cz_crc32(const unsigned char *p, size_t n)
{
    uint32_t crc = 0xffffffffu;
    for (size_t i = 0; i < n; i++) {
        crc ^= p[i];
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xedb88320u & (0u - (crc & 1u)));
    }
    return ~crc;
}

/* The package under construction: local entries go to out, their central records to dir. */
typedef struct { cz_buf out, dir; uint16_t count; } cz_zip;

static void cz_add(cz_zip *z, const char *name, const cz_buf *data)
{
    uint32_t crc = cz_crc32(data->p, data->len), offset = (uint32_t)z->out.len;
    uint16_t nameLen = (uint16_t)strlen(name);
    /* Local file header: version 1.0, no flags, stored, time 00:00 on 1980-01-01. */
    cz_le(&z->out, 0x04034b50u, 4); cz_le(&z->out, 10, 2); cz_le(&z->out, 0, 2); cz_le(&z->out, 0, 2);
    cz_le(&z->out, 0, 2); cz_le(&z->out, 0x21, 2); cz_le(&z->out, crc, 4);
    cz_le(&z->out, (uint32_t)data->len, 4); cz_le(&z->out, (uint32_t)data->len, 4);
    cz_le(&z->out, nameLen, 2); cz_le(&z->out, 0, 2);
    cz_put(&z->out, name, nameLen);
    cz_put(&z->out, data->p, data->len);
    /* Central directory record for the same entry. */
    cz_le(&z->dir, 0x02014b50u, 4); cz_le(&z->dir, 20, 2); cz_le(&z->dir, 10, 2); cz_le(&z->dir, 0, 2);
    cz_le(&z->dir, 0, 2); cz_le(&z->dir, 0, 2); cz_le(&z->dir, 0x21, 2); cz_le(&z->dir, crc, 4);
    cz_le(&z->dir, (uint32_t)data->len, 4); cz_le(&z->dir, (uint32_t)data->len, 4);
    cz_le(&z->dir, nameLen, 2); cz_le(&z->dir, 0, 2); cz_le(&z->dir, 0, 2); cz_le(&z->dir, 0, 2);
    cz_le(&z->dir, 0, 2); cz_le(&z->dir, 0, 4); cz_le(&z->dir, offset, 4);
    cz_put(&z->dir, name, nameLen);
    z->count++;
}

static void cz_add_text(cz_zip *z, const char *name, const char *text)
{
    cz_buf b = { 0 };
    cz_puts(&b, text);
    cz_add(z, name, &b);
    free(b.p);
}

/* Appends the central directory and its end record; the package is then z->out. */
static void cz_finish(cz_zip *z)
{
    uint32_t dirOffset = (uint32_t)z->out.len;
    cz_put(&z->out, z->dir.p, z->dir.len);
    cz_le(&z->out, 0x06054b50u, 4); cz_le(&z->out, 0, 2); cz_le(&z->out, 0, 2);
    cz_le(&z->out, z->count, 2); cz_le(&z->out, z->count, 2);
    cz_le(&z->out, (uint32_t)z->dir.len, 4); cz_le(&z->out, dirOffset, 4); cz_le(&z->out, 0, 2);
    free(z->dir.p);
    z->dir = (cz_buf){ 0 };
}

#define CZ_XML_HEAD "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n"
#define CZ_RELS_NS "http://schemas.openxmlformats.org/package/2006/relationships"
#define CZ_DOC_REL "http://schemas.openxmlformats.org/officeDocument/2006/relationships"

#endif
