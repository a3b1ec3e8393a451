/*
 * Stand-in for the native document-filter engine (libkvfilter.so), which cannot be had here. It
 * fills the interface table that src/Filter.cs reads and computes every answer from its input:
 * format detection, text of plain text and of six XML formats, Office 2003 XML summary
 * properties, the XMP packet, and the engine options.
 */
#define _GNU_SOURCE
#include "kvcommon.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

#define KVFLTINTERFACE_REVISION 6
#define KVFLT_SETOOPSRCFILE 0
#define KVFLT_SETTEMPDIRECTORY 2
#define KVFLT_SETXMLCONFIGINFO 3
#define KVFLT_SETSRCPASSWORD 4
#define KVFLT_LOGICALPDF 5
#define KVFLT_FILTERLOGICALORDER 17
#define CHUNK_SIZE 1024

/* XMLConfigInfo (src/API/Filter/FilterTypes.cs) */
typedef struct {
    int eKVFormat;
    char *szRoot, *szInMetaElement, *szExMetaElement, *szInContentElement, *szExContentElement, *szInAttribute;
} XMLConfigInfo;

/* KVFilterOutput, KVSummaryInfoEx, KVSumInfoElemEx, KVXmpInfo (src/API/Filter/NativeRecords.cs)
   and the packed records of src/API/Filter/FilterIfc.cs */
typedef struct {
    char *pcText;
    int cbText;
} KVFilterOutput;

typedef struct {
    int isValid;
    int type;
    void *data;
    char *pcType;
} KVSumInfoElemEx;

typedef struct {
    int nElem;
    KVSumInfoElemEx *pElem;
} KVSummaryInfoEx;

typedef struct __attribute__((packed)) {
    char *pcString;
    int32_t cbSize;
} KV_I18NSTR;

typedef struct __attribute__((packed)) {
    KV_I18NSTR usXPathToElement;
    KV_I18NSTR usValue;
} KVXmpInfoElem;

typedef struct {
    KV_I18NSTR usXpacketData;
    int encoding;
    int bIsLittleEndian;
    int nNoOfElements;
    KVXmpInfoElem *pXmpInfoElems;
} KVXmpInfo;

/* An open input: all its bytes, and the text still to hand out. */
typedef struct StreamCtx {
    struct StreamCtx *next;
    unsigned char *data;
    size_t len;
    Buf out;
    size_t outPos;
    int started;
} StreamCtx;

typedef struct {
    char *dir;
    int charset;
    unsigned int flags;
    int lastError;
    StreamCtx *streams;
    XMLConfigInfo xml[DocFormat_Count];
    char *password, *oopSrcFile, *tempDir;
    int options[KVFLT_FILTERLOGICALORDER + 1];
    int64_t timeout;
    signed char replacement;
    int srcCharset;
} FilterCtx;

static char *dup_or_null(const char *s)
{
    return s ? strdup(s) : NULL;
}

static void free_xml_config(XMLConfigInfo *x)
{
    free(x->szRoot); free(x->szInMetaElement); free(x->szExMetaElement);
    free(x->szInContentElement); free(x->szExContentElement); free(x->szInAttribute);
    memset(x, 0, sizeof *x);
}

static void *fpInit(void *allocator, void *dynLink, const char *dir, int charset, unsigned int flags)
{
    FilterCtx *c = calloc(1, sizeof *c);
    c->dir = dup_or_null(dir);
    c->charset = charset == KVCS_UNKNOWN ? KVCS_UTF8 : charset;
    c->flags = flags;
    return c;
}

static void free_stream(StreamCtx *s)
{
    free(s->data);
    free(s->out.p);
    free(s);
}

static void fpShutdown(FilterCtx *c)
{
    int i;
    while (c->streams) {
        StreamCtx *next = c->streams->next;
        free_stream(c->streams);
        c->streams = next;
    }
    for (i = 0; i < DocFormat_Count; i++)
        free_xml_config(&c->xml[i]);
    free(c->dir); free(c->password); free(c->oopSrcFile); free(c->tempDir);
    free(c);
}

