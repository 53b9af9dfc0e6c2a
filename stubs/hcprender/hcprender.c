/*
 * Stand-in for the native hcprender renderer library, which is not available here.
 * It implements the calls that HcprenderWrapper.HcprenderApi declares: a context keeps the options it
 * is given, and hcprender_render writes the output file from the input job file as it is, without
 * rendering. It returns RENDER_RESULT_IO_ERROR when the job cannot be read or the output cannot be written.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { RENDER_RESULT_OK = 0, RENDER_RESULT_IO_ERROR = 1 };

typedef struct extra_option {
    char *name;
    char *value;
    struct extra_option *next;
} extra_option;

typedef struct {
    int context_type;
    char *output_file;
    int output_type;
    int duplex;
    int grayscale;
    int copies;
    extra_option *extra;
} hcprender_context;

static char *copy_string(const char *s)
{
    return s ? strdup(s) : NULL;
}

void *hcprender_new_context(int context_type)
{
    hcprender_context *context = calloc(1, sizeof(hcprender_context));
    context->context_type = context_type;
    context->copies = 1;
    return context;
}

void hcprender_set_output_file(hcprender_context *context, const char *filename)
{
    free(context->output_file);
    context->output_file = copy_string(filename);
}

void hcprender_set_output_type(hcprender_context *context, int type) { context->output_type = type; }

void hcprender_set_duplex(hcprender_context *context, int type) { context->duplex = type; }

void hcprender_set_grayscale(hcprender_context *context, int flag) { context->grayscale = flag; }

int hcprender_set_copies(hcprender_context *context, int copies)
{
    context->copies = copies;
    return 0;
}

void hcprender_set_extra_option(hcprender_context *context, const char *name, const char *value)
{
    extra_option *option = calloc(1, sizeof(extra_option));
    option->name = copy_string(name);
    option->value = copy_string(value);
    option->next = context->extra;
    context->extra = option;
}

void hcprender_free_context(hcprender_context *context)
{
    while (context->extra) {
        extra_option *next = context->extra->next;
        free(context->extra->name);
        free(context->extra->value);
        free(context->extra);
        context->extra = next;
    }
    free(context->output_file);
    free(context);
}

int hcprender_render(hcprender_context *context, int vendor, const char *filename)
{
    (void)vendor;
    FILE *input = fopen(filename, "rb");
    if (!input)
        return RENDER_RESULT_IO_ERROR;
    FILE *output = context->output_file ? fopen(context->output_file, "wb") : NULL;
    if (!output) {
        fclose(input);
        return RENDER_RESULT_IO_ERROR;
    }
    char buffer[65536];
    size_t count;
    int result = RENDER_RESULT_OK;
    while ((count = fread(buffer, 1, sizeof buffer, input)) > 0)
        if (fwrite(buffer, 1, count, output) != count)
            result = RENDER_RESULT_IO_ERROR;
    if (ferror(input) || fclose(output) != 0)
        result = RENDER_RESULT_IO_ERROR;
    fclose(input);
    return result;
}
