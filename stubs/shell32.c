/* Stand-in for Windows' shell32.dll, built as libshell32.so for Mono off Windows. It holds the one
 * function the setup calls: SHGetKnownFolderPath, which knows only the Saved Games folder and
 * answers it as $HOME/Saved Games. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t data1;
    uint16_t data2;
    uint16_t data3;
    uint8_t data4[8];
} GUID;

/* FOLDERID_SavedGames, 4C5C32FF-BB9D-43B0-BF7D-601F18B4B3F9 */
static const GUID saved_games = {
    0x4C5C32FF, 0xBB9D, 0x43B0, {0xBF, 0x7D, 0x60, 0x1F, 0x18, 0xB4, 0xB3, 0xF9}};

#define E_FAIL ((int32_t)0x80004005)
#define E_NOT_FOUND ((int32_t)0x80070002)

/* The path is UTF-16 in memory from malloc; the caller frees it with Marshal.FreeCoTaskMem. */
int32_t SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, uint16_t **path) {
    (void)flags;
    (void)token;
    *path = NULL;
    if (memcmp(id, &saved_games, sizeof(GUID)) != 0) return E_NOT_FOUND;
    const char *home = getenv("HOME");
    if (home == NULL) return E_FAIL;

    size_t length = strlen(home) + strlen("/Saved Games");
    char *utf8 = malloc(length + 1);
    /* Each UTF-8 byte gives at most one UTF-16 unit, and the terminator takes one more. */
    size_t size = (length + 1) * sizeof(uint16_t);
    uint16_t *utf16 = calloc(length + 1, sizeof(uint16_t));
    iconv_t converter = iconv_open("UTF-16LE", "UTF-8");
    int32_t result = E_FAIL;
    if (utf8 != NULL && utf16 != NULL && converter != (iconv_t)-1) {
        strcpy(utf8, home);
        strcat(utf8, "/Saved Games");
        char *in = utf8, *out = (char *)utf16;
        size_t in_left = length, out_left = size - sizeof(uint16_t);
        if (iconv(converter, &in, &in_left, &out, &out_left) != (size_t)-1) {
            *path = utf16;
            utf16 = NULL;
            result = 0;
        }
    }
    if (converter != (iconv_t)-1) iconv_close(converter);
    free(utf8);
    free(utf16);
    return result;
}