static StreamCtx *fpOpenStream(FilterCtx *c, const KVInputStream *in)
{
    StreamCtx *s = calloc(1, sizeof *s);
    if (!kv_read_input(NULL, in, &s->data, &s->len)) {
        free(s);
        c->lastError = KVERR_badInputStream;
        return NULL;
    }
    s->next = c->streams;
    c->streams = s;
    return s;
}

static int fpCloseStream(FilterCtx *c, StreamCtx *s)
{
    StreamCtx **p;
    for (p = &c->streams; *p; p = &(*p)->next) {
        if (*p == s) {
            *p = s->next;
            free_stream(s);
            return 1;
        }
    }
    return 0;
}

/* Collects XML character data, leaving out the content of the excluded elements. */
typedef struct {
    Buf *out;
    const char *exclude;
    int depth, skip;
} TextWalk;

static int in_list(const char *list, const char *name, size_t len)
{
    while (list && *list) {
        size_t n;
        while (*list == ' ' || *list == ',')
            list++;
        n = strcspn(list, ",");
        while (n > 0 && list[n - 1] == ' ')
            n--;
        if (n == len && n > 0 && memcmp(list, name, n) == 0)
            return 1;
        list += strcspn(list, ",");
    }
    return 0;
}

static void text_start(void *u, const char *name, size_t len, int selfClose)
{
    TextWalk *w = u;
    if (selfClose)
        return;
    w->depth++;
    if (w->skip < 0 && in_list(w->exclude, name, len))
        w->skip = w->depth;
}

static void text_end(void *u)
{
    TextWalk *w = u;
    if (w->depth == w->skip)
        w->skip = -1;
    w->depth--;
}

static void text_text(void *u, const char *s, size_t len, int raw)
{
    TextWalk *w = u;
    if (w->skip >= 0)
        return;
    if (raw)
        buf_add(w->out, s, len);
    else
        kv_decode_text(w->out, s, len);
}

/* The text of the data in the context's charset; 0 when its format cannot be filtered. */
static int make_text(FilterCtx *c, const unsigned char *d, size_t n, Buf *out)
{
    DocFormatInfo info;
    Buf utf8 = {0};
    kv_detect(d, n, &info);
    if (!kv_can_filter(info.eFormat)) {
        c->lastError = KVERR_FormatNotSupported;
        return 0;
    }
    buf_add(&utf8, "", 0);
    if (info.eFormat == Text_Fmt) {
        buf_add(&utf8, d, n);
    } else {
        static const XmlHandler handler = { text_start, text_end, text_text };
        TextWalk w = { &utf8, c->xml[info.eFormat].szExContentElement, 0, -1 };
        kv_xml_walk((const char *)d, n, &handler, &w);
    }
    if (c->charset == KVCS_UNICODE || c->charset == KVCS_UTF16) {
        kv_utf8_to_utf16(out, utf8.p, utf8.n, 0);
        free(utf8.p);
    } else {
        *out = utf8;
    }
    return 1;
}

static int get_doc_info(const char *path, const KVInputStream *in, DocFormatInfo *info)
{
    unsigned char *d = NULL;
    size_t n = 0;
    int ok = kv_read_input(path, in, &d, &n) && kv_detect(d, n, info);
    if (!d)
        kv_detect(NULL, 0, info);
    free(d);
    return ok;
}

static int fpCanFilterFile(FilterCtx *c, const char *path)
{
    DocFormatInfo info;
    return get_doc_info(path, NULL, &info) && kv_can_filter(info.eFormat) ? KVERR_Success : KVERR_FormatNotSupported;
}

static int fpCanFilterStream(FilterCtx *c, StreamCtx *s)
{
    DocFormatInfo info;
    return kv_detect(s->data, s->len, &info) && kv_can_filter(info.eFormat) ? KVERR_Success : KVERR_FormatNotSupported;
}

static int fpFilterStream(FilterCtx *c, StreamCtx *s, KVFilterOutput *out, void *summary)
{
    size_t left;
    out->pcText = NULL;
    out->cbText = 0;
    if (!s->started) {
        if (!make_text(c, s->data, s->len, &s->out))
            return KVERR_General;
        s->started = 1;
        s->outPos = 0;
    }
    left = s->out.n - s->outPos;
    if (left == 0) {
        /* The end: the next call starts the text again. */
        free(s->out.p);
        memset(&s->out, 0, sizeof s->out);
        s->started = 0;
        return KVERR_Success;
    }
    out->cbText = left > CHUNK_SIZE ? CHUNK_SIZE : (int)left;
    out->pcText = malloc(out->cbText);
    memcpy(out->pcText, s->out.p + s->outPos, out->cbText);
    s->outPos += out->cbText;
    return KVERR_Success;
}

