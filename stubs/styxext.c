/* Stand-in for styxext.dll, the maker's native library: only SxU_ChkPIN and SxU_DecPIN, as
 * CNGUnsafe declares them. A PIN is kept in plain text, one file per token type and serial, in
 * the folder that STYXEXT_PIN_DIR names (by default ~/.styxext). The file's name is the token
 * type id, '_', and the serial bytes in upper-case hex, e.g. 2_3A5F09C1B2D4E6F8. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_INSUFFICIENT_BUFFER 122u

static FILE *open_pin(uint32_t type, const uint8_t *serial, uint32_t cb)
{
    char path[4096];
    const char *dir = getenv("STYXEXT_PIN_DIR");
    const char *home = getenv("HOME");
    int n;
    uint32_t i;

    if (dir && *dir)
        n = snprintf(path, sizeof path, "%s/%u_", dir, type);
    else
        n = snprintf(path, sizeof path, "%s/.styxext/%u_", home ? home : ".", type);
    for (i = 0; i < cb && n > 0 && n + 3 < (int)sizeof path; i++)
        n += snprintf(path + n, sizeof path - n, "%02X", serial[i]);
    return fopen(path, "rb");
}

/* 0 when a PIN is kept for the token, non-zero when none is. */
uint32_t SxU_ChkPIN(uint32_t dwTokenTypeID, const uint8_t *pbTokenSerial, uint32_t cbTokenSerial)
{
    FILE *f = open_pin(dwTokenTypeID, pbTokenSerial, cbTokenSerial);
    if (!f)
        return ERROR_FILE_NOT_FOUND;
    fclose(f);
    return 0;
}

/* Copies the kept PIN into pbPIN, which holds cbPIN bytes, and its length into *dwPIN. */
uint32_t SxU_DecPIN(uint32_t dwTokenTypeID, const uint8_t *pbTokenSerial, uint32_t cbTokenSerial,
                    uint8_t *pbPIN, uint32_t cbPIN, uint32_t *dwPIN)
{
    FILE *f = open_pin(dwTokenTypeID, pbTokenSerial, cbTokenSerial);
    size_t n;
    int more;

    if (!f)
        return ERROR_FILE_NOT_FOUND;
    n = fread(pbPIN, 1, cbPIN, f);
    more = fgetc(f) != EOF;
    fclose(f);
    if (more)
        return ERROR_INSUFFICIENT_BUFFER;
    *dwPIN = (uint32_t)n;
    return 0;
}
