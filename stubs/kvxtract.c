/*
 * Stand-in for the native extraction library (libkvxtract.so), which cannot be had here. It
 * fills the interface record that src/API/Filter/Extract.cs reads and opens documents through
 * it: a ustar archive is a container whose regular files and directories are its subfiles, any
 * other input a container with none. Answers are computed from the archive's headers and bytes.
 */
#define _GNU_SOURCE
#include "kvcommon.h"

#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define KV_EXTRACT_VERSION 10220
#define MAX_DOCS 256

/* KVMetadataType (src/API/Filter/FilterTypes.cs) */
enum { KVMetadata_Unknown = 0, KVMetadata_Bool, KVMetadata_Int4, KVMetadata_DateTime, KVMetadata_String };

/* KVStructHeader (src/API/Filter/FilterIfc.cs) and the records of src/API/Filter/NativeRecords.cs */
typedef struct __attribute__((packed)) {
    uint16_t version;
    uint16_t size;
    uint32_t reserved;
    void *internal_reserved;
} KVStructHeader;

typedef struct {
    int keytype;
    char *keyobj_skey;
} KVCredentialComponent;

typedef struct {
    int itemCount;
    KVCredentialComponent **items;
} KVCredential;

typedef struct {
    char *extractDir;
    int openFlag;
    KVCredential *cred;
    KVInputStream *stream;
    char *filePath;
} KVOpenFileArg;

typedef struct {
    int numSubFiles;
    int docFormat;
    int infoFlag;
} KVMainFileInfoRec;

typedef struct {
    char *subFileName;
    int subFileType;
    int64_t subFileSize;
    int infoFlag;
    int charset;
    int isMSBLSB;
    int64_t fileTime;
    int parentIndex;
    int childCount;
    int *childArray;
} KVSubFileInfoRec;

typedef struct {
    int index;
    char *filePath;
    char *extractDir;
    int extractionFlag;
    int srcCharset;
    int trgCharset;
    int isMSBLSB;
    KVOutputStream *stream;
} KVExtractSubFileArgRec;

typedef struct {
    char *fileName;
    char *filePath;
    int infoFlag;
    DocFormatInfo docInfo;
} KVSubFileExtractInfoRec;

typedef struct {
    int type; /* 0 integer, 1 string */
    union {
        char *sname;
        int iname;
    } u;
} KVMetaName;

typedef struct {
    int index;
    int metaNameCount;
    KVMetaName **metaNameArray;
    int srcCharset;
    int trgCharset;
    int isMSBLSB;
} KVGetSubFileMetaArgRec;

typedef struct {
    int dataID;
    char *strType;
    int dataType;
    int isDataValid;
    int dataSize;
    void *data;
} KVMetadataElem;

typedef struct {
    int infoFlag;
    int nElem;
    KVMetadataElem **ppElem;
} KVSubFileMetaDataRec;

/* One archive entry. */
typedef struct {
    char name[257];
    char uname[33];
    size_t offset;
    int64_t size, mtime;
    int mode, isDir, parent;
} Entry;

typedef struct {
    unsigned char *data;
    size_t len;
    DocFormatInfo info;
    Entry *entries;
    int count;
    char *extractDir;
} Doc;

/* Handles are 1 + the slot index, so they survive the 32-bit forms of Filter's calls. */
static Doc *docs[MAX_DOCS];
static pthread_mutex_t docs_lock = PTHREAD_MUTEX_INITIALIZER;

static Doc *find_doc(void *file)
{
    intptr_t h = (intptr_t)file;
    Doc *d;
    pthread_mutex_lock(&docs_lock);
    d = h >= 1 && h <= MAX_DOCS ? docs[h - 1] : NULL;
    pthread_mutex_unlock(&docs_lock);
    return d;
}

static int64_t octal(const unsigned char *p, size_t n)
{
    int64_t v = 0;
    size_t i = 0;
    while (i < n && p[i] == ' ')
        i++;
    for (; i < n && p[i] >= '0' && p[i] <= '7'; i++)
        v = v * 8 + (p[i] - '0');
    return v;
}

