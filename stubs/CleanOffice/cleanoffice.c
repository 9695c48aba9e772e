/*
 * Stand-in for the licensed CleanOffice native library (cleanoffice_ffi), with the exports that
 * CleanOfficeSuiteService declares. cleanoffice_convert turns Markdown into a .docx package
 * (headings, paragraphs with bold/italic runs, list items, rules); cleanoffice_render_pdf reads
 * that package's word/document.xml back and lays its text out as a PDF 1.4 in Helvetica (WinAnsi),
 * A4, wrapped, page after page. It accepts no licence key and converts without one.
 */
#include <stdio.h>
#include "cleanzip.h"

typedef struct { unsigned char *ptr; size_t len; size_t cap; int32_t status; } CoBytes;

static CoBytes take(cz_buf *b)
{
    CoBytes r = { b->p, b->len, b->cap, 0 };
    return r;
}

static CoBytes fail(int32_t status)
{
    CoBytes r = { NULL, 0, 0, status };
    return r;
}

const char *cleanoffice_version(void) { return strdup("CleanOffice-Stand-in 1.0 (ohne Lizenz)"); }

void cleanoffice_free_string(char *ptr) { free(ptr); }

void cleanoffice_free_bytes(CoBytes buf) { free(buf.ptr); }

/* The stand-in holds no licence: every key is refused (non-zero), and conversion works anyway. */
int cleanoffice_set_license_key(const char *key)
{
    (void)key;
    fprintf(stderr, "CleanOffice-Stand-in: Lizenzschlüssel werden nicht angenommen; Export läuft ohne Lizenz.\n");
    return 1;
}

/* ---- Markdown -> WordprocessingML ---- */

/* Writes text as runs; "**" toggles bold and "*" italic when a closing marker follows. */
static void runs(cz_buf *b, const char *s, size_t n)
{
    int bold = 0, italic = 0;
    size_t start = 0, i = 0;
    while (i <= n) {
        size_t k = 0;
        if (i < n && s[i] == '*') {
            k = (i + 1 < n && s[i + 1] == '*') ? 2 : 1;
            int on = k == 2 ? bold : italic, closes = 0;
            for (size_t j = i + k; j + k <= n && !closes; j++)
                closes = s[j] == '*' && (k == 1 || s[j + 1] == '*');
            if (!on && !closes) k = 0;
        }
        if (i == n || k) {
            if (i > start) {
                cz_puts(b, "<w:r>");
                if (bold || italic) {
                    cz_puts(b, "<w:rPr>");
                    if (bold) cz_puts(b, "<w:b/>");
                    if (italic) cz_puts(b, "<w:i/>");
                    cz_puts(b, "</w:rPr>");
                }
                cz_puts(b, "<w:t xml:space=\"preserve\">");
                cz_xml(b, s + start, i - start);
                cz_puts(b, "</w:t></w:r>");
            }
            if (i == n) break;
            if (k == 2) bold = !bold; else italic = !italic;
            i += k;
            start = i;
        } else {
            i++;
        }
    }
}

static void paragraph(cz_buf *doc, const char *style, int bullet, const char *s, size_t n)
{
    cz_puts(doc, "<w:p>");
    if (style) {
        cz_puts(doc, "<w:pPr><w:pStyle w:val=\"");
        cz_puts(doc, style);
        cz_puts(doc, "\"/></w:pPr>");
    }
    if (bullet) cz_puts(doc, "<w:r><w:t xml:space=\"preserve\">\xe2\x80\xa2 </w:t><w:tab/></w:r>");
    runs(doc, s, n);
    cz_puts(doc, "</w:p>");
}

static void flush_text(cz_buf *doc, cz_buf *text)
{
    if (text->len) paragraph(doc, NULL, 0, (const char *)text->p, text->len);
    text->len = 0;
}

