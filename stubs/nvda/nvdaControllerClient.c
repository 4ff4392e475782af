/*
 * Stand-in for NVDA's controller client DLL (not a screen reader), built as
 * nvdaControllerClient64.dll beside the NVDA stand-in: NVDA runs while a process named nvda.exe
 * does, and what NVDA is asked to say is appended as a line to the stand-in desktop's speech.
 */
#include <dirent.h>
#include <string.h>
#include "../desktop/desktop.h"

int nvdaController_testIfRunning(void)
{
    DIR *processes = opendir("/proc");
    struct dirent *entry;
    int running = 0;
    while (processes && !running && (entry = readdir(processes))) {
        char path[300], status[512] = { 0 };
        snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
        FILE *file = fopen(path, "r");
        if (!file) continue;
        fread(status, 1, sizeof status - 1, file);
        fclose(file);
        /* "pid (name) state ...": a killed process that is not yet reaped (Z) no longer runs. */
        const char *name = strstr(status, " (nvda.exe) ");
        running = name && name[12] != 'Z' && name[12] != 'X';
    }
    if (processes) closedir(processes);
    return running ? 0 : 1;
}

int nvdaController_speakText(const uint16_t *text)
{
    char path[4096];
    desktop_path(path, sizeof path, "speech");
    FILE *file = fopen(path, "ab");
    if (!file) return 1;
    write_utf8(file, text, utf16_length(text));
    fputc('\n', file);
    fclose(file);
    return 0;
}

/* A transcript has nothing to cut off. */
int nvdaController_cancelSpeech(void)
{
    return 0;
}
