/* Stand-in for the maker's native WRS Word-to-RTF library (WRW7.DLL), which can't be had here,
 * and for the few kernel32/user32 calls of Whn and Pdg. RTF passes through unchanged, a Word .doc
 * is handed to wvRTF (Debian package wv), anything else fails. Memory handles are malloc blocks. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

static int sessions = 0;

int WrsSetLicenseKey(const char *key) { return 0; }     /* checks nothing */
int WrsNewSession(void) { return ++sessions; }
int WrsEndSession(int id) { return 1; }
int WrsSetFlags(int id, int set, int flags) { return flags; }

static char *copy_rtf(const unsigned char *data, int len, int *out)
{
    char *mem = malloc(len);
    memcpy(mem, data, len);
    *out = len;
    return mem;
}

static char *run_wvrtf(const char *path, int *out)
{
    static char pad[65];
    int fd[2], status, len, cap = 65536, n, tries;
    char *mem = malloc(cap);
    pid_t pid;

    /* wvRTF 1.2.9 reads a font code from uninitialised stack and crashes under some stack layouts:
     * a crashed run is tried again, each time with the stack shifted by an environment variable */
    memset(pad, ' ', 64);
    for (tries = 0; tries < 8; tries++)
    {
        len = 0;
        status = 0;
        if (pipe(fd) != 0) break;
        pid = fork();
        if (pid == 0)
        {
            int null = open("/dev/null", O_WRONLY);
            dup2(fd[1], 1);
            dup2(null, 2);
            close(fd[0]);
            close(fd[1]);
            setenv("WRS_STACK_SHIFT", pad + 64 - 8 * tries, 1);
            execlp("wvRTF", "wvRTF", path, (char *)NULL);
            _exit(127);
        }
        close(fd[1]);
        /* the host's signal handlers may interrupt the read and reap the child: the output decides */
        while ((n = read(fd[0], mem + len, cap - len)) > 0 || (n < 0 && errno == EINTR))
            if (n > 0 && (len += n) == cap) mem = realloc(mem, cap *= 2);
        close(fd[0]);
        if (pid > 0 && waitpid(pid, &status, 0) == pid && WIFSIGNALED(status)) len = 0;
        if (pid < 0 || len > 0) break;
    }
    if (len == 0)
    {
        free(mem);
        return NULL;
    }
    *out = len;
    return mem;
}

static int is_rtf(const unsigned char *d, int len) { return len >= 5 && memcmp(d, "{\\rtf", 5) == 0; }
static int is_doc(const unsigned char *d, int len) { return len >= 4 && memcmp(d, "\xD0\xCF\x11\xE0", 4) == 0; }

void *WrsConvertBuffer(int id, const unsigned char *data, int len, int *out)
{
    char path[] = "/tmp/wrsXXXXXX";
    char *mem;
    int fd;

    *out = 0;
    if (is_rtf(data, len)) return copy_rtf(data, len, out);
    if (!is_doc(data, len) || (fd = mkstemp(path)) < 0) return NULL;
    if (write(fd, data, len) != len) len = -1;
    close(fd);
    mem = len < 0 ? NULL : run_wvrtf(path, out);
    unlink(path);
    return mem;
}

void *WrsConvertFileToBufferU(int id, const uint16_t *name, int *out)
{
    char path[4096];
    unsigned char head[5];
    int i = 0, n;
    FILE *f;

    *out = 0;
    for (; *name && i < (int)sizeof(path) - 4; name++)    /* UTF-16 to UTF-8 */
    {
        uint32_t c = *name;
        if (c >= 0xD800 && c < 0xDC00 && name[1] >= 0xDC00 && name[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++name - 0xDC00);
        if (c < 0x80) path[i++] = c;
        else if (c < 0x800) { path[i++] = 0xC0 | (c >> 6); path[i++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { path[i++] = 0xE0 | (c >> 12); path[i++] = 0x80 | ((c >> 6) & 0x3F); path[i++] = 0x80 | (c & 0x3F); }
        else { path[i++] = 0xF0 | (c >> 18); path[i++] = 0x80 | ((c >> 12) & 0x3F); path[i++] = 0x80 | ((c >> 6) & 0x3F); path[i++] = 0x80 | (c & 0x3F); }
    }
    path[i] = 0;
    if ((f = fopen(path, "rb")) == NULL) return NULL;
    n = fread(head, 1, 5, f);
    if (is_rtf(head, n))
    {
        long len;
        char *mem;
        fseek(f, 0, SEEK_END);
        len = ftell(f);
        fseek(f, 0, SEEK_SET);
        mem = malloc(len);
        *out = fread(mem, 1, len, f);
        fclose(f);
        return mem;
    }
    fclose(f);
    return is_doc(head, n) ? run_wvrtf(path, out) : NULL;
}

/* kernel32: a memory handle is the block itself */
void *GlobalLock(void *h) { return h; }
int GlobalUnlock(void *h) { return 1; }
void *GlobalFree(void *h) { free(h); return NULL; }

/* user32: there are no windows here, so no "DBWin" debug window is found */
void *FindWindow(const char *cls, const char *name) { return NULL; }
void *GetWindow(void *wnd, int cmd) { return NULL; }
int SendMessage(void *wnd, unsigned msg, void *wparam, void *lparam) { return 0; }
