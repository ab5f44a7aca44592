/* Stand-in for Windows' shell32.dll, used off Windows only: the two Recycle Bin calls that
   RecycleBin.cs declares, working on the desktop's trash as Linux keeps it
   ($XDG_DATA_HOME/Trash, else $HOME/.local/share/Trash). The bin's items are the entries of
   Trash/files; Trash/info holds a note on each. The build makes it libshell32.dll.so, the name
   .NET tries for "shell32.dll". */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Natural alignment, as the shell lays this struct out in a 64-bit process: 24 bytes. */
typedef struct { int32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)
#define E_UNEXPECTED ((int32_t)0x8000FFFF) /* what Windows answers for an empty bin */

static void trash(char *out, size_t n, const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (data && *data) snprintf(out, n, "%s/Trash/%s", data, sub);
    else snprintf(out, n, "%s/.local/share/Trash/%s", home ? home : "", sub);
}

static int64_t items(const char *dir)
{
    int64_t n = 0;
    DIR *d = opendir(dir);
    if (!d) return 0;
    for (struct dirent *e; (e = readdir(d));)
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) n++;
    closedir(d);
    return n;
}

static int64_t total;
static int add_file(const char *path, const struct stat *st, int type, struct FTW *at)
{
    if (type == FTW_F) total += st->st_size;
    return 0;
}

/* Removes everything below the walk's top folder, children before their parents. */
static int remove_below(const char *path, const struct stat *st, int type, struct FTW *at)
{
    return at->level > 0 ? remove(path) : 0;
}

int32_t SHQueryRecycleBin(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[4096];
    if (info->cbSize != (int32_t)sizeof *info) return E_INVALIDARG;
    trash(files, sizeof files, "files");
    total = 0;
    nftw(files, add_file, 16, FTW_PHYS);
    info->i64Size = total;
    info->i64NumItems = items(files);
    return S_OK;
}

int32_t SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags)
{
    char files[4096], info[4096];
    trash(files, sizeof files, "files");
    trash(info, sizeof info, "info");
    if (items(files) == 0) return E_UNEXPECTED;
    int failed = nftw(files, remove_below, 16, FTW_DEPTH | FTW_PHYS);
    failed |= nftw(info, remove_below, 16, FTW_DEPTH | FTW_PHYS);
    return failed ? E_FAIL : S_OK;
}