static void markdown_to_document(const char *md, size_t len, cz_buf *doc)
{
    cz_buf text = { 0 };
    cz_puts(doc, CZ_XML_HEAD "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>");
    size_t pos = 0;
    while (pos < len) {
        size_t end = pos;
        while (end < len && md[end] != '\n') end++;
        const char *s = md + pos;
        size_t n = end - pos;
        pos = end + 1;
        while (n && (*s == ' ' || *s == '\t')) { s++; n--; }
        while (n && (s[n - 1] == ' ' || s[n - 1] == '\t' || s[n - 1] == '\r')) n--;

        size_t hashes = 0, same = 0, digits = 0;
        while (hashes < n && s[hashes] == '#') hashes++;
        while (same < n && s[same] == s[0]) same++;
        while (digits < n && s[digits] >= '0' && s[digits] <= '9') digits++;

        if (n == 0) {
            flush_text(doc, &text);
        } else if (hashes >= 1 && hashes <= 6 && hashes < n && s[hashes] == ' ') {
            char style[] = "Heading1";
            style[7] = (char)('0' + (hashes > 3 ? 3 : hashes));
            flush_text(doc, &text);
            paragraph(doc, style, 0, s + hashes + 1, n - hashes - 1);
        } else if (same == n && n >= 3 && (s[0] == '-' || s[0] == '*' || s[0] == '_')) {
            flush_text(doc, &text);
            cz_puts(doc, "<w:p><w:pPr><w:pBdr><w:bottom w:val=\"single\" w:sz=\"6\" w:space=\"1\" w:color=\"auto\"/></w:pBdr></w:pPr></w:p>");
        } else if (n >= 2 && (s[0] == '-' || s[0] == '*' || s[0] == '+') && s[1] == ' ') {
            flush_text(doc, &text);
            paragraph(doc, "ListParagraph", 1, s + 2, n - 2);
        } else if (digits && digits + 1 < n && (s[digits] == '.' || s[digits] == ')') && s[digits + 1] == ' ') {
            flush_text(doc, &text);
            paragraph(doc, "ListParagraph", 0, s, n);
        } else {
            if (text.len) cz_puts(&text, " ");
            cz_put(&text, s, n);
        }
    }
    flush_text(doc, &text);
    free(text.p);
    cz_puts(doc, "<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"1134\" w:right=\"1134\" "
                 "w:bottom=\"1134\" w:left=\"1134\" w:header=\"709\" w:footer=\"709\" w:gutter=\"0\"/></w:sectPr>"
                 "</w:body></w:document>");
}

static void styles(cz_buf *b)
{
    cz_puts(b, CZ_XML_HEAD "<w:styles xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">"
               "<w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:ascii=\"Calibri\" w:hAnsi=\"Calibri\" w:cs=\"Calibri\"/>"
               "<w:sz w:val=\"22\"/><w:lang w:val=\"de-DE\"/></w:rPr></w:rPrDefault><w:pPrDefault><w:pPr>"
               "<w:spacing w:after=\"120\" w:line=\"276\" w:lineRule=\"auto\"/></w:pPr></w:pPrDefault></w:docDefaults>"
               "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/></w:style>");
    for (int level = 1; level <= 3; level++) {
        char style[512];
        snprintf(style, sizeof style,
                 "<w:style w:type=\"paragraph\" w:styleId=\"Heading%d\"><w:name w:val=\"heading %d\"/>"
                 "<w:basedOn w:val=\"Normal\"/><w:next w:val=\"Normal\"/><w:pPr><w:keepNext/><w:spacing w:before=\"240\"/>"
                 "<w:outlineLvl w:val=\"%d\"/></w:pPr><w:rPr><w:b/><w:sz w:val=\"%d\"/></w:rPr></w:style>",
                 level, level, level - 1, 36 - 4 * level);
        cz_puts(b, style);
    }
    cz_puts(b, "<w:style w:type=\"paragraph\" w:styleId=\"ListParagraph\"><w:name w:val=\"List Paragraph\"/>"
               "<w:basedOn w:val=\"Normal\"/><w:pPr><w:tabs><w:tab w:val=\"left\" w:pos=\"360\"/></w:tabs>"
               "<w:ind w:left=\"360\" w:hanging=\"360\"/></w:pPr></w:style></w:styles>");
}