static void parse_tar(Doc *doc)
{
    size_t pos = 0;
    int i, j;
    while (pos + 512 <= doc->len && doc->data[pos] != 0) {
        const unsigned char *h = doc->data + pos;
        int64_t size = octal(h + 124, 12);
        char type = (char)h[156];
        if ((type == '0' || type == 0 || type == '5') && pos + 512 + (size_t)size <= doc->len) {
            Entry *e;
            size_t n;
            doc->entries = realloc(doc->entries, (doc->count + 1) * sizeof *e);
            e = &doc->entries[doc->count++];
            memset(e, 0, sizeof *e);
            snprintf(e->name, sizeof e->name, "%.155s%s%.100s", (const char *)h + 345, h[345] ? "/" : "", (const char *)h);
            n = strlen(e->name);
            while (n > 0 && e->name[n - 1] == '/')
                e->name[--n] = 0;
            snprintf(e->uname, sizeof e->uname, "%.32s", (const char *)h + 265);
            e->isDir = type == '5';
            e->offset = pos + 512;
            e->size = e->isDir ? 0 : size;
            e->mtime = octal(h + 136, 12);
            e->mode = (int)octal(h + 100, 8);
        }
        pos += 512 + (size_t)((size + 511) / 512) * 512;
    }
    for (i = 0; i < doc->count; i++) {
        const char *slash = strrchr(doc->entries[i].name, '/');
        size_t n = slash ? (size_t)(slash - doc->entries[i].name) : 0;
        doc->entries[i].parent = -1;
        for (j = 0; slash && j < doc->count; j++) {
            if (doc->entries[j].isDir && strlen(doc->entries[j].name) == n && memcmp(doc->entries[j].name, doc->entries[i].name, n) == 0)
                doc->entries[i].parent = j;
        }
    }
}

static void free_doc(Doc *doc)
{
    free(doc->data);
    free(doc->entries);
    free(doc->extractDir);
    free(doc);
}

/* Records handed out carry a hidden kind in front, so that fpFreeStruct knows what hangs off them. */
enum { REC_MAIN, REC_SUB, REC_EXTRACT, REC_META };
typedef struct {
    int kind;
    int64_t align;
} RecHead;

static void *new_record(int kind, size_t size)
{
    RecHead *h = calloc(1, sizeof *h + size);
    h->kind = kind;
    return h + 1;
}

static int fpOpenFile(void *ctx, const KVOpenFileArg *arg, void **ppFile)
{
    Doc *doc;
    int i, slot = -1;
    *ppFile = NULL;
    if (!arg)
        return KVERR_Api_Usage_Error;
    for (i = 0; arg->cred && i < arg->cred->itemCount; i++) {
        const KVCredentialComponent *c = arg->cred->items[i];
        if (!c || c->keytype < 0 || c->keytype > 2 || !c->keyobj_skey)
            return KVERR_Api_Usage_Error;
    }
    doc = calloc(1, sizeof *doc);
    if (!kv_read_input(arg->filePath, arg->stream, &doc->data, &doc->len)) {
        free(doc);
        return KVERR_badInputStream;
    }
    kv_detect(doc->data, doc->len, &doc->info);
    if (doc->info.eFormat == TAR_Fmt)
        parse_tar(doc);
    doc->extractDir = arg->extractDir ? strdup(arg->extractDir) : NULL;
    pthread_mutex_lock(&docs_lock);
    for (i = 0; i < MAX_DOCS && slot < 0; i++) {
        if (!docs[i]) {
            docs[i] = doc;
            slot = i;
        }
    }
    pthread_mutex_unlock(&docs_lock);
    if (slot < 0) {
        free_doc(doc);
        return KVERR_Unknown_Error;
    }
    *ppFile = (void *)(intptr_t)(slot + 1);
    return KVERR_Success;
}

static int fpCloseFile(void *file)
{
    Doc *doc = find_doc(file);
    if (!doc)
        return KVERR_Api_Usage_Error;
    pthread_mutex_lock(&docs_lock);
    docs[(intptr_t)file - 1] = NULL;
    pthread_mutex_unlock(&docs_lock);
    free_doc(doc);
    return KVERR_Success;
}

static int fpGetMainFileInfo(void *file, void **out)
{
    Doc *doc = find_doc(file);
    KVMainFileInfoRec *rec;
    if (!doc)
        return KVERR_Api_Usage_Error;
    rec = new_record(REC_MAIN, sizeof *rec);
    rec->numSubFiles = doc->count;
    rec->docFormat = doc->info.eFormat;
    *out = rec;
    return KVERR_Success;
}

