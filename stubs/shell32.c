/* Stand-in for shell32.dll, the Windows shell, on Mono: the one call WordLight Cleanup makes,
 * SHGetKnownFolderPath. For FOLDERID_Downloads it gives the user's Downloads folder, $HOME/Downloads,
 * as a UTF-16 string from malloc (Marshal.FreeCoTaskMem frees it with free); any other id is E_INVALIDARG.
 * The build compiles it with gcc into libshell32.so beside the exe, where Mono finds it. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static const GUID FOLDERID_Downloads =
    { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };

int SHGetKnownFolderPath(const GUID *id, int flags, void *token, char **path)
{
    char folder[4096];
    char *in = folder, *out;
    size_t inLeft, outLeft;
    iconv_t toUtf16;

    *path = NULL;
    if (memcmp(id, &FOLDERID_Downloads, sizeof(GUID)) != 0)
        return (int)0x80070057; /* E_INVALIDARG */
    inLeft = snprintf(folder, sizeof folder, "%s/Downloads", getenv("HOME"));
    outLeft = inLeft * 2 + 2;
    *path = out = calloc(outLeft, 1);
    toUtf16 = iconv_open("UTF-16LE", "UTF-8");
    iconv(toUtf16, &in, &inLeft, &out, &outLeft);
    iconv_close(toUtf16);
    return 0;
}