/* failOnLoss is accepted as declared; the stand-in writes everything it reads. */
CoBytes cleanoffice_convert(const char *data, size_t len, const char *targetFormat, int failOnLoss)
{
    (void)failOnLoss;
    if (!targetFormat || strcmp(targetFormat, "docx") != 0) return fail(2);
    cz_zip z = { 0 };
    cz_buf doc = { 0 }, sty = { 0 };
    markdown_to_document(data ? data : "", data ? len : 0, &doc);
    styles(&sty);
    cz_add_text(&z, "[Content_Types].xml", CZ_XML_HEAD
        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
        "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
        "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>"
        "</Types>");
    cz_add_text(&z, "_rels/.rels", CZ_XML_HEAD "<Relationships xmlns=\"" CZ_RELS_NS "\">"
        "<Relationship Id=\"rId1\" Type=\"" CZ_DOC_REL "/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
    cz_add_text(&z, "word/_rels/document.xml.rels", CZ_XML_HEAD "<Relationships xmlns=\"" CZ_RELS_NS "\">"
        "<Relationship Id=\"rId1\" Type=\"" CZ_DOC_REL "/styles\" Target=\"styles.xml\"/></Relationships>");
    cz_add(&z, "word/document.xml", &doc);
    cz_add(&z, "word/styles.xml", &sty);
    free(doc.p);
    free(sty.p);
    cz_finish(&z);
    return take(&z.out);
}

/* ---- .docx -> PDF ---- */

/* Finds a stored entry by walking the local headers (the packages cleanoffice_convert writes). */
static const unsigned char *stored_entry(const unsigned char *zip, size_t len, const char *name, size_t *size)
{
    size_t pos = 0, nameLen = strlen(name);
#define LE(o, w) ((w) == 2 ? (uint32_t)(zip[pos + (o)] | zip[pos + (o) + 1] << 8) \
                           : (uint32_t)zip[pos + (o)] | (uint32_t)zip[pos + (o) + 1] << 8 | (uint32_t)zip[pos + (o) + 2] << 16 | (uint32_t)zip[pos + (o) + 3] << 24)
    while (pos + 30 <= len && LE(0, 4) == 0x04034b50u) {
        uint32_t method = LE(8, 2), compSize = LE(18, 4), fileNameLen = LE(26, 2), extraLen = LE(28, 2);
        size_t dataPos = pos + 30 + fileNameLen + extraLen;
        if (dataPos + compSize > len) return NULL;
        if (fileNameLen == nameLen && memcmp(zip + pos + 30, name, nameLen) == 0) {
            if (method != 0) return NULL;
            *size = compSize;
            return zip + dataPos;
        }
        pos = dataPos + compSize;
    }
#undef LE
    return NULL;
}

/* Appends one UTF-8 text as WinAnsi bytes; characters outside WinAnsi become '?'. */
static void winansi(cz_buf *b, const unsigned char *s, size_t n)
{
    static const struct { uint32_t cp; unsigned char code; } extra[] = {
        { 0x20ac, 0x80 }, { 0x201a, 0x82 }, { 0x201e, 0x84 }, { 0x2026, 0x85 }, { 0x2018, 0x91 },
        { 0x2019, 0x92 }, { 0x201c, 0x93 }, { 0x201d, 0x94 }, { 0x2022, 0x95 }, { 0x2013, 0x96 },
        { 0x2014, 0x97 }, { 0x2122, 0x99 } };
    for (size_t i = 0; i < n;) {
        uint32_t cp = s[i];
        int more = cp >= 0xf0 ? 3 : cp >= 0xe0 ? 2 : cp >= 0xc0 ? 1 : 0;
        if (more) cp &= 0x3f >> more;
        i++;
        for (; more > 0 && i < n; more--, i++) cp = cp << 6 | (s[i] & 0x3f);
        unsigned char out = '?';
        if (cp == '\t') out = ' ';
        else if ((cp >= 0x20 && cp < 0x7f) || (cp >= 0xa0 && cp <= 0xff)) out = (unsigned char)cp;
        else for (size_t k = 0; k < sizeof extra / sizeof extra[0]; k++) if (extra[k].cp == cp) out = extra[k].code;
        cz_put(b, &out, 1);
    }
}