/* The entry at index, or NULL when the document or the index is unknown. */
static Entry *find_entry(void *file, int index, Doc **doc)
{
    *doc = find_doc(file);
    return *doc && index >= 0 && index < (*doc)->count ? &(*doc)->entries[index] : NULL;
}

static int fpGetSubFileInfo(void *file, int index, void **out)
{
    Doc *doc;
    Entry *e = find_entry(file, index, &doc);
    KVSubFileInfoRec *rec;
    DocFormatInfo info;
    int i;
    if (!e)
        return KVERR_Api_Usage_Error;
    rec = new_record(REC_SUB, sizeof *rec);
    kv_detect(doc->data + e->offset, (size_t)e->size, &info);
    rec->subFileName = strdup(e->name);
    rec->subFileType = info.eFormat;
    rec->subFileSize = e->size;
    rec->fileTime = kv_filetime(e->mtime);
    rec->parentIndex = e->parent;
    rec->childArray = malloc(doc->count * sizeof(int));
    for (i = 0; i < doc->count; i++) {
        if (doc->entries[i].parent == index)
            rec->childArray[rec->childCount++] = i;
    }
    *out = rec;
    return KVERR_Success;
}

static int write_file(const char *path, const unsigned char *data, size_t n)
{
    FILE *f = fopen(path, "wb");
    int ok = f && fwrite(data, 1, n, f) == n;
    if (f && fclose(f) != 0)
        ok = 0;
    return ok;
}

static int fpExtractSubFile(void *file, const KVExtractSubFileArgRec *arg, void **out)
{
    Doc *doc;
    Entry *e = find_entry(file, arg->index, &doc);
    const unsigned char *data;
    char *path = NULL;
    KVSubFileExtractInfoRec *rec;
    if (!e || e->isDir)
        return KVERR_Api_Usage_Error;
    data = doc->data + e->offset;
    if (arg->stream) {
        const KVOutputStream *s = arg->stream;
        int64_t done = 0;
        if (s->fpOpen && !s->fpOpen(s->key))
            return KVERR_badOutputType;
        while (done < e->size) {
            int part = e->size - done > 65536 ? 65536 : (int)(e->size - done);
            if (s->fpWrite(s->key, data + done, part) != part)
                break;
            done += part;
        }
        if (s->fpClose)
            s->fpClose(s->key);
        if (done < e->size)
            return KVERR_badOutputType;
    } else {
        const char *dir = arg->extractDir ? arg->extractDir : doc->extractDir;
        if (arg->filePath) {
            path = strdup(arg->filePath);
        } else if (dir) {
            char *p;
            if (asprintf(&path, "%s/%s", dir, e->name) < 0)
                return KVERR_Unknown_Error;
            for (p = strchr(path + strlen(dir) + 1, '/'); p; p = strchr(p + 1, '/')) {
                *p = 0;
                mkdir(path, 0777);
                *p = '/';
            }
        } else {
            return KVERR_Api_Usage_Error;
        }
        if (!write_file(path, data, (size_t)e->size)) {
            free(path);
            return KVERR_badOutputType;
        }
    }
    rec = new_record(REC_EXTRACT, sizeof *rec);
    rec->fileName = strdup(e->name);
    rec->filePath = path;
    kv_detect(data, (size_t)e->size, &rec->docInfo);
    *out = rec;
    return KVERR_Success;
}

/* The header fields served as metadata, by id. */
static const struct { const char *name; int type; } meta_fields[] = {
    { "name", KVMetadata_String }, { "size", KVMetadata_Int4 }, { "mtime", KVMetadata_DateTime },
    { "mode", KVMetadata_Int4 }, { "uname", KVMetadata_String },
};
#define META_COUNT ((int)(sizeof meta_fields / sizeof meta_fields[0]))

