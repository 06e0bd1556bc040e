/* Internal header shared by win32.c and velvizocom.c: the low heap, the journal, UTF-16 to UTF-8
   and the last-error helper. The handle table is used only by win32.c and stays private there. */
#ifndef STUB_H
#define STUB_H
#include <errno.h>
#include <stdint.h>

#define HIDDEN __attribute__((visibility("hidden")))

/* Low heap (exported): zero-filled blocks that all lie below 2 GiB. */
void *new(unsigned size);
void delete(void *p);
unsigned SysStringByteLen(uint16_t *bstr);

/* Appends one line to the file named by $VELVIZO_STUB_LOG, or to stderr when it is unset or empty. */
HIDDEN void journal(const char *fmt, ...) __attribute__((format(printf, 1, 2)));

/* Converts n UTF-16 units to NUL-terminated UTF-8 in out (3 * n + 1 bytes); returns its length. */
HIDDEN unsigned utf16_to_utf8(const uint16_t *s, unsigned n, char *out);

/* Sets the Windows last error (Mono reads errno for SetLastError=true); returns 0 (FALSE). */
static inline int set_error(int code) { return errno = code, 0; }

#endif
