/*
 * Stand-in replacing an ffmpeg/ffprobe that reads HEIF still images (Debian's ffmpeg 5.1 has no
 * HEIF demuxer). tools.targets builds it into tools/ twice: ffmpeg.exe, and ffprobe.exe with
 * -DPROBE=1 (two distinct files, as the timeline checkpoint tells its tools apart by their bytes).
 * - A call whose input (ffmpeg's -i, ffprobe's last argument) is not a HEIF file (ftyp brand heic,
 *   heix or mif1) runs the system's ffmpeg/ffprobe with the same arguments, by exec.
 * - In a HEIF file each hvc1 item, in item order, is one stream whose id is the item ID. Its Annex-B
 *   HEVC stream (hvcC's NAL units, then the item's length-prefixed NAL units from its iloc extents
 *   in this file, each behind a start code) goes into a memfd that the system's tool reads as
 *   /proc/self/fd/N with -f hevc.
 * - ffprobe runs the system's ffprobe once per item and answers with one JSON of all streams: index,
 *   id, and the fields that ffprobe reported for the item's stream.
 * - ffmpeg runs the system's ffmpeg on the stream that -map 0:N chooses (mapped as 0:0), with every
 *   other argument unchanged, so its exit code and stderr are the system ffmpeg's.
 */
#define _GNU_SOURCE
#ifndef PROBE
#define PROBE 0
#endif
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/wait.h>

static unsigned char *b; static long n;   /* the whole HEIF file */
static unsigned ids[1024]; static int count; /* the hvc1 items, in iinf order */

static void die(const char *message) { fprintf(stderr, "%s\n", message); exit(1); }

/* Reads k big-endian bytes at *p and advances it; bytes past the file read as 0. */
static unsigned long get(long *p, int k)
{
    unsigned long v = 0;
    for (; k > 0; k--, (*p)++) v = v << 8 | (*p >= 0 && *p < n ? b[*p] : 0);
    return v;
}

/* The payload start of the k-th child box (0-based) of [p, end) of the given type (NULL: any
   type), with its end in *stop; -1 if there is none. A size of 0 runs to the end. */
static long child(long p, long end, const char *type, int k, long *stop)
{
    while (p >= 0 && p + 8 <= end) {
        long at = p, size = get(&at, 4);
        if (size == 0) size = end - p;
        if (size < 8) break;
        if ((!type || !memcmp(b + p + 4, type, 4)) && k-- == 0) { *stop = p + size < end ? p + size : end; return p + 8; }
        p += size;
    }
    return -1;
}

static long meta, metaEnd;

static long need(const char *type, long p, long end, long *stop)
{
    long at = child(p, end, type, 0, stop);
    if (at < 0) { fprintf(stderr, "HEIF: no %s box\n", type); exit(1); }
    return at;
}

/* The hvcC property's payload of an item, with its end in *end. */
static long hvcc(unsigned id, long *end)
{
    long re, ce, me, iprp = need("iprp", meta, metaEnd, &re), ipco = need("ipco", iprp, re, &ce), ipma = need("ipma", iprp, re, &me);
    int version = b[ipma], wide = b[ipma + 3] & 1;
    long p = ipma + 4, entries = get(&p, 4);
    for (long i = 0; i < entries; i++) {
        unsigned item = get(&p, version ? 4 : 2); int k = get(&p, 1);
        while (k-- > 0) {
            int index = get(&p, wide ? 2 : 1) & (wide ? 0x7fff : 0x7f);
            long at = index ? child(ipco, ce, NULL, index - 1, end) : -1;
            if (item == id && at >= 0 && !memcmp(b + at - 4, "hvcC", 4)) return at;
        }
    }
    die("HEIF: item without hvcC");
    return -1;
}

static void nal(int fd, long p, long k)
{
    if (k <= 0 || p + k > n) die("HEIF: NAL unit past the item's data");
    if (write(fd, "\0\0\0\1", 4) != 4 || write(fd, b + p, k) != k) die("HEIF: cannot write the stream");
}

/* A memfd holding the item's Annex-B stream. Each extent holds whole NAL units. */
static int annexb(unsigned id)
{
    long ce, le, c = hvcc(id, &ce), p = c + 22, iloc = need("iloc", meta, metaEnd, &le);
    int fd = memfd_create("hevc", 0), arrays = get(&p, 1);
    if (fd < 0) die("memfd_create failed");
    for (int i = 0; i < arrays; i++) {
        p++;
        for (int units = get(&p, 2); units > 0; units--) { long k = get(&p, 2); nal(fd, p, k); p += k; }
    }
    int size = (b[c + 21] & 3) + 1, version = b[iloc];
    p = iloc + 4;
    int offset = b[p] >> 4, length = b[p] & 15, base = b[p + 1] >> 4, index = version ? b[p + 1] & 15 : 0;
    p += 2;
    for (long items = get(&p, version < 2 ? 2 : 4); items > 0; items--) {
        unsigned item = get(&p, version < 2 ? 2 : 4);
        /* Construction method (versions 1 and 2) and data reference: only this file is read. */
        if (version) get(&p, 2);
        get(&p, 2);
        long origin = get(&p, base);
        for (int extents = get(&p, 2); extents > 0; extents--) {
            get(&p, index);
            long at = origin + get(&p, offset), end = at + get(&p, length);
            while (item == id && at < end) { long k = get(&at, size); nal(fd, at, k); at += k; }
        }
    }
    return fd;
}

