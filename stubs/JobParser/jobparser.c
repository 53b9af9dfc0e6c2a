/*
 * Stand-in for the native JobParser library, which is not available here.
 * It implements the calls that Parser.ParserApi declares. It keeps the data it is given and, when the
 * data is flushed, counts its pages: PostScript by "%%Page:", PDF by "/Type /Page", PCL and others by
 * form feed, at least one page; it refuses a job without data. Each page gets the paper size the data names (PJL PAPER, PostScript
 * %%DocumentMedia, PCL page size) or A4, as a bitmap size at the set resolution, one copy, and the copies
 * and duplex that a PJL header sets. It reports no colour information and renders nothing.
 */
#include <ctype.h>
#include <stdlib.h>
#include <string.h>

enum { FINISHED = 0, CONTINUE = 1, INVALID_DATA_ERROR = -1, MEMORY_ERROR = -2, INVALID_PARAMETER_ERROR = -16 };

typedef struct { const char *name; int width_mm; int height_mm; int pcl_code; } paper;

static const paper papers[] = {
    { "A4", 210, 297, 26 }, { "A3", 297, 420, 27 }, { "A5", 148, 210, 25 },
    { "LETTER", 216, 279, 2 }, { "LEGAL", 216, 356, 3 },
};

typedef struct {
    unsigned char *data;
    size_t length, capacity;
    int dpi, pages, copies, duplex;
    const paper *paper;
} parser;

static const char *find(const parser *p, const char *text, size_t from)
{
    size_t n = strlen(text);
    for (size_t i = from; i + n <= p->length; i++) {
        size_t j = 0;
        while (j < n && toupper(p->data[i + j]) == toupper((unsigned char)text[j])) j++;
        if (j == n) return (const char *)p->data + i + n;
    }
    return NULL;
}

static size_t count(const parser *p, const char *text, char not_followed_by)
{
    size_t found = 0;
    const char *at = (const char *)p->data;
    while ((at = find(p, text, at - (const char *)p->data)) != NULL)
        if (at >= (const char *)p->data + p->length || *at != not_followed_by) found++;
    return found;
}

/* The value after a key such as "@PJL SET COPIES", past blanks and '='. */
static const char *value_of(const parser *p, const char *key)
{
    const char *at = find(p, key, 0), *end = (const char *)p->data + p->length;
    while (at && at < end && (*at == ' ' || *at == '=' || *at == '\t')) at++;
    return at && at < end ? at : NULL;
}

static const paper *named_paper(const char *name, const parser *p)
{
    const char *end = (const char *)p->data + p->length;
    for (size_t i = 0; name && i < sizeof papers / sizeof *papers; i++) {
        size_t n = strlen(papers[i].name), j = 0;
        while (j < n && name + j < end && toupper((unsigned char)name[j]) == papers[i].name[j]) j++;
        if (j == n) return &papers[i];
    }
    return NULL;
}

static void analyse(parser *p)
{
    const char *value;
    p->pages = (int)count(p, "%%Page:", 0);
    if (p->pages == 0) p->pages = (int)count(p, "/Type /Page", 's') + (int)count(p, "/Type/Page", 's');
    if (p->pages == 0) for (size_t i = 0; i < p->length; i++) p->pages += p->data[i] == '\f';
    if (p->pages == 0) p->pages = 1;

    p->copies = 1;
    if ((value = value_of(p, "@PJL SET COPIES")) || (value = value_of(p, "@PJL SET QTY"))) p->copies = atoi(value) > 0 ? atoi(value) : 1;
    p->duplex = (value = value_of(p, "@PJL SET DUPLEX")) && toupper((unsigned char)value[0]) == 'O' && toupper((unsigned char)value[1]) == 'N';

    p->paper = named_paper(value_of(p, "@PJL SET PAPER"), p);
    if (!p->paper) p->paper = named_paper(value_of(p, "%%DocumentMedia:"), p);
    if (!p->paper && (value = find(p, "\x1b&l", 0))) {
        int code = atoi(value);
        for (size_t i = 0; i < sizeof papers / sizeof *papers; i++)
            if (papers[i].pcl_code == code && value[strspn(value, "0123456789")] == 'A') p->paper = &papers[i];
    }
    if (!p->paper) p->paper = &papers[0];
}

