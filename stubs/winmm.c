/* Stand-in for Windows' winmm.dll: the MCI command strings that src/Mci.cs sends, with no sound
 * device behind them. Built as winmm.dll.so, the name .NET on Linux looks for. `play` prints one
 * line on standard output instead of sounding. */
#include <stdio.h>
#include <string.h>

#define ERR_COMMAND 261 /* not a command this stand-in knows */
#define ERR_ALIAS 263   /* no device open under that alias */
#define ERR_FILE 275    /* the file can't be read or is not RIFF/WAVE */
#define SLOTS 16

static struct { int open; char alias[64]; char path[1024]; int volume; } devices[SLOTS];

static int find(const char *alias)
{
    for (int i = 0; i < SLOTS; i++)
        if (devices[i].open && strcmp(devices[i].alias, alias) == 0) return i;
    return -1;
}

static int is_wave(const char *path)
{
    unsigned char head[12];
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(head, 1, sizeof head, f);
    fclose(f);
    return n == sizeof head && memcmp(head, "RIFF", 4) == 0 && memcmp(head + 8, "WAVE", 4) == 0;
}

/* Each pattern must match the whole command: %n is set only when the end is reached. */
int mciSendStringA(const char *cmd, char *ret, int retSize, void *callback)
{
    char alias[64], path[1024];
    int volume, end = -1, len = (int)strlen(cmd), i;
    if (sscanf(cmd, "open \"%1023[^\"]\" type mpegvideo alias %63s%n", path, alias, &end) == 2 && end == len) {
        if (!is_wave(path)) return ERR_FILE;
        i = find(alias);
        for (int j = 0; i < 0 && j < SLOTS; j++)
            if (!devices[j].open) i = j;
        if (i < 0) return ERR_ALIAS;
        devices[i].open = 1;
        devices[i].volume = 1000;
        strcpy(devices[i].alias, alias);
        strcpy(devices[i].path, path);
        return 0;
    }
    if (sscanf(cmd, "setaudio %63s volume to %d%n", alias, &volume, &end) == 2 && end == len) {
        if ((i = find(alias)) < 0) return ERR_ALIAS;
        devices[i].volume = volume;
        return 0;
    }
    end = -1;
    sscanf(cmd, "seek %63s to start%n", alias, &end);
    if (end == len) return find(alias) < 0 ? ERR_ALIAS : 0;
    sscanf(cmd, "play %63s%n", alias, &end);
    if (end == len) {
        if ((i = find(alias)) < 0) return ERR_ALIAS;
        printf("winmm: play %s %s volume %d\n", alias, devices[i].path, devices[i].volume);
        fflush(stdout);
        return 0;
    }
    sscanf(cmd, "close %63s%n", alias, &end);
    if (end == len) {
        if ((i = find(alias)) < 0) return ERR_ALIAS;
        devices[i].open = 0;
        return 0;
    }
    return ERR_COMMAND;
}