static int fpFilterFile(FilterCtx *c, const char *inFile, const char *outFile, void *summary)
{
    unsigned char *d;
    size_t n;
    Buf text = {0};
    FILE *f;
    int ok;
    if (!kv_read_input(inFile, NULL, &d, &n)) {
        c->lastError = KVERR_badInputStream;
        return KVERR_General;
    }
    ok = make_text(c, d, n, &text);
    free(d);
    if (!ok)
        return KVERR_General;
    f = outFile ? fopen(outFile, "wb") : NULL;
    ok = f && fwrite(text.p, 1, text.n, f) == text.n;
    if (f && fclose(f) != 0)
        ok = 0;
    free(text.p);
    if (!ok) {
        c->lastError = KVERR_badOutputType;
        return KVERR_General;
    }
    return KVERR_Success;
}

/* The OLE summary property set, index = property id - 1. */
static const char *const summary_names[19] = {
    "Codepage", "Title", "Subject", "Author", "Keywords", "Comments", "Template", "LastAuthor",
    "RevNumber", "EditTime", "LastPrinted", "Created", "LastSaved", "PageCount", "WordCount",
    "CharCount", "Thumbnail", "AppName", "Security",
};

/* Office 2003 XML properties: tag, index in the set, type (1 string, 2 int, 3 time;
   minutes marks a duration in minutes). */
static const struct { const char *tag; int index, type, minutes; } summary_props[] = {
    { "Title", 1, 1, 0 }, { "Subject", 2, 1, 0 }, { "Author", 3, 1, 0 }, { "Keywords", 4, 1, 0 },
    { "Description", 5, 1, 0 }, { "LastAuthor", 7, 1, 0 }, { "Revision", 8, 1, 0 },
    { "TotalTime", 9, 3, 1 }, { "Created", 11, 3, 0 }, { "LastSaved", 12, 3, 0 },
    { "Pages", 13, 2, 0 }, { "Words", 14, 2, 0 }, { "Characters", 15, 2, 0 },
};