static int heif(const char *path)
{
    unsigned char head[12]; FILE *f = fopen(path, "rb");
    int yes = f && fread(head, 1, 12, f) == 12 && !memcmp(head + 4, "ftyp", 4)
        && (!memcmp(head + 8, "heic", 4) || !memcmp(head + 8, "heix", 4) || !memcmp(head + 8, "mif1", 4));
    if (yes) { fseek(f, 0, SEEK_END); n = ftell(f); rewind(f); b = malloc(n); yes = fread(b, 1, n, f) == (size_t)n; }
    if (f) fclose(f);
    return yes;
}

/* Runs av with its stdout in a memfd and returns that output; *failed is set on a nonzero exit. */
static char *run(char **av, int *failed)
{
    int out = memfd_create("out", 0), status = 1; pid_t pid = fork();
    if (pid == 0) { dup2(out, 1); execvp(av[0], av); perror(av[0]); _exit(127); }
    if (pid > 0) waitpid(pid, &status, 0);
    if (status != 0) *failed = 1;
    long m = lseek(out, 0, SEEK_END); char *text = calloc(m + 1, 1);
    if (pread(out, text, m, 0) != m) *failed = 1;
    close(out);
    return text;
}

int main(int argc, char **argv)
{
    int probe = PROBE, in = -1;
    argv[0] = probe ? "ffprobe" : "ffmpeg";
    for (int i = 1; i < argc && in < 0; i++)
        if ((probe ? i == argc - 1 : !strcmp(argv[i - 1], "-i")) && heif(argv[i])) in = i;
    if (in < 0) { execvp(argv[0], argv); perror(argv[0]); return 127; }

    long ie, stop;
    meta = need("meta", 0, n, &metaEnd) + 4;
    long p = need("iinf", meta, metaEnd, &ie), entries;
    int version = b[p];
    p += 4; entries = get(&p, version ? 4 : 2);
    for (long i = 0; i < entries && count < 1024; i++) {
        long q = child(p, ie, "infe", i, &stop);
        if (q < 0) break;
        int v = b[q]; q += 4;
        unsigned id = get(&q, v == 2 ? 2 : 4); q += 2;
        if (v >= 2 && q + 4 <= stop && !memcmp(b + q, "hvc1", 4)) ids[count++] = id;
    }
    if (count == 0) die("HEIF: no hvc1 item");

    /* The input becomes "-f hevc /proc/self/fd/N" (ffprobe) or "-f hevc -i /proc/self/fd/N". */
    char path[32], *av[argc + 3]; int at = probe ? in : in - 1, j = 0, selected = 0;
    for (int i = 0; i < at; i++) av[j++] = argv[i];
    av[j++] = "-f"; av[j++] = "hevc";
    if (!probe) av[j++] = "-i";
    av[j++] = path;
    for (int i = in + 1; i < argc; i++) av[j++] = argv[i];
    av[j] = NULL;
    if (probe) {
        int failed = 0;
        printf("{\n    \"streams\": [");
        for (int i = 0; i < count; i++) {
            int fd = annexb(ids[i]);
            snprintf(path, sizeof path, "/proc/self/fd/%d", fd);
            char *text = run(av, &failed), *s = strstr(text, "\"streams\"");
            close(fd);
            if (!s || !(s = strchr(s, '{')) || !strchr(s, '}')) continue;
            /* The item's stream fields, without the index that ffprobe gave it (always 0). */
            *strchr(s, '}') = 0;
            char *rest = strstr(s, "\"index\"");
            rest = rest ? rest + strcspn(rest, ",") : s + 1;
            if (*rest == ',') rest++;
            printf("%s\n        {\n            \"index\": %d,\n            \"id\": \"0x%x\"%s%s}", i ? "," : "", i, ids[i], strchr(rest, '"') ? "," : "\n        ", rest);
        }
        printf("\n    ]\n}\n");
        return failed;
    }
    for (int i = 1; i + 1 < j; i++)
        if (!strcmp(av[i], "-map") && !strncmp(av[i + 1], "0:", 2)) { selected = atoi(av[i + 1] + 2); av[i + 1] = "0:0"; }
    if (selected < 0 || selected >= count) die("HEIF: -map chooses no hvc1 item");
    snprintf(path, sizeof path, "/proc/self/fd/%d", annexb(ids[selected]));
    execvp(av[0], av);
    perror(av[0]);
    return 127;
}
