/*
 * Stand-in for the few Windows API functions that IconExtractor calls (kernel32, shell32,
 * user32), for Mono on machines without Windows. It is not Windows: it reads the resources of
 * the real PE file it is given. A module handle is the file laid out by RVA; an icon handle is
 * a libgdiplus image, which is what Mono's Icon.FromHandle takes a handle to be.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define RT_ICON 3
#define RT_GROUP_ICON 14

typedef struct { uint32_t size; uint8_t base[]; } module;
typedef struct { uint32_t version; void *debug; int suppress_thread, suppress_codecs; } startup_input;

int GdiplusStartup(uintptr_t *token, const startup_input *input, void *output);
int GdipLoadImageFromDelegate_linux(void *header, void *bytes, void *put, void *seek, void *close, void *size, void **image);
int GdipDisposeImage(void *image);

static uint32_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static uint32_t u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

void *LoadLibraryEx(const char *path, void *file, uint32_t flags)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    uint8_t *raw = len > 0x40 ? malloc(len) : NULL;
    rewind(f);
    if (raw && fread(raw, 1, len, f) != (size_t)len) { free(raw); raw = NULL; }
    fclose(f);
    if (!raw) return NULL;

    module *m = NULL;
    uint32_t pe = u32(raw + 0x3c);
    if (raw[0] == 'M' && raw[1] == 'Z' && pe < len - 24 && !memcmp(raw + pe, "PE\0\0", 4)) {
        const uint8_t *opt = raw + pe + 24, *sec = opt + u16(raw + pe + 20);
        uint32_t nsec = u16(raw + pe + 6), size = u32(opt + 56), headers = u32(opt + 60);
        if ((u16(opt) == 0x10b || u16(opt) == 0x20b) && sec - opt >= 136 && sec + nsec * 40 <= raw + len
            && sec <= raw + headers && headers <= len && headers <= size && (m = calloc(1, sizeof(module) + size))) {
            m->size = size;
            memcpy(m->base, raw, headers);
            for (uint32_t i = 0; i < nsec; i++, sec += 40) {
                uint32_t va = u32(sec + 12), n = u32(sec + 16), at = u32(sec + 20);
                if (va >= size) n = 0;
                else if (n > size - va) n = size - va;
                if (at < len && n <= len - at) memcpy(m->base + va, raw + at, n);
            }
        }
    }
    free(raw);
    return m;
}

int FreeLibrary(module *m)
{
    free(m);
    return 1;
}

/* The resource directory of the module, or NULL. */
static const uint8_t *resources(module *m, uint32_t *rva)
{
    const uint8_t *opt = m->base + u32(m->base + 0x3c) + 24;
    *rva = u32(opt + (u16(opt) == 0x20b ? 112 : 96) + 2 * 8);
    return *rva && *rva < m->size - 16 ? m->base + *rva : NULL;
}

/* The ith entry of a resource directory, or NULL. */
static const uint8_t *at(module *m, uint32_t dir, long i)
{
    uint32_t root;
    const uint8_t *res = resources(m, &root);
    if (!res || dir > m->size - root - 16 || i >= u16(res + dir + 12) + u16(res + dir + 14)
        || dir + 24 + i * 8 > m->size - root) return NULL;
    return res + dir + 16 + i * 8;
}

/* The entry of a resource directory with that id, or its nth entry when id is negative; what it
 * points at is given as an offset from the start of the resource section, or -1. */
static long entry(module *m, uint32_t dir, long id, long nth)
{
    const uint8_t *e;
    for (long i = 0; (e = at(m, dir, i)); i++)
        if (id < 0 ? i == nth : !(u32(e) & 0x80000000u) && u32(e) == (uint32_t)id)
            return u32(e + 4) & 0x7fffffffu;
    return -1;
}

/* The data entry (a HRSRC) of type and id, or of the nth of that type when id is negative. */
static const uint8_t *find(module *m, long type, long id, long nth)
{
    uint32_t root;
    const uint8_t *res = resources(m, &root);
    long names = res ? entry(m, 0, type, 0) : -1;
    long langs = names < 0 ? -1 : entry(m, names, id, nth);
    long data = langs < 0 ? -1 : entry(m, langs, -1, 0);
    if (data < 0 || data > m->size - root - 16) return NULL;
    const uint8_t *d = res + data;
    return u32(d) < m->size && u32(d + 4) <= m->size - u32(d) ? d : NULL;
}

/* The nth entry of the directory of a type, or NULL. */
static const uint8_t *nth(module *m, long type, long n)
{
    long names = entry(m, 0, type, 0);
    return names < 0 ? NULL : at(m, names, n);
}

/* The name of a named directory entry in UTF-8, or "". */
static const char *text(module *m, const uint8_t *e, char *buf, size_t cap)
{
    uint32_t root, off = u32(e) & 0x7fffffffu, o = 0;
    const uint8_t *res = resources(m, &root);
    if ((u32(e) & 0x80000000u) && off <= m->size - root - 2 && 2 + 2 * u16(res + off) <= m->size - root - off)
        for (uint32_t i = 0, c; i < u16(res + off) && o + 4 < cap; i++) {
            c = u16(res + off + 2 + 2 * i);
            if (c < 0x80) buf[o++] = c;
            else if (c < 0x800) buf[o++] = 0xc0 | c >> 6, buf[o++] = 0x80 | (c & 0x3f);
            else buf[o++] = 0xe0 | c >> 12, buf[o++] = 0x80 | (c >> 6 & 0x3f), buf[o++] = 0x80 | (c & 0x3f);
        }
    buf[o] = 0;
    return buf;
}

