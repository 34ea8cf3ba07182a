/*
 * Stand-in for the Windows DLLs kernel32, shlwapi and winmm, for the tests under Mono on Linux
 * only. RenameStudio.exe.config maps those DLL names to libwinapi.so (build.sh builds it).
 * Only what Disk, Engine and Sounds call is here:
 * - kernel32 CreateFileW, GetFileInformationByHandle, SetFileInformationByHandle, GetDriveTypeW:
 *   Mono closes a SafeFileHandle as a raw fd and ignores a value it does not know, so the handle
 *   must never equal a real descriptor and this library is never told when it dies. Each thread
 *   keeps its own ring of 8 O_PATH descriptors; the handle is 0x40000000 + thread number * 8 +
 *   slot. A descriptor is closed when its slot is reused or its thread ends, so a thread may hold
 *   at most 8 live handles, and a handle works only on the thread that opened it (Disk opens,
 *   uses and disposes each handle in one call). The hidden attribute is kept in the extended
 *   attribute user.hidden, so it travels with the file. Errors go out through errno.
 * - kernel32 LCMapStringW: half-width and full-width for ASCII and the space; simplified and
 *   traditional Chinese from the small table of common characters below only, other characters
 *   pass unchanged; any other flag returns 0.
 * - shlwapi StrCmpLogicalW: case-insensitive, runs of digits compared by value.
 * - winmm waveOut*: a silent device that marks every buffer done at once.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/vfs.h>
#include <sys/xattr.h>
#include <uchar.h>
#include <unistd.h>

typedef uint16_t wchar;
#define BASE 0x40000000L
#define SLOTS 8

typedef struct { long id; int next, fd[SLOTS]; } Ring;
static __thread Ring *ring;
static pthread_key_t ring_key;
static pthread_once_t ring_once = PTHREAD_ONCE_INIT;

static void ring_end(void *p)
{
    Ring *r = p;
    for (int k = 0; k < SLOTS; k++)
        if (r->fd[k] > 0) close(r->fd[k]);
    free(r);
}

static void ring_init(void)
{
    pthread_key_create(&ring_key, ring_end);
}

/* The calling thread's ring, made on first use and closed by ring_end when the thread ends. */
static Ring *own_ring(void)
{
    static long threads;
    if (!ring) {
        pthread_once(&ring_once, ring_init);
        ring = calloc(1, sizeof *ring);
        if (!ring) return NULL;
        ring->id = __atomic_add_fetch(&threads, 1, __ATOMIC_RELAXED);
        pthread_setspecific(ring_key, ring);
    }
    return ring;
}

/* UTF-16 to UTF-8 into out (size n); returns 0 or -1 when it does not fit. */
static int utf8(const wchar *s, char *out, size_t n)
{
    size_t k = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (k + 5 > n) return -1;
        if (c < 0x80) out[k++] = c;
        else if (c < 0x800) { out[k++] = 0xC0 | c >> 6; out[k++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[k++] = 0xE0 | c >> 12; out[k++] = 0x80 | (c >> 6 & 0x3F); out[k++] = 0x80 | (c & 0x3F); }
        else { out[k++] = 0xF0 | c >> 18; out[k++] = 0x80 | (c >> 12 & 0x3F); out[k++] = 0x80 | (c >> 6 & 0x3F); out[k++] = 0x80 | (c & 0x3F); }
    }
    out[k] = 0;
    return 0;
}

/* The descriptor behind a handle of this thread, or -1 with errno EBADF. */
static int fd_of(intptr_t h)
{
    Ring *r = own_ring();
    intptr_t slot = r ? h - BASE - r->id * SLOTS : -1;
    int fd = slot >= 0 && slot < SLOTS ? r->fd[slot] : 0;
    if (fd <= 0) errno = EBADF;
    return fd > 0 ? fd : -1;
}

