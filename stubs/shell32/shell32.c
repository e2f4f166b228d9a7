/* Stand-in for Windows' shell32.dll, built into libshell32.so beside shortcutinstaller.exe.
 * SHGetSpecialFolderPath knows only CSIDL_COMMON_STARTMENU: <ProgramData>/Microsoft/Windows/Start Menu,
 * written as UTF-16 with a closing 0 into the caller's buffer of MAX_PATH characters. */
#include <iconv.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define CSIDL_COMMON_STARTMENU 0x16
#define MAX_PATH 260

int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
    const char *programData = getenv("ProgramData");
    char full[MAX_PATH * 4], wide[MAX_PATH * 2];
    char *in = full, *out = wide;
    size_t inLeft, outLeft = sizeof wide - 2;
    iconv_t cd;
    int ok;

    if (folder != CSIDL_COMMON_STARTMENU || programData == NULL)
        return 0;
    inLeft = snprintf(full, sizeof full, "%s/Microsoft/Windows/Start Menu", programData);
    cd = iconv_open("UTF-16LE", "UTF-8");
    ok = inLeft < sizeof full && iconv(cd, &in, &inLeft, &out, &outLeft) != (size_t)-1;
    iconv_close(cd);
    if (!ok)
        return 0;
    memset(out, 0, 2);
    memcpy(path, wide, out - wide + 2);
    return 1;
}
