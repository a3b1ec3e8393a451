/*
 * Stand-in for the one Windows kernel32 function that src/Filter.cs calls,
 * GetPrivateProfileString, which cannot be had here. It reads an INI file written in UTF-8
 * ([section] lines, key=value lines, ; comments); strings and the result buffer are UTF-16.
 */
#include "kvcommon.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (*s == ' ' || *s == '\t')
        s++;
    while (end > s && strchr(" \t\r\n", end[-1]))
        *--end = 0;
    return s;
}

KV_EXPORT unsigned int GetPrivateProfileString(const uint16_t *app, const uint16_t *key, const uint16_t *def,
                                               uint16_t *ret, unsigned int size, const uint16_t *file)
{
    char *appName = kv_utf16_to_utf8(app), *keyName = kv_utf16_to_utf8(key), *path = kv_utf16_to_utf8(file);
    char *value = kv_utf16_to_utf8(def), line[4096];
    FILE *f = fopen(path, "r");
    int inSection = 0;
    unsigned int count;
    Buf wide = {0};
    while (f && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == ';' || *s == 0)
            continue;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close)
                *close = 0;
            inSection = strcasecmp(trim(s + 1), appName) == 0;
        } else if (inSection && (eq = strchr(s, '=')) != NULL) {
            *eq = 0;
            if (strcasecmp(trim(s), keyName) == 0) {
                free(value);
                value = strdup(trim(eq + 1));
                break;
            }
        }
    }
    if (f)
        fclose(f);
    kv_utf8_to_utf16(&wide, (unsigned char *)value, strlen(value), 0);
    count = (unsigned int)(wide.n / 2);
    if (size == 0)
        count = 0;
    else if (count > size - 1)
        count = size - 1;
    if (size > 0) {
        memcpy(ret, wide.p, count * 2);
        ret[count] = 0;
    }
    free(wide.p); free(appName); free(keyName); free(path); free(value);
    return count;
}
