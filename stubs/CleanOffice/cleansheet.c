/*
 * Stand-in for the licensed CleanSheet native library (cleansheet_ffi), with the exports that
 * CleanOfficeSuiteService declares. A workbook handle is a one-sheet cell list set by A1 address
 * (a value starting with "=" is a formula, a plain number is stored as a number); recalc computes
 * COUNTA, COUNTIF (text or number criterion, exact, case-insensitive) and AVERAGE over a range,
 * and save "xlsx" writes a .xlsx package with the values, the formulas and their results. It
 * accepts no licence key and works without one.
 */
#include <stdio.h>
#include <strings.h>
#include "cleanzip.h"

typedef struct { unsigned char *ptr; size_t len; } CsBytes;

typedef struct {
    unsigned row, col;
    char *text;    /* the value as set, formulas with their leading "=" */
    int isNumber;  /* plain numbers and computed formula results */
    int errorCode;   /* 1 #NAME? (unknown formula), 2 #DIV/0! (AVERAGE without numbers) */
    double number;
} cell;

typedef struct { cell *cells; size_t count; } workbook;

const char *cleansheet_version(void) { return strdup("CleanSheet-Stand-in 1.0 (ohne Lizenz)"); }

void cleansheet_free_str(char *ptr) { free(ptr); }

void cleansheet_free_bytes(CsBytes buf) { free(buf.ptr); }

/* The stand-in holds no licence: every key is refused (non-zero), and the workbook works anyway. */
int cleansheet_set_license_key(const char *key)
{
    (void)key;
    fprintf(stderr, "CleanSheet-Stand-in: Lizenzschlüssel werden nicht angenommen; Export läuft ohne Lizenz.\n");
    return 1;
}

uint64_t cleansheet_wb_new(void) { return (uint64_t)(uintptr_t)calloc(1, sizeof(workbook)); }

int cleansheet_wb_close(uint64_t handle)
{
    workbook *wb = (workbook *)(uintptr_t)handle;
    if (!wb) return 1;
    for (size_t i = 0; i < wb->count; i++) free(wb->cells[i].text);
    free(wb->cells);
    free(wb);
    return 0;
}

/* Reads "B12" into 1-based column and row; returns the characters read, 0 when not an address. */
static size_t parse_a1(const char *s, unsigned *col, unsigned *row)
{
    size_t i = 0;
    *col = *row = 0;
    while (s[i] >= 'A' && s[i] <= 'Z') *col = *col * 26 + (unsigned)(s[i++] - 'A' + 1);
    size_t letters = i;
    while (s[i] >= '0' && s[i] <= '9') *row = *row * 10 + (unsigned)(s[i++] - '0');
    return letters && i > letters && *row ? i : 0;
}

static int parse_number(const char *s, double *value)
{
    char *end;
    if (!*s || strspn(s, "0123456789+-.eE") != strlen(s)) return 0;
    *value = strtod(s, &end);
    return *end == 0;
}

static cell *find(workbook *wb, unsigned col, unsigned row)
{
    for (size_t i = 0; i < wb->count; i++)
        if (wb->cells[i].col == col && wb->cells[i].row == row) return &wb->cells[i];
    return NULL;
}

/* Only the first sheet (index 0) exists; an empty value clears the cell. */
int cleansheet_wb_set_cell(uint64_t handle, uint32_t sheetIdx, const char *a1, const char *valOrFormula)
{
    workbook *wb = (workbook *)(uintptr_t)handle;
    unsigned col, row;
    if (!wb || sheetIdx != 0 || !a1 || parse_a1(a1, &col, &row) != strlen(a1)) return 1;
    cell *c = find(wb, col, row);
    if (!c) {
        wb->cells = realloc(wb->cells, (wb->count + 1) * sizeof(cell));
        c = &wb->cells[wb->count++];
        c->text = NULL;
    }
    free(c->text);
    *c = (cell){ row, col, strdup(valOrFormula ? valOrFormula : ""), 0, 0, 0 };
    if (c->text[0] != '=') c->isNumber = parse_number(c->text, &c->number);
    if (!c->text[0]) { free(c->text); *c = wb->cells[--wb->count]; }
    return 0;
}

/* Evaluates FUNC(A1:B2) or FUNC(A1:B2,criterion); returns 0 and sets *result, or an error code. */
static int evaluate(workbook *wb, const char *formula, double *result)
{
    char name[16] = { 0 };
    size_t n = strcspn(formula, "(");
    unsigned c1, r1, c2, r2;
    if (n == 0 || n >= sizeof name || !formula[n]) return 1;
    memcpy(name, formula, n);
    const char *p = formula + n + 1;
    size_t used = parse_a1(p, &c1, &r1);
    if (!used || p[used] != ':') return 1;
    p += used + 1;
    if (!(used = parse_a1(p, &c2, &r2))) return 1;
    p += used;

    char criterion[256] = { 0 };
    if (*p == ',') {
        const char *from = p + 1, *to;
        if (*from == '"') to = strchr(++from, '"');
        else to = from + strcspn(from, ")");
        if (!to || (size_t)(to - from) >= sizeof criterion) return 1;
        memcpy(criterion, from, (size_t)(to - from));
    }
    double criterionNumber = 0;
    int numericCriterion = parse_number(criterion, &criterionNumber);

    double count = 0, sum = 0, numbers = 0;
    for (size_t i = 0; i < wb->count; i++) {
        cell *c = &wb->cells[i];
        if (c->col < c1 || c->col > c2 || c->row < r1 || c->row > r2) continue;
        count++;
        if (c->isNumber) { numbers++; sum += c->number; }
        if (numericCriterion ? c->isNumber && c->number == criterionNumber
                             : !c->isNumber && c->text[0] != '=' && strcasecmp(c->text, criterion) == 0)
            if (strcasecmp(name, "COUNTIF") == 0) (*result)++;
    }
    if (strcasecmp(name, "COUNTA") == 0) { *result = count; return 0; }
    if (strcasecmp(name, "COUNTIF") == 0) return 0;
    if (strcasecmp(name, "AVERAGE") == 0) { *result = numbers > 0 ? sum / numbers : 0; return numbers > 0 ? 0 : 2; }
    return 1;
}