intptr_t CreateFileW(const wchar *name, uint32_t access, uint32_t share, void *sec, uint32_t how, uint32_t flags, void *tmpl)
{
    char path[4096];
    Ring *r = own_ring();
    if (!r) { errno = ENOMEM; return -1; }
    if (!name || utf8(name, path, sizeof path) < 0) { errno = ENAMETOOLONG; return -1; }
    int fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
    if (fd < 0) return -1;
    int slot = r->next;
    r->next = (slot + 1) % SLOTS;
    if (r->fd[slot] > 0) close(r->fd[slot]);
    r->fd[slot] = fd;
    return BASE + r->id * SLOTS + slot;
}

/* The path through which an O_PATH descriptor reaches the xattr calls. */
static void proc_path(int fd, char *out, size_t n)
{
    snprintf(out, n, "/proc/self/fd/%d", fd);
}

typedef struct {
    uint32_t Attr, CreateL, CreateH, AccessL, AccessH, WriteL, WriteH, Volume, SizeH, SizeL, Links, High, Low;
} Info;

/* 100 ns intervals since 1601-01-01. */
static uint64_t filetime(struct timespec t)
{
    return ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
}

int GetFileInformationByHandle(intptr_t h, Info *i)
{
    struct stat st;
    char p[64], v[4];
    int fd = fd_of(h);
    if (fd < 0 || fstat(fd, &st) < 0) return 0;
    memset(i, 0, sizeof *i);
    if (S_ISDIR(st.st_mode)) i->Attr |= 0x10;
    if (S_ISLNK(st.st_mode)) i->Attr |= 0x400;
    else {
        proc_path(fd, p, sizeof p);
        if (getxattr(p, "user.hidden", v, sizeof v) > 0 && v[0] == '1') i->Attr |= 2;
    }
    if (!i->Attr) i->Attr = 0x80;
    uint64_t c = filetime(st.st_ctim), a = filetime(st.st_atim), w = filetime(st.st_mtim);
    uint64_t size = S_ISDIR(st.st_mode) ? 0 : (uint64_t)st.st_size, ino = st.st_ino;
    i->CreateL = (uint32_t)c; i->CreateH = c >> 32;
    i->AccessL = (uint32_t)a; i->AccessH = a >> 32;
    i->WriteL = (uint32_t)w; i->WriteH = w >> 32;
    i->Volume = (uint32_t)st.st_dev;
    i->SizeL = (uint32_t)size; i->SizeH = size >> 32;
    i->Links = st.st_nlink;
    i->Low = (uint32_t)ino; i->High = ino >> 32;
    return 1;
}

/* Class 0 (FileBasicInfo) only: 40 bytes, Attributes at offset 32; only the hidden bit 2 is applied. */
int SetFileInformationByHandle(intptr_t h, int cls, const uint8_t *data, uint32_t size)
{
    char p[64];
    uint32_t attr;
    int fd = fd_of(h);
    if (fd < 0) return 0;
    if (cls != 0 || size < 36) { errno = EINVAL; return 0; }
    memcpy(&attr, data + 32, 4);
    proc_path(fd, p, sizeof p);
    if (attr & 2) return setxattr(p, "user.hidden", "1", 1, 0) == 0;
    if (removexattr(p, "user.hidden") == 0 || errno == ENODATA) return 1;
    return 0;
}

/* 4 (DRIVE_REMOTE) for nfs, cifs and smb file systems, else 3 (DRIVE_FIXED). */
uint32_t GetDriveTypeW(const wchar *root)
{
    char path[4096];
    struct statfs fs;
    if (!root || utf8(root, path, sizeof path) < 0 || statfs(path, &fs) < 0) return 3;
    switch ((uint32_t)fs.f_type) {
    case 0x6969: case 0xFF534D42: case 0xFE534D42: case 0x517B: return 4;
    }
    return 3;
}

/* Common characters only; index i of one string pairs with index i of the other. */
static const char16_t simp[] =
    u"简体国门书东电话语说时间来会个们这为学对发后车长开关见视频图乐听写读级经线马鸟鱼龙风云万与专业"
    u"辑录剧节类无动画华转换数码号称张页历岁里钟儿亲爱欢热闹红绿蓝黄饭钱银铁阳阴气汉广场厂观戏员问题"
    u"园远进还运过边达选错误档夹复制删创标签归显隐没传实现总结准备";
