/*
 * Stand-in code shared by the stand-ins for the native filter engine (libkvfilter.so), its
 * extraction library (libkvxtract.so) and the INI reader (libkernel32.so). The real libraries
 * cannot be had here; these read their input, detect a small set of formats and compute their
 * answers from it. The records below match the managed layouts in src/ field for field.
 */
#ifndef KVCOMMON_H
#define KVCOMMON_H

#include <stddef.h>
#include <stdint.h>

#define KV_EXPORT __attribute__((visibility("default")))

/* ErrorCode (src/API/Filter/FilterTypes.cs) */
enum { KVERR_Success = 0, KVERR_General, KVERR_AutoDetFail, KVERR_badInputStream, KVERR_badOutputType,
       KVERR_Unknown_Error, KVERR_Api_Usage_Error, KVERR_FormatNotSupported };
/* Charset */
enum { KVCS_UNKNOWN = 0, KVCS_UTF8, KVCS_UNICODE, KVCS_UTF16 };
/* DocFormat */
enum { Unknown_Fmt = 0, Text_Fmt, TAR_Fmt, MS_Word_XML_Fmt, MS_Excel_XML_Fmt, MS_Visio_XML_Fmt,
       SO_Text_XML_Fmt, SO_Spreadsheet_XML_Fmt, SO_Presentation_XML_Fmt, DocFormat_Count };
/* DocClass */
enum { AutoDetFail = 0, AutoDetNoFormat, WordProcessor, Spreadsheet, Presentation, Drawing, Text, Archive };

/* KVInputStream and KVOutputStream (src/API/Filter/NativeRecords.cs) */
typedef struct {
    int key;
    int (*fpOpen)(int key);
    int (*fpRead)(int key, void *buffer, int size);
    int (*fpSeek)(int key, int64_t offset, int whence);
    int64_t (*fpTell)(int key);
    int (*fpClose)(int key);
} KVInputStream;

typedef struct {
    int key;
    int (*fpOpen)(int key);
    int (*fpWrite)(int key, const void *buffer, int size);
    int (*fpSeek)(int key, int64_t offset, int whence);
    int64_t (*fpTell)(int key);
    int (*fpClose)(int key);
} KVOutputStream;

/* DocFormatInfo */
typedef struct {
    int eClass;
    int eFormat;
} DocFormatInfo;

/* A growing byte buffer. */
typedef struct {
    unsigned char *p;
    size_t n, cap;
} Buf;

void buf_add(Buf *b, const void *data, size_t n);

/* Reads a whole input, from path when it is given, else through the stream's callbacks (after a
   seek to the start where the stream can seek). The data gets a NUL after its end. Returns 0 when
   the input cannot be read. */
int kv_read_input(const char *path, const KVInputStream *in, unsigned char **data, size_t *len);

/* Fills info and returns 1 when the data's format is recognised, else 0. */
int kv_detect(const unsigned char *d, size_t n, DocFormatInfo *info);

/* True for the formats the engine turns into text. */
int kv_can_filter(int format);

/* Appends XML character data with the five predefined entities and numeric references decoded. */
void kv_decode_text(Buf *out, const char *s, size_t n);

/* Walks XML markup: start(name) for each start tag (selfClose set for <a/>), end() for each end
   tag, text() for character data (raw for CDATA). Comments, processing instructions and
   declarations are skipped. */
typedef struct {
    void (*start)(void *user, const char *name, size_t len, int selfClose);
    void (*end)(void *user);
    void (*text)(void *user, const char *s, size_t len, int raw);
} XmlHandler;
void kv_xml_walk(const char *s, size_t n, const XmlHandler *h, void *user);

/* UTF-8 to UTF-16 in the given byte order, and UTF-16 (native order, NUL-terminated) to UTF-8. */
void kv_utf8_to_utf16(Buf *out, const unsigned char *s, size_t n, int bigEndian);
char *kv_utf16_to_utf8(const uint16_t *s);

/* Seconds since 1970 as a FILETIME (100 ns ticks since 1601). */
int64_t kv_filetime(int64_t unixSeconds);

#endif
