/*
 * Stand-in for the Windows trust provider (wintrust.dll), which Linux lacks.
 * It is a plain stand-in and checks no signature: WinVerifyTrust reports a file trusted (0) when
 * the file exists, and ERROR_FILE_NOT_FOUND as an HRESULT (0x80070002) when it does not.
 * TelriLin.Common finds it through the dllmap in TelriLin.Common.dll.config.
 */
#include <stdint.h>
#include <sys/stat.h>

typedef struct {
    uint32_t cbStruct;
    const void *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

/* The path may come as UTF-16 or as UTF-8 (Mono's Auto strings off Windows). */
static void read_path(const void *source, char *path, int size)
{
    const unsigned char *bytes = source;
    int wide = bytes[0] != 0 && bytes[1] == 0;
    int i = 0;
    if (wide) {
        const uint16_t *chars = source;
        for (; chars[i] != 0 && i < size - 1; i++)
            path[i] = chars[i] < 0x80 ? (char)chars[i] : '?';
    } else {
        for (; bytes[i] != 0 && i < size - 1; i++)
            path[i] = (char)bytes[i];
    }
    path[i] = 0;
}

uint32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    char path[4096];
    struct stat info;
    if (data == 0 || data->pFile == 0 || data->pFile->pcwszFilePath == 0)
        return 0x800B0003; /* subject form unknown */
    read_path(data->pFile->pcwszFilePath, path, sizeof path);
    return stat(path, &info) == 0 && S_ISREG(info.st_mode) ? 0 : 0x80070002;
}