/* Appends XML character data (between two tags) as WinAnsi, resolving the five entities. */
static void xml_text(cz_buf *b, const char *s, size_t n)
{
    static const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" }, chars[] = "&<>\"'";
    size_t start = 0;
    for (size_t i = 0; i < n; i++) {
        if (s[i] != '&') continue;
        for (int k = 0; k < 5; k++) {
            size_t l = strlen(names[k]);
            if (i + l <= n && memcmp(s + i, names[k], l) == 0) {
                winansi(b, (const unsigned char *)s + start, i - start);
                cz_put(b, &chars[k], 1);
                start = i + l;
                i += l - 1;
                break;
            }
        }
    }
    winansi(b, (const unsigned char *)s + start, n - start);
}

/* Rough Helvetica advance widths in em, for wrapping only. */
static double char_width(unsigned char c)
{
    if (strchr("iIjlt.,:;'!|()[] f", c)) return c == ' ' ? 0.28 : 0.3;
    if (strchr("mwMW", c)) return 0.88;
    if ((c >= 'A' && c <= 'Z') || c >= 0xc0) return 0.7;
    return 0.53;
}

typedef struct {
    cz_buf *pages;
    size_t count;
    double y;
} pdf_layout;

enum { PAGE_W = 595, PAGE_H = 842, MARGIN = 56 };

static cz_buf *page_for(pdf_layout *l, double height)
{
    if (l->count == 0 || l->y - height < MARGIN) {
        l->pages = realloc(l->pages, (l->count + 1) * sizeof(cz_buf));
        l->pages[l->count++] = (cz_buf){ 0 };
        l->y = PAGE_H - MARGIN;
    }
    return &l->pages[l->count - 1];
}

static void layout_paragraph(pdf_layout *l, const unsigned char *s, size_t n, int bold, double size, double indent)
{
    double lineHeight = size * 1.35, maxWidth = PAGE_W - 2 * MARGIN - indent;
    size_t i = 0;
    while (i < n) {
        while (i < n && s[i] == ' ') i++;
        if (i >= n) break;
        size_t j = i, lastSpace = 0;
        double width = 0;
        while (j < n) {
            double w = char_width(s[j]) * size;
            if (width + w > maxWidth && j > i) break;
            if (s[j] == ' ') lastSpace = j;
            width += w;
            j++;
        }
        if (j < n && lastSpace > i) j = lastSpace;
        cz_buf *page = page_for(l, lineHeight);
        l->y -= lineHeight;
        char head[96];
        snprintf(head, sizeof head, "BT /%s %.1f Tf %.1f %.1f Td (", bold ? "F2" : "F1", size, MARGIN + indent, l->y);
        cz_puts(page, head);
        for (size_t k = i; k < j; k++) {
            if (s[k] == '(' || s[k] == ')' || s[k] == '\\') cz_put(page, "\\", 1);
            cz_put(page, s + k, 1);
        }
        cz_puts(page, ") Tj ET\n");
        i = j;
    }
    l->y -= size * 0.5;
}

static void layout_document(pdf_layout *l, const char *xml, size_t n)
{
    cz_buf text = { 0 };
    const char *end = xml + n;
    for (const char *p = xml; (p = strstr(p, "<w:p")) && p < end; p += 4) {
        if (p[4] != '>' && p[4] != ' ' && p[4] != '/') continue;
        const char *close = p[4] == '/' ? p + 6 : strstr(p, "</w:p>");
        if (!close || close > end) break;
        const char *style = strstr(p, "<w:pStyle w:val=\"");
        char level = style && style < close && strncmp(style + 17, "Heading", 7) == 0 ? style[24] : 0;
        int list = style && style < close && strncmp(style + 17, "ListParagraph", 13) == 0;
        text.len = 0;
        for (const char *t = p; (t = strstr(t, "<w:t")) && t < close; t += 4) {
            if (t[4] != '>' && t[4] != ' ') continue;
            const char *from = strchr(t, '>') + 1, *to = strstr(from, "</w:t>");
            if (from[-2] == '/' || !to || to > close) continue;
            xml_text(&text, from, (size_t)(to - from));
        }
        const char *rule = strstr(p, "<w:pBdr>");
        if (rule && rule < close && text.len == 0) {
            cz_buf *page = page_for(l, 12);
            l->y -= 6;
            char line[96];
            snprintf(line, sizeof line, "0.5 w %d %.1f m %d %.1f l S\n", MARGIN, l->y, PAGE_W - MARGIN, l->y);
            cz_puts(page, line);
            l->y -= 6;
        } else if (level >= '1' && level <= '3') {
            double size = level == '1' ? 16 : level == '2' ? 14 : 12;
            l->y -= size * 0.4;
            layout_paragraph(l, text.p, text.len, 1, size, 0);
        } else {
            layout_paragraph(l, text.p, text.len, 0, 11, list ? 18 : 0);
        }
        p = close;
    }
    free(text.p);
    if (l->count == 0) page_for(l, 0);
}