static const char16_t trad[] =
    u"簡體國門書東電話語說時間來會個們這為學對發後車長開關見視頻圖樂聽寫讀級經線馬鳥魚龍風雲萬與專業"
    u"輯錄劇節類無動畫華轉換數碼號稱張頁歷歲裡鐘兒親愛歡熱鬧紅綠藍黃飯錢銀鐵陽陰氣漢廣場廠觀戲員問題"
    u"園遠進還運過邊達選錯誤檔夾複製刪創標籤歸顯隱沒傳實現總結準備";

static wchar map_char(wchar c, uint32_t flags)
{
    const char16_t *from = flags == 0x02000000 ? trad : simp, *to = flags == 0x02000000 ? simp : trad;
    switch (flags) {
    case 0x00400000:
        if (c >= 0xFF01 && c <= 0xFF5E) return c - 0xFEE0;
        return c == 0x3000 ? 0x20 : c;
    case 0x00800000:
        if (c >= 0x21 && c <= 0x7E) return c + 0xFEE0;
        return c == 0x20 ? 0x3000 : c;
    }
    for (size_t k = 0; from[k]; k++)
        if (from[k] == c) return to[k];
    return c;
}

/* srclen -1 means up to and including the terminator; dstlen 0 asks for the size. */
int LCMapStringW(uint32_t locale, uint32_t flags, const wchar *src, int srclen, wchar *dst, int dstlen)
{
    if (flags != 0x00400000 && flags != 0x00800000 && flags != 0x02000000 && flags != 0x04000000) { errno = EINVAL; return 0; }
    if (!src || srclen == 0 || srclen < -1 || dstlen < 0) { errno = EINVAL; return 0; }
    int n = srclen;
    if (n == -1) for (n = 0; src[n++];);
    if (dstlen == 0) return n;
    if (!dst || dstlen < n) { errno = ENOBUFS; return 0; }
    for (int k = 0; k < n; k++) dst[k] = src[k] ? map_char(src[k], flags) : 0;
    if (n < dstlen) dst[n] = 0;
    return n;
}

static wchar fold(wchar c)
{
    return c >= 'A' && c <= 'Z' ? c + 32 : c;
}

static int digit(wchar c)
{
    return c >= '0' && c <= '9';
}

int StrCmpLogicalW(const wchar *a, const wchar *b)
{
    while (*a && *b) {
        if (digit(*a) && digit(*b)) {
            while (*a == '0') a++;
            while (*b == '0') b++;
            int la = 0, lb = 0;
            while (digit(a[la])) la++;
            while (digit(b[lb])) lb++;
            if (la != lb) return la < lb ? -1 : 1;
            for (int k = 0; k < la; k++)
                if (a[k] != b[k]) return a[k] < b[k] ? -1 : 1;
            a += la; b += lb;
            continue;
        }
        wchar x = fold(*a), y = fold(*b);
        if (x != y) return x < y ? -1 : 1;
        a++; b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}

/* WAVEHDR: pointer-sized fields as the native structure, so flags sits where Core.cs reads it. */
typedef struct {
    void *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} WaveHeader;

int waveOutOpen(intptr_t *handle, uint32_t id, const void *format, intptr_t callback, intptr_t arg, uint32_t flags)
{
    static intptr_t devices;
    *handle = BASE + ++devices;
    return 0;
}

int waveOutPrepareHeader(intptr_t h, WaveHeader *w, int size)
{
    w->flags |= 2;
    return 0;
}

int waveOutWrite(intptr_t h, WaveHeader *w, int size)
{
    w->flags = (w->flags | 1) & ~0x10u;
    return 0;
}

int waveOutReset(intptr_t h)
{
    return 0;
}

int waveOutUnprepareHeader(intptr_t h, WaveHeader *w, int size)
{
    w->flags &= ~2u;
    return 0;
}

int waveOutClose(intptr_t h)
{
    return 0;
}