static KVMetadataElem *meta_elem(const Entry *e, int id, const char *askedName, const KVGetSubFileMetaArgRec *arg)
{
    KVMetadataElem *el = calloc(1, sizeof *el);
    el->dataID = id;
    if (id < 0 || id >= META_COUNT) {
        el->strType = askedName ? strdup(askedName) : NULL;
        return el;
    }
    el->strType = strdup(meta_fields[id].name);
    el->dataType = meta_fields[id].type;
    el->isDataValid = 1;
    if (el->dataType == KVMetadata_String) {
        const char *s = id == 0 ? e->name : e->uname;
        Buf b = {0};
        buf_add(&b, "", 0);
        if (arg->trgCharset == KVCS_UNICODE || arg->trgCharset == KVCS_UTF16)
            kv_utf8_to_utf16(&b, (const unsigned char *)s, strlen(s), arg->isMSBLSB == 1);
        else
            buf_add(&b, s, strlen(s));
        el->data = b.p;
        el->dataSize = (int)b.n;
    } else if (el->dataType == KVMetadata_Int4) {
        el->data = (void *)(intptr_t)(id == 1 ? e->size : e->mode);
        el->dataSize = 4;
    } else {
        int64_t *t = malloc(sizeof *t);
        *t = kv_filetime(e->mtime);
        el->data = t;
        el->dataSize = 8;
    }
    return el;
}

static int fpGetSubFileMetaData(void *file, const KVGetSubFileMetaArgRec *arg, void **out)
{
    Doc *doc;
    Entry *e = find_entry(file, arg->index, &doc);
    KVSubFileMetaDataRec *rec;
    int i, count = arg->metaNameCount > 0 ? arg->metaNameCount : META_COUNT;
    if (!e)
        return KVERR_Api_Usage_Error;
    rec = new_record(REC_META, sizeof *rec);
    rec->nElem = count;
    rec->ppElem = calloc(count, sizeof *rec->ppElem);
    for (i = 0; i < count; i++) {
        const KVMetaName *m = arg->metaNameCount > 0 ? arg->metaNameArray[i] : NULL;
        int id = m ? (m->type == 0 ? m->u.iname : -1) : i, k;
        for (k = 0; m && m->type == 1 && m->u.sname && k < META_COUNT; k++) {
            if (strcmp(m->u.sname, meta_fields[k].name) == 0)
                id = k;
        }
        rec->ppElem[i] = meta_elem(e, id, m && m->type == 1 ? m->u.sname : NULL, arg);
    }
    *out = rec;
    return KVERR_Success;
}

static int fpFreeStruct(void *file, void *obj)
{
    RecHead *h;
    int i;
    if (!obj)
        return KVERR_Success;
    h = (RecHead *)obj - 1;
    if (h->kind == REC_SUB) {
        free(((KVSubFileInfoRec *)obj)->subFileName);
        free(((KVSubFileInfoRec *)obj)->childArray);
    } else if (h->kind == REC_EXTRACT) {
        free(((KVSubFileExtractInfoRec *)obj)->fileName);
        free(((KVSubFileExtractInfoRec *)obj)->filePath);
    } else if (h->kind == REC_META) {
        KVSubFileMetaDataRec *rec = obj;
        for (i = 0; i < rec->nElem; i++) {
            if (rec->ppElem[i]->dataType != KVMetadata_Int4)
                free(rec->ppElem[i]->data);
            free(rec->ppElem[i]->strType);
            free(rec->ppElem[i]);
        }
        free(rec->ppElem);
    }
    free(h);
    return KVERR_Success;
}

/* KVExtractInterfaceRec (src/API/Filter/Extract.cs) */
typedef struct {
    KVStructHeader kvHead;
    void *fpOpenFile, *fpCloseFile, *fpGetMainFileInfo, *fpGetSubFileInfo, *fpGetSubFileMetaData,
        *fpExtractSubFile, *fpFreeStruct;
} KVExtractInterfaceRec;

KV_EXPORT int KVGetExtractInterface(void *ctx, KVExtractInterfaceRec *rec)
{
    if (!rec || rec->kvHead.version != KV_EXTRACT_VERSION)
        return KVERR_Api_Usage_Error;
    rec->fpOpenFile = fpOpenFile;
    rec->fpCloseFile = fpCloseFile;
    rec->fpGetMainFileInfo = fpGetMainFileInfo;
    rec->fpGetSubFileInfo = fpGetSubFileInfo;
    rec->fpGetSubFileMetaData = fpGetSubFileMetaData;
    rec->fpExtractSubFile = fpExtractSubFile;
    rec->fpFreeStruct = fpFreeStruct;
    return KVERR_Success;
}