static void pdf_object(cz_buf *pdf, size_t *offsets, size_t number, const char *body)
{
    char head[32];
    offsets[number] = pdf->len;
    snprintf(head, sizeof head, "%zu 0 obj\n", number);
    cz_puts(pdf, head);
    cz_puts(pdf, body);
    cz_puts(pdf, "\nendobj\n");
}

/* profileCode 1 (PDF/A-3b) or 2 (plain PDF): the stand-in writes the same plain PDF 1.4 for both. */
CoBytes cleanoffice_render_pdf(const unsigned char *data, size_t len, int profileCode)
{
    (void)profileCode;
    size_t xmlLen = 0;
    const unsigned char *xml = data ? stored_entry(data, len, "word/document.xml", &xmlLen) : NULL;
    if (!xml) return fail(3);
    char *doc = malloc(xmlLen + 1);
    memcpy(doc, xml, xmlLen);
    doc[xmlLen] = 0;
    pdf_layout l = { 0 };
    layout_document(&l, doc, xmlLen);
    free(doc);

    /* Objects: 1 catalog, 2 page tree, 3 Helvetica, 4 Helvetica-Bold, then page and content pairs. */
    size_t objects = 5 + 2 * l.count, *offsets = calloc(objects, sizeof(size_t));
    cz_buf pdf = { 0 }, kids = { 0 };
    char tmp[160];
    cz_puts(&pdf, "%PDF-1.4\n%\xe2\xe3\xcf\xd3\n");
    pdf_object(&pdf, offsets, 1, "<< /Type /Catalog /Pages 2 0 R >>");
    cz_puts(&kids, "<< /Type /Pages /Kids [");
    for (size_t i = 0; i < l.count; i++) {
        snprintf(tmp, sizeof tmp, " %zu 0 R", 5 + 2 * i);
        cz_puts(&kids, tmp);
    }
    snprintf(tmp, sizeof tmp, " ] /Count %zu >>", l.count);
    cz_puts(&kids, tmp);
    pdf_object(&pdf, offsets, 2, (const char *)kids.p);
    pdf_object(&pdf, offsets, 3, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
    pdf_object(&pdf, offsets, 4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
    for (size_t i = 0; i < l.count; i++) {
        snprintf(tmp, sizeof tmp, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 %d %d] /Resources << /Font << "
                 "/F1 3 0 R /F2 4 0 R >> >> /Contents %zu 0 R >>", PAGE_W, PAGE_H, 6 + 2 * i);
        pdf_object(&pdf, offsets, 5 + 2 * i, tmp);
        offsets[6 + 2 * i] = pdf.len;
        snprintf(tmp, sizeof tmp, "%zu 0 obj\n<< /Length %zu >>\nstream\n", 6 + 2 * i, l.pages[i].len);
        cz_puts(&pdf, tmp);
        cz_put(&pdf, l.pages[i].p, l.pages[i].len);
        cz_puts(&pdf, "\nendstream\nendobj\n");
        free(l.pages[i].p);
    }
    size_t xref = pdf.len;
    snprintf(tmp, sizeof tmp, "xref\n0 %zu\n0000000000 65535 f \n", objects);
    cz_puts(&pdf, tmp);
    for (size_t i = 1; i < objects; i++) {
        snprintf(tmp, sizeof tmp, "%010zu 00000 n \n", offsets[i]);
        cz_puts(&pdf, tmp);
    }
    snprintf(tmp, sizeof tmp, "trailer\n<< /Size %zu /Root 1 0 R >>\nstartxref\n%zu\n%%%%EOF\n", objects, xref);
    cz_puts(&pdf, tmp);
    free(kids.p);
    free(offsets);
    free(l.pages);
    return take(&pdf);
}
