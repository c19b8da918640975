/*
 * Stand-in replacing the monitor's vendor DDC/CI library (..\x64\ and ..\x86\PeldaliaDxva2.dll)
 * and user32's SetDisplayConfig for DisplaySettings under Mono on Linux.
 * It keeps one monitor in memory: each VCP code's current and maximum value. A write past the
 * maximum is refused, and a write of 0x04 (reset) restores every code's default.
 * DisplaySettings.exe.config sends the DllImport names here with <dllmap>.
 */
#include <stddef.h>

struct vcp { unsigned char code; unsigned int current, maximum, initial; };

static struct vcp codes[] = {
    { 0x10, 50, 100, 50 },  /* brightness */
    { 0x12, 50, 100, 50 },  /* contrast */
    { 0x14, 5, 11, 5 },     /* colour preset: 5 6500K, 8 9300K, 11 user */
    { 0x16, 50, 100, 50 },  /* red gain */
    { 0x18, 50, 100, 50 },  /* green gain */
    { 0x1A, 50, 100, 50 },  /* blue gain */
    { 0xEB, 8, 8, 8 },      /* blue light: 5 on, 8 off */
    { 0xEC, 8, 8, 8 },      /* scenario: 8 standard, 5 movie, 4 gaming, 6 motion */
};
#define CODE_COUNT (sizeof(codes) / sizeof(codes[0]))

static unsigned int topology;

static struct vcp *find(unsigned char code)
{
    for (size_t i = 0; i < CODE_COUNT; i++)
        if (codes[i].code == code) return &codes[i];
    return NULL;
}

const char *selectPeldaliaScreen(void)
{
    return "Monitor stand-in (DDC/CI)";
}

int PeldaliaGetVCPFeatureAndVCPFeatureReply(unsigned char code, unsigned int *current, unsigned int *maximum)
{
    struct vcp *v = find(code);
    if (v == NULL) return 0;
    *current = v->current;
    *maximum = v->maximum;
    return 1;
}

int PeldaliaSetVCPFeature(unsigned char code, unsigned int value)
{
    if (code == 0x04) {
        for (size_t i = 0; i < CODE_COUNT; i++) codes[i].current = codes[i].initial;
        return 1;
    }
    struct vcp *v = find(code);
    if (v == NULL || value > v->maximum) return 0;
    v->current = value;
    return 1;
}

/* Keeps the topology bits (internal, clone, extend) of the last applied configuration. */
int SetDisplayConfig(unsigned int paths, void *pathArray, unsigned int modes, void *modeArray, unsigned int flags)
{
    topology = flags & 0x7;
    return 0;
}
