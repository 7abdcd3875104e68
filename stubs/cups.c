/*
 * Stand-in for the printing system (libcups.so.2), a device stand-in: it offers one printer,
 * "Microsoft Print to PDF", as the default, and turns each finished PostScript job that Mono's
 * System.Drawing hands it into a PDF at the same path with ghostscript's ps2pdf. It holds only the
 * calls that Mono makes when it prints to a file. The printer has no PPD file, so Mono keeps its
 * default page, and it takes no job options.
 */
#include <spawn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

typedef struct { char *name; char *instance; int is_default; int num_options; void *options; } cups_dest_t;

static char printer_name[] = "Microsoft Print to PDF";

const char *cupsGetDefault(void) { return printer_name; }

int cupsGetDests(cups_dest_t **dests)
{
    *dests = calloc(1, sizeof **dests);
    if (!*dests) return 0;
    (*dests)->name = strdup(printer_name);
    (*dests)->is_default = 1;
    return 1;
}

void cupsFreeDests(int count, cups_dest_t *dests)
{
    for (int index = 0; index < count; index++) free(dests[index].name);
    free(dests);
}

const char *cupsGetPPD(const char *printer) { (void)printer; return NULL; }
void *ppdOpenFile(const char *file_name) { (void)file_name; return NULL; }
void *ppdFindOption(void *ppd, const char *keyword) { (void)ppd; (void)keyword; return NULL; }
void ppdClose(void *ppd) { (void)ppd; }

int cupsParseOptions(const char *text, int count, void **options) { (void)text; (void)options; return count; }
void cupsFreeOptions(int count, void *options) { (void)count; (void)options; }

/* Returns a job number, or 0 with the file removed when ghostscript could not make the PDF. */
int cupsPrintFile(const char *printer, const char *file_name, const char *title, int option_count, void *options)
{
    char pdf_name[4096];
    char *arguments[] = { "ps2pdf", (char *)file_name, pdf_name, NULL };
    pid_t child;
    int status = -1;
    (void)printer; (void)title; (void)option_count; (void)options;
    snprintf(pdf_name, sizeof pdf_name, "%s.part", file_name);
    if (posix_spawnp(&child, "ps2pdf", NULL, NULL, arguments, environ) == 0) waitpid(child, &status, 0);
    if (status == 0 && rename(pdf_name, file_name) == 0) return 1;
    unlink(pdf_name);
    unlink(file_name);
    return 0;
}