static int get_summary(FilterCtx *c, const char *path, const KVInputStream *in, KVSummaryInfoEx *info)
{
    unsigned char *d;
    size_t n, i;
    const char *start, *end;
    info->nElem = 0;
    info->pElem = NULL;
    if (!kv_read_input(path, in, &d, &n)) {
        c->lastError = KVERR_badInputStream;
        return KVERR_General;
    }
    start = memmem(d, n, "<o:DocumentProperties", 21);
    end = start ? memmem(start, n - (start - (char *)d), "</o:DocumentProperties>", 23) : NULL;
    if (end) {
        info->nElem = 19;
        info->pElem = calloc(19, sizeof(KVSumInfoElemEx));
        for (i = 0; i < 19; i++)
            info->pElem[i].pcType = strdup(summary_names[i]);
        for (i = 0; i < sizeof summary_props / sizeof summary_props[0]; i++) {
            char open[64], close[64];
            const char *v, *e;
            KVSumInfoElemEx *el = &info->pElem[summary_props[i].index];
            Buf text = {0};
            snprintf(open, sizeof open, "<o:%s>", summary_props[i].tag);
            snprintf(close, sizeof close, "</o:%s>", summary_props[i].tag);
            v = memmem(start, end - start, open, strlen(open));
            e = v ? memmem(v, end - v, close, strlen(close)) : NULL;
            if (!e)
                continue;
            v += strlen(open);
            buf_add(&text, "", 0);
            kv_decode_text(&text, v, e - v);
            el->isValid = 1;
            el->type = summary_props[i].type;
            if (el->type == 1) {
                if (c->charset == KVCS_UNICODE || c->charset == KVCS_UTF16) {
                    Buf wide = {0};
                    kv_utf8_to_utf16(&wide, text.p, text.n, 0);
                    buf_add(&wide, "\0", 2);
                    el->data = wide.p;
                    free(text.p);
                } else {
                    el->data = text.p;
                }
                continue;
            }
            if (el->type == 2) {
                el->data = (void *)(intptr_t)atol((char *)text.p);
            } else {
                int64_t *value = malloc(sizeof *value);
                struct tm tm = {0};
                if (summary_props[i].minutes) {
                    *value = atoll((char *)text.p) * 600000000LL;
                } else {
                    sscanf((char *)text.p, "%d-%d-%dT%d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min, &tm.tm_sec);
                    tm.tm_year -= 1900;
                    tm.tm_mon -= 1;
                    *value = kv_filetime(timegm(&tm));
                }
                el->data = value;
            }
            free(text.p);
        }
    }
    free(d);
    return KVERR_Success;
}

static int fpGetOLESummaryInfo(FilterCtx *c, const KVInputStream *in, KVSummaryInfoEx *info)
{
    return get_summary(c, NULL, in, info);
}

static int fpGetOLESummaryInfoFile(FilterCtx *c, const char *path, KVSummaryInfoEx *info)
{
    return get_summary(c, path, NULL, info);
}

static int fpFreeOLESummaryInfo(FilterCtx *c, KVSummaryInfoEx *info)
{
    int i;
    for (i = 0; i < info->nElem; i++) {
        if (info->pElem[i].type == 1 || info->pElem[i].type == 3)
            free(info->pElem[i].data);
        free(info->pElem[i].pcType);
    }
    free(info->pElem);
    return 1;
}

/* Collects the XMP elements that hold only text, with their paths. */
#define XMP_MAX_DEPTH 64
typedef struct {
    const char *names[XMP_MAX_DEPTH];
    size_t lens[XMP_MAX_DEPTH];
    int hasChild[XMP_MAX_DEPTH];
    int depth;
    Buf text;
    Buf elems;
} XmpWalk;

static void xmp_start(void *u, const char *name, size_t len, int selfClose)
{
    XmpWalk *w = u;
    if (w->depth > 0)
        w->hasChild[w->depth - 1] = 1;
    if (selfClose || w->depth >= XMP_MAX_DEPTH)
        return;
    w->names[w->depth] = name;
    w->lens[w->depth] = len;
    w->hasChild[w->depth] = 0;
    w->depth++;
    w->text.n = 0;
}

static void xmp_end(void *u)
{
    XmpWalk *w = u;
    size_t i, blank = 1;
    if (w->depth == 0)
        return;
    w->depth--;
    for (i = 0; i < w->text.n; i++)
        blank = blank && strchr(" \t\r\n", w->text.p[i]);
    if (!w->hasChild[w->depth] && !blank) {
        KVXmpInfoElem el;
        Buf path = {0};
        int d;
        for (d = 0; d <= w->depth; d++) {
            buf_add(&path, "/", 1);
            buf_add(&path, w->names[d], w->lens[d]);
        }
        el.usXPathToElement.pcString = (char *)path.p;
        el.usXPathToElement.cbSize = (int32_t)path.n;
        el.usValue.pcString = malloc(w->text.n);
        memcpy(el.usValue.pcString, w->text.p, w->text.n);
        el.usValue.cbSize = (int32_t)w->text.n;
        buf_add(&w->elems, &el, sizeof el);
    }
    w->text.n = 0;
}

static void xmp_text(void *u, const char *s, size_t len, int raw)
{
    XmpWalk *w = u;
    if (raw)
        buf_add(&w->text, s, len);
    else
        kv_decode_text(&w->text, s, len);
}

static int get_xmp(FilterCtx *c, const char *path, const KVInputStream *in, KVXmpInfo *info)
{
    unsigned char *d;
    size_t n;
    const char *begin, *endMark, *end;
    memset(info, 0, sizeof *info);
    info->encoding = KVCS_UTF8;
    info->bIsLittleEndian = 1;
    if (!kv_read_input(path, in, &d, &n)) {
        c->lastError = KVERR_badInputStream;
        return KVERR_General;
    }
    begin = memmem(d, n, "<?xpacket begin", 15);
    endMark = begin ? memmem(begin, n - (begin - (char *)d), "<?xpacket end", 13) : NULL;
    end = endMark ? memmem(endMark, n - (endMark - (char *)d), "?>", 2) : NULL;
    if (end) {
        static const XmlHandler handler = { xmp_start, xmp_end, xmp_text };
        XmpWalk w;
        size_t len = end + 2 - begin;
        memset(&w, 0, sizeof w);
        info->usXpacketData.pcString = malloc(len);
        memcpy(info->usXpacketData.pcString, begin, len);
        info->usXpacketData.cbSize = (int32_t)len;
        kv_xml_walk(begin, len, &handler, &w);
        info->nNoOfElements = (int)(w.elems.n / sizeof(KVXmpInfoElem));
        info->pXmpInfoElems = (KVXmpInfoElem *)w.elems.p;
        free(w.text.p);
    }
    free(d);
    return KVERR_Success;
}

static int fpGetXmpInfo(FilterCtx *c, const KVInputStream *in, KVXmpInfo *info, unsigned int option)
{
    return get_xmp(c, NULL, in, info);
}

static int fpGetXmpInfoFile(FilterCtx *c, const char *path, KVXmpInfo *info, unsigned int option)
{
    return get_xmp(c, path, NULL, info);
}

static int fpFreeXmpInfo(FilterCtx *c, KVXmpInfo *info)
{
    int i;
    for (i = 0; i < info->nNoOfElements; i++) {
        free(info->pXmpInfoElems[i].usXPathToElement.pcString);
        free(info->pXmpInfoElems[i].usValue.pcString);
    }
    free(info->pXmpInfoElems);
    free(info->usXpacketData.pcString);
    return 1;
}

static int fpGetTrgCharSet(FilterCtx *c)
{
    return c->charset;
}

static int fpSetTimeout(FilterCtx *c, int64_t timeout)
{
    c->timeout = timeout;
    return 1;
}

static int fpSetSrcCharSet(FilterCtx *c, int charset)
{
    if (charset < KVCS_UNKNOWN || charset > KVCS_UTF16)
        return 0;
    c->srcCharset = charset;
    return 1;
}

static int fpSetReplacementChar(FilterCtx *c, signed char ch)
{
    c->replacement = ch;
    return 1;
}

static int fpGetDocInfoStream(FilterCtx *c, const KVInputStream *in, DocFormatInfo *info)
{
    return get_doc_info(NULL, in, info);
}

static int fpGetDocInfoFile(FilterCtx *c, const char *path, DocFormatInfo *info)
{
    return get_doc_info(path, NULL, info);
}

static int fpGetKvErrorCodeEx(FilterCtx *c)
{
    return c->lastError;
}

static int fpFilterConfig(FilterCtx *c, int type, int value, void *p)
{
    struct stat st;
    switch (type) {
    case KVFLT_SETOOPSRCFILE:
        if (!p)
            return 0;
        free(c->oopSrcFile);
        c->oopSrcFile = strdup(p);
        return 1;
    case KVFLT_SETTEMPDIRECTORY:
        if (!p || stat(p, &st) != 0 || !S_ISDIR(st.st_mode))
            return 0;
        free(c->tempDir);
        c->tempDir = strdup(p);
        return 1;
    case KVFLT_SETXMLCONFIGINFO: {
        const XMLConfigInfo *x = p;
        XMLConfigInfo *kept;
        if (!x || x->eKVFormat < 0 || x->eKVFormat >= DocFormat_Count)
            return 0;
        kept = &c->xml[x->eKVFormat];
        free_xml_config(kept);
        kept->eKVFormat = x->eKVFormat;
        kept->szRoot = dup_or_null(x->szRoot);
        kept->szInMetaElement = dup_or_null(x->szInMetaElement);
        kept->szExMetaElement = dup_or_null(x->szExMetaElement);
        kept->szInContentElement = dup_or_null(x->szInContentElement);
        kept->szExContentElement = dup_or_null(x->szExContentElement);
        kept->szInAttribute = dup_or_null(x->szInAttribute);
        return 1;
    }
    case KVFLT_SETSRCPASSWORD:
        free(c->password);
        c->password = dup_or_null(p);
        return 1;
    case KVFLT_LOGICALPDF:
        if (value < 0 || value > 3)
            return 0;
        c->options[type] = value;
        return 1;
    case 6: case 7: case 8: case 9: case 10: case 11: case 12: case 13: case 15: case 16: case 17:
        if (value != 0 && value != 1)
            return 0;
        c->options[type] = value;
        return 1;
    default:
        return 0;
    }
}

static int fpRefreshFilterKVOOP(FilterCtx *c)
{
    return KVERR_Success;
}

/* The interface table, slot for slot as KVFltInterfaceEx in src/Filter.cs; the placeholders
   stay NULL. */
typedef struct {
    void *fpInit, *fpShutdown, *fpOpenStream, *fpOpenStreamEx2, *fpCloseStream, *fpCanFilterCharMap,
        *fpCanFilterFile, *fpCanFilterStream, *fpFilterStream, *fpFilterFile, *fpAutoRecFile,
        *fpAutoRecStream, *fpGetOLESummaryInfo, *fpGetOLESummaryInfoFile, *fpFreeOLESummaryInfo,
        *fpGetTrgCharSet, *fpSetTimeout, *fpSetSrcCharSet, *fpSetReplacementChar,
        *fpGetDocInfoStream, *fpGetDocInfoFile, *fpIsArchiveFile, *fpIsArchiveFileSupported,
        *fpOpenArchiveFile, *fpGetNumFilesInArchiveFile, *fpGetArchiveFileInfo,
        *fpExtractArchiveFile, *fpCloseArchiveFile, *fpFileToInputStreamCreate,
        *fpFileToInputStreamFree, *fpCanFilterAsContainer, *fpOpenContainerStream,
        *fpCloseContainerStream, *fpGetNumFilesInContainer, *fpGetContainerSubFileInfo,
        *fpSetExtractionPath, *fpSetExtractionOverwrite, *fpExtractContainerSubFile,
        *fpGetContainerContent, *fpGetKvErrorCodeEx, *fpFilterConfig, *fpGetSubFileMetadata,
        *fpFreeSubFileMetadata, *fpRefreshFilterKVOOP, *fpGetXmpInfo, *fpGetXmpInfoFile,
        *fpFreeXmpInfo, *fpFilterVirtualFile, *fpIsVirtualFile, *fpGetDocInfoVirtualFile,
        *fpOpenVirtualStream, *fpCloseVirtualStream, *fpSetExtractionTimeout;
} KVFltInterfaceEx;

KV_EXPORT int KV_GetFilterInterfaceEx(KVFltInterfaceEx *t, int revision)
{
    if (revision != KVFLTINTERFACE_REVISION)
        return KVERR_Api_Usage_Error;
    memset(t, 0, sizeof *t);
    t->fpInit = fpInit;
    t->fpShutdown = fpShutdown;
    t->fpOpenStream = fpOpenStream;
    t->fpCloseStream = fpCloseStream;
    t->fpCanFilterFile = fpCanFilterFile;
    t->fpCanFilterStream = fpCanFilterStream;
    t->fpFilterStream = fpFilterStream;
    t->fpFilterFile = fpFilterFile;
    t->fpGetOLESummaryInfo = fpGetOLESummaryInfo;
    t->fpGetOLESummaryInfoFile = fpGetOLESummaryInfoFile;
    t->fpFreeOLESummaryInfo = fpFreeOLESummaryInfo;
    t->fpGetTrgCharSet = fpGetTrgCharSet;
    t->fpSetTimeout = fpSetTimeout;
    t->fpSetSrcCharSet = fpSetSrcCharSet;
    t->fpSetReplacementChar = fpSetReplacementChar;
    t->fpGetDocInfoStream = fpGetDocInfoStream;
    t->fpGetDocInfoFile = fpGetDocInfoFile;
    t->fpGetKvErrorCodeEx = fpGetKvErrorCodeEx;
    t->fpFilterConfig = fpFilterConfig;
    t->fpRefreshFilterKVOOP = fpRefreshFilterKVOOP;
    t->fpGetXmpInfo = fpGetXmpInfo;
    t->fpGetXmpInfoFile = fpGetXmpInfoFile;
    t->fpFreeXmpInfo = fpFreeXmpInfo;
    return KVERR_Success;
}