int cleansheet_wb_recalc(uint64_t handle)
{
    workbook *wb = (workbook *)(uintptr_t)handle;
    if (!wb) return 1;
    for (size_t i = 0; i < wb->count; i++) {
        cell *c = &wb->cells[i];
        if (c->text[0] != '=') continue;
        c->number = 0;
        c->errorCode = evaluate(wb, c->text + 1, &c->number);
        c->isNumber = !c->errorCode;
    }
    return 0;
}

static int by_position(const void *a, const void *b)
{
    const cell *x = a, *y = b;
    return x->row != y->row ? (x->row > y->row) - (x->row < y->row) : (x->col > y->col) - (x->col < y->col);
}

static void address(char *out, unsigned col, unsigned row)
{
    char letters[8];
    int n = 0;
    for (; col; col = (col - 1) / 26) letters[n++] = (char)('A' + (col - 1) % 26);
    for (int i = 0; i < n; i++) out[i] = letters[n - 1 - i];
    sprintf(out + n, "%u", row);
}

static void sheet_xml(workbook *wb, cz_buf *b)
{
    qsort(wb->cells, wb->count, sizeof(cell), by_position);
    cz_puts(b, CZ_XML_HEAD "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
    char tmp[96], ref[24];
    for (size_t i = 0; i < wb->count; i++) {
        cell *c = &wb->cells[i];
        if (i == 0 || wb->cells[i - 1].row != c->row) {
            if (i) cz_puts(b, "</row>");
            snprintf(tmp, sizeof tmp, "<row r=\"%u\">", c->row);
            cz_puts(b, tmp);
        }
        address(ref, c->col, c->row);
        int formula = c->text[0] == '=';
        snprintf(tmp, sizeof tmp, "<c r=\"%s\"%s>", ref,
                 c->errorCode ? " t=\"e\"" : c->isNumber ? "" : formula ? " t=\"str\"" : " t=\"inlineStr\"");
        cz_puts(b, tmp);
        if (formula) {
            cz_puts(b, "<f>");
            cz_xml(b, c->text + 1, strlen(c->text + 1));
            cz_puts(b, "</f>");
        }
        if (c->errorCode) cz_puts(b, c->errorCode == 1 ? "<v>#NAME?</v>" : "<v>#DIV/0!</v>");
        else if (c->isNumber) {
            snprintf(tmp, sizeof tmp, "<v>%.15g</v>", c->number);
            cz_puts(b, tmp);
        } else if (!formula) {
            cz_puts(b, "<is><t xml:space=\"preserve\">");
            cz_xml(b, c->text, strlen(c->text));
            cz_puts(b, "</t></is>");
        }
        cz_puts(b, "</c>");
    }
    if (wb->count) cz_puts(b, "</row>");
    cz_puts(b, "</sheetData></worksheet>");
}

int cleansheet_wb_save(uint64_t handle, const char *formatName, CsBytes *outBytes)
{
    workbook *wb = (workbook *)(uintptr_t)handle;
    *outBytes = (CsBytes){ NULL, 0 };
    if (!wb) return 1;
    if (!formatName || strcmp(formatName, "xlsx") != 0) return 2;
    cz_zip z = { 0 };
    cz_buf sheet = { 0 };
    sheet_xml(wb, &sheet);
    cz_add_text(&z, "[Content_Types].xml", CZ_XML_HEAD
        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
        "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
        "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
        "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"
        "</Types>");
    cz_add_text(&z, "_rels/.rels", CZ_XML_HEAD "<Relationships xmlns=\"" CZ_RELS_NS "\">"
        "<Relationship Id=\"rId1\" Type=\"" CZ_DOC_REL "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
    cz_add_text(&z, "xl/workbook.xml", CZ_XML_HEAD
        "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"" CZ_DOC_REL "\">"
        "<sheets><sheet name=\"Tabelle1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
    cz_add_text(&z, "xl/_rels/workbook.xml.rels", CZ_XML_HEAD "<Relationships xmlns=\"" CZ_RELS_NS "\">"
        "<Relationship Id=\"rId1\" Type=\"" CZ_DOC_REL "/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
    cz_add(&z, "xl/worksheets/sheet1.xml", &sheet);
    free(sheet.p);
    cz_finish(&z);
    *outBytes = (CsBytes){ z.out.p, z.out.len };
    return 0;
}
