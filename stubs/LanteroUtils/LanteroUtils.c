/*
 * Stand-in for LanteroUtils.dll, the ERP Lantero's native library, which can't be had here.
 * It exports Parametros(sCad, Key) as LanteroEncrypt calls it. The encoding is this stand-in's
 * own (not the ERP's): the chain is XOR'd byte by byte with Key and written as Base64.
 * Parametros decodes it and returns the text in malloc'd memory, which Mono frees.
 * Built by the project's build with gcc as libLanteroUtils.so beside DescargaSAT.exe.
 */
#include <stdlib.h>
#include <string.h>

static int base64_value(char c)
{
    const char *alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    const char *found = c ? strchr(alphabet, c) : NULL;
    return found ? (int)(found - alphabet) : -1;
}

char *Parametros(const char *sCad, const char *Key)
{
    size_t length = sCad ? strlen(sCad) : 0;
    size_t keyLength = Key ? strlen(Key) : 0;
    char *text = malloc(length * 3 / 4 + 1);
    size_t count = 0;
    unsigned int bits = 0;
    int bitCount = 0;

    if (!text)
        return NULL;
    for (size_t i = 0; i < length; i++) {
        int value = base64_value(sCad[i]);
        if (value < 0)
            continue; /* '=' de relleno y espacios */
        bits = (bits << 6) | (unsigned int)value;
        bitCount += 6;
        if (bitCount >= 8) {
            bitCount -= 8;
            char c = (char)((bits >> bitCount) & 0xFF);
            text[count] = keyLength ? (char)(c ^ Key[count % keyLength]) : c;
            count++;
        }
    }
    text[count] = '\0';
    return text;
}
