/*
 * Stand-in for Windows' shell32.dll, built as a shared library named shell32.dll so that Mono
 * resolves the form's [DllImport("shell32.dll")] with it. It holds the one call the form makes:
 * SHGetKnownFolderPath for the Downloads folder, answered with $XDG_DOWNLOAD_DIR when that is set,
 * else $HOME/Downloads.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define E_FAIL ((int)0x80004005)

/* The path is returned as UTF-16 from malloc, because Mono's Marshal.FreeCoTaskMem frees with free(). */
int SHGetKnownFolderPath(const void *folder_id, uint32_t flags, void *token, uint16_t **path)
{
    char folder[4096];
    const char *downloads = getenv("XDG_DOWNLOAD_DIR");
    const char *home = getenv("HOME");
    (void)folder_id; (void)flags; (void)token;
    *path = NULL;
    if (downloads && *downloads) snprintf(folder, sizeof folder, "%s", downloads);
    else if (home && *home) snprintf(folder, sizeof folder, "%s/Downloads", home);
    else return E_FAIL;

    size_t in_left = strlen(folder), out_size = (in_left + 1) * sizeof(uint16_t), out_left = out_size;
    char *in = folder, *out = malloc(out_size);
    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    if (!out || converter == (iconv_t)-1) { free(out); return E_FAIL; }
    *path = (uint16_t *)out;
    size_t converted = iconv(converter, &in, &in_left, &out, &out_left);
    iconv_close(converter);
    if (converted == (size_t)-1) { free(*path); *path = NULL; return E_FAIL; }
    (*path)[(out_size - out_left) / sizeof(uint16_t)] = 0;
    return 0;
}
