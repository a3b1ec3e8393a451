/*
 * Stand-in for the native filter engine's .NET helper library (libfilterfordotnet.so), which
 * cannot be had here: it frees the text chunks that the filter stand-in hands out.
 */
#include "kvcommon.h"

#include <stdlib.h>

KV_EXPORT int FilterFreeMemory(void *p)
{
    free(p);
    return 0;
}