void *ParserInit(const char *font_directory, const char *font_map, int *return_code)
{
    parser *p = calloc(1, sizeof *p);
    if (p) p->dpi = 300;
    *return_code = p ? CONTINUE : MEMORY_ERROR;
    return p;
}

void ParserClose(void *handle)
{
    parser *p = handle;
    if (p) free(p->data);
    free(p);
}

int ProcessData(void *handle, const unsigned char *buffer, int length)
{
    parser *p = handle;
    if (!p || length < 0) return INVALID_PARAMETER_ERROR;
    if (p->length + length > p->capacity) {
        size_t capacity = (p->length + length) * 2;
        unsigned char *data = realloc(p->data, capacity);
        if (!data) return MEMORY_ERROR;
        p->data = data;
        p->capacity = capacity;
    }
    memcpy(p->data + p->length, buffer, length);
    p->length += length;
    return CONTINUE;
}

int FlushData(void *handle)
{
    if (!handle) return INVALID_PARAMETER_ERROR;
    if (((parser *)handle)->length == 0) return INVALID_DATA_ERROR;
    analyse(handle);
    return FINISHED;
}

int SetMode(void *handle, int render_job, int modify_job) { return handle != NULL; }
int SetPageLimit(void *handle, unsigned limit) { return handle != NULL; }
int SetOutputDevice(void *handle, const char *device) { return handle != NULL; }
int SetModifierStreamCallback(void *handle, void *callback, void *instance) { return handle != NULL; }

/* The parameter "dpi" sets the resolution the bitmap sizes are given at. */
int SetParam(void *handle, unsigned type, const char *name, const char *value)
{
    parser *p = handle;
    if (!p || !name || !value) return 0;
    if (strcmp(name, "dpi") == 0 && atoi(value) > 0) p->dpi = atoi(value);
    return 1;
}

static void *page_properties(parser *p, long index, const char **parser_name, int *page_number,
    unsigned *copies, unsigned *duplex, const char **paper_name, int *rendered, int *dpi,
    unsigned *size_x, unsigned *size_y, int *color_set, int *color, int *coverage_valid,
    double *c, double *m, double *y, double *k, double *grey, double *area)
{
    if (!p || index < 1 || index > p->pages) return NULL;
    *parser_name = "JobParser stand-in";
    *page_number = (int)index;
    *copies = (unsigned)p->copies;
    *duplex = p->duplex ? 1 : 0;
    *paper_name = p->paper->name;
    *rendered = 0;
    *dpi = p->dpi;
    *size_x = (unsigned)(p->paper->width_mm * p->dpi / 25.4 + 0.5);
    *size_y = (unsigned)(p->paper->height_mm * p->dpi / 25.4 + 0.5);
    *color_set = *color = *coverage_valid = 0;
    *c = *m = *y = *k = *grey = *area = 0;
    return (void *)index;
}

void *GetFirstPageProperties(void *handle, const char **parser_name, int *page_number, unsigned *copies,
    unsigned *duplex, const char **paper_name, int *rendered, int *dpi, unsigned *size_x, unsigned *size_y,
    int *color_set, int *color, int *coverage_valid, double *c, double *m, double *y, double *k, double *grey,
    double *area)
{
    return page_properties(handle, 1, parser_name, page_number, copies, duplex, paper_name, rendered, dpi,
        size_x, size_y, color_set, color, coverage_valid, c, m, y, k, grey, area);
}

void *GetNextPageProperties(void *handle, void *page, const char **parser_name, int *page_number,
    unsigned *copies, unsigned *duplex, const char **paper_name, int *rendered, int *dpi, unsigned *size_x,
    unsigned *size_y, int *color_set, int *color, int *coverage_valid, double *c, double *m, double *y,
    double *k, double *grey, double *area)
{
    return page_properties(handle, (long)page + 1, parser_name, page_number, copies, duplex, paper_name,
        rendered, dpi, size_x, size_y, color_set, color, coverage_valid, c, m, y, k, grey, area);
}

int GetPrintingLanguagesCount(void *handle) { return 0; }

void GetPrintingLanguageInfo(void *handle, int language, int *is_used, double *version)
{
    *is_used = 0;
    *version = 0;
}

const char *GetParserVersion(void) { return "stand-in"; }

void GetLibraryVersion(unsigned position, const char **library, const char **version)
{
    *library = "none";
    *version = "0";
}

void FreeStaticSharedData(void) {}