/* name is a number, "#number", or a name matched without regard to case. */
const void *FindResource(module *m, const char *name, intptr_t type)
{
    char buf[256];
    const uint8_t *e;
    if ((uintptr_t)name >> 16 == 0) return find(m, type, (intptr_t)name, 0);
    if (name[0] == '#') return find(m, type, atol(name + 1), 0);
    for (long i = 0; (e = nth(m, type, i)); i++)
        if ((u32(e) & 0x80000000u) && !strcasecmp(text(m, e, buf, sizeof buf), name)) return find(m, type, -1, i);
    return NULL;
}

/* Hands proc each name of a type: a number, or a name in UTF-8. */
int EnumResourceNames(module *m, intptr_t type, int (*proc)(module *, intptr_t, const void *, intptr_t), intptr_t param)
{
    char buf[256];
    const uint8_t *e;
    long i = 0;
    for (; (e = nth(m, type, i)); i++)
        if (!proc(m, type, u32(e) & 0x80000000u ? (const void *)text(m, e, buf, sizeof buf) : (const void *)(intptr_t)u32(e), param))
            break;
    return i > 0;
}

const void *LoadResource(module *m, const uint8_t *info)
{
    return info ? m->base + u32(info) : NULL;
}

const void *LockResource(const void *data)
{
    return data;
}

uint32_t SizeofResource(module *m, const uint8_t *info)
{
    return info ? u32(info + 4) : 0;
}

/* Callbacks through which libgdiplus reads an image from memory; one load per thread at a time. */
static __thread const uint8_t *stream;
static __thread long stream_len, stream_pos;

static int stream_header(uint8_t *buf, int n)
{
    if (n > stream_len) n = stream_len;
    memcpy(buf, stream, n);
    return n;
}

static int stream_bytes(uint8_t *buf, int n, int peek)
{
    if (n > stream_len - stream_pos) n = stream_len - stream_pos;
    memcpy(buf, stream + stream_pos, n);
    if (!peek) stream_pos += n;
    return n;
}

static int stream_put(uint8_t *buf, int n) { return -1; }

static long stream_seek(int offset, int whence)
{
    long to = whence == 0 ? offset : whence == 1 ? stream_pos + offset : stream_len + offset;
    if (to < 0 || to > stream_len) return -1;
    return stream_pos = to;
}

static void stream_close(void) {}

static long stream_size(void) { return stream_len; }

/* An icon handle for the image of a group (a RT_GROUP_ICON data entry) closest to size. */
static void *icon(module *m, const uint8_t *group, int size)
{
    static int started;
    const uint8_t *dir = LoadResource(m, group), *best = NULL;
    uint32_t len = SizeofResource(m, group);
    for (uint32_t i = 0; len >= 6 && i < u16(dir + 4) && 6 + i * 14 + 14 <= len; i++) {
        const uint8_t *e = dir + 6 + i * 14;
        int w = e[0] ? e[0] : 256;
        if (!best || abs(w - size) < abs((best[0] ? best[0] : 256) - size)) best = e;
    }
    const uint8_t *image = best ? find(m, RT_ICON, u16(best + 12), 0) : NULL;
    if (!image) return NULL;

    uint32_t n = u32(image + 4);
    uint8_t *ico = malloc(22 + n);
    if (!ico) return NULL;
    memcpy(ico, "\0\0\1\0\1\0", 6);
    memcpy(ico + 6, best, 8);
    memcpy(ico + 14, &n, 4);
    memcpy(ico + 18, "\x16\0\0\0", 4);
    memcpy(ico + 22, m->base + u32(image), n);

    if (!started) {
        uintptr_t token;
        startup_input input = { 1, NULL, 0, 0 };
        started = GdiplusStartup(&token, &input, NULL) == 0;
    }
    void *result = NULL;
    stream = ico, stream_len = 22 + n, stream_pos = 0;
    if (GdipLoadImageFromDelegate_linux(stream_header, stream_bytes, stream_put, stream_seek,
            stream_close, stream_size, &result) != 0)
        result = NULL;
    free(ico);
    return result;
}

/* Icons of the groups from index on, in the resource directory's order. */
static uint32_t extract(const char *path, int index, int size, void **first, int small, void **second, uint32_t n)
{
    module *m = LoadLibraryEx(path, NULL, 0);
    const uint8_t *group;
    uint32_t count = 0;
    if (!m) return 0;
    for (; index >= 0 && count < n && (group = find(m, RT_GROUP_ICON, -1, index + count)); count++) {
        if (first) first[count] = icon(m, group, size);
        if (second) second[count] = icon(m, group, small);
    }
    while (index == -1 && !first && !second && find(m, RT_GROUP_ICON, -1, count)) count++;
    FreeLibrary(m);
    return count;
}

uint32_t ExtractIconEx(const char *path, int index, void **large, void **small, uint32_t n)
{
    return extract(path, index, 32, large, 16, small, n);
}

uint32_t PrivateExtractIcons(const char *path, int index, int cx, int cy, void **icons, uint32_t *ids, uint32_t n, uint32_t flags)
{
    return extract(path, index, cx, icons, 0, NULL, n);
}

void *LoadImage(module *m, intptr_t name, uint32_t type, int cx, int cy, uint32_t flags)
{
    const uint8_t *group = type == 1 ? find(m, RT_GROUP_ICON, name, 0) : NULL;
    return group ? icon(m, group, cx) : NULL;
}

int DestroyIcon(void *handle)
{
    return GdipDisposeImage(handle) == 0;
}
