/*
 * Stand-in for user32.dll on the stand-in desktop (not Windows): the low-level keyboard hook,
 * SendInput and MapVirtualKey, over the folder named by NORTANO_DESKTOP.
 *   keys   appended lines "down <vk>" / "up <vk>" are handed in order to the installed
 *          WH_KEYBOARD_LL procedure; a key it does not swallow is typed into the field.
 *   text   the focused field's text (UTF-8); caret: its caret index in UTF-16 units.
 * Typing: letters (upper case while Shift is held), digits, space, ';', Backspace, Enter, Left,
 * Right, Home, End; nothing is typed while Ctrl or Alt is held.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <unistd.h>
#include "desktop.h"

typedef intptr_t (*hook_procedure)(int code, uintptr_t message, void *data);

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } hook_data;
typedef struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } keyboard_input;
typedef struct { uint32_t type; union { keyboard_input keyboard; unsigned char mouse[32]; } data; } input;

#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define LLKHF_INJECTED 0x10
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4
#define KEYEVENTF_SCANCODE 0x8

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static hook_procedure hook;
static int hook_generation;
static int shift_down, control_down, alt_down;

/* The field as UTF-16 units, so the caret counts as the program counts. */
static size_t read_field(uint16_t *units, size_t capacity, long *caret)
{
    char path[4096];
    size_t count = 0;
    desktop_path(path, sizeof path, "text");
    FILE *file = fopen(path, "rb");
    if (file) {
        int c;
        while ((c = fgetc(file)) != EOF && count + 2 < capacity) {
            uint32_t point = c, extra = 0;
            if (c >= 0xF0) { point = c & 0x07; extra = 3; }
            else if (c >= 0xE0) { point = c & 0x0F; extra = 2; }
            else if (c >= 0xC0) { point = c & 0x1F; extra = 1; }
            while (extra-- > 0 && (c = fgetc(file)) != EOF) point = (point << 6) | (c & 0x3F);
            if (point >= 0x10000) {
                point -= 0x10000;
                units[count++] = 0xD800 | (point >> 10);
                units[count++] = 0xDC00 | (point & 0x3FF);
            } else {
                units[count++] = point;
            }
        }
        fclose(file);
    }
    *caret = count;
    desktop_path(path, sizeof path, "caret");
    file = fopen(path, "r");
    if (file) {
        if (fscanf(file, "%ld", caret) != 1) *caret = count;
        fclose(file);
    }
    if (*caret < 0) *caret = 0;
    if ((size_t)*caret > count) *caret = count;
    return count;
}

static void write_field(const uint16_t *units, size_t count, long caret)
{
    char path[4096];
    desktop_path(path, sizeof path, "text");
    FILE *file = fopen(path, "wb");
    if (!file) return;
    write_utf8(file, units, count);
    fclose(file);
    desktop_path(path, sizeof path, "caret");
    file = fopen(path, "w");
    if (file) { fprintf(file, "%ld", caret); fclose(file); }
}

/* unit 0 with a virtual key edits by key; otherwise the unit is inserted at the caret. */
static void type_into_field(uint16_t vk, uint16_t unit)
{
    static uint16_t units[1 << 20];
    long caret;
    pthread_mutex_lock(&lock);
    size_t count = read_field(units, sizeof units / sizeof *units, &caret);
    if (unit == 0) {
        if (vk >= 'A' && vk <= 'Z') unit = shift_down ? vk : vk + 32;
        else if ((vk >= '0' && vk <= '9') || vk == ' ') unit = vk;
        else if (vk == 0xBA) unit = ';';
        else if (vk == 0x0D) unit = '\n';
    }
    if (unit != 0 && count + 2 < sizeof units / sizeof *units) {
        memmove(units + caret + 1, units + caret, (count - caret) * sizeof *units);
        units[caret++] = unit;
        count++;
    } else if (vk == 0x08 && caret > 0) {
        memmove(units + caret - 1, units + caret, (count - caret) * sizeof *units);
        caret--;
        count--;
    } else if (vk == 0x25 && caret > 0) caret--;
    else if (vk == 0x27 && (size_t)caret < count) caret++;
    else if (vk == 0x24) { while (caret > 0 && units[caret - 1] != '\n') caret--; }
    else if (vk == 0x23) { while ((size_t)caret < count && units[caret] != '\n') caret++; }
    write_field(units, count, caret);
    pthread_mutex_unlock(&lock);
}

static uint32_t tick_count(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

/* Offers one key event to the hook; returns whether the hook swallowed it. */
static int offer_to_hook(uint16_t vk, int down, uint32_t flags)
{
    hook_procedure procedure = hook;
    hook_data data = { vk, 0, flags, tick_count(), 0 };
    return procedure && procedure(0, down ? WM_KEYDOWN : WM_KEYUP, &data) != 0;
}

static void press(uint16_t vk, int down, uint32_t flags, uint16_t unit)
{
    if (vk == 0x10 || vk == 0xA0 || vk == 0xA1) shift_down = down;
    if (vk == 0x11 || vk == 0xA2 || vk == 0xA3) control_down = down;
    if (vk == 0x12 || vk == 0xA4 || vk == 0xA5) alt_down = down;
    if (!offer_to_hook(vk, down, flags) && down && !control_down && !alt_down)
        type_into_field(vk, unit);
}

static FILE *keyboard;

static void *read_keyboard(void *argument)
{
    int generation = (int)(intptr_t)argument;
    FILE *file = keyboard;
    char line[128];
    while (generation == hook_generation) {
        long position = ftell(file);
        if (fgets(line, sizeof line, file) && strchr(line, '\n')) {
            char direction[8];
            unsigned vk;
            if (sscanf(line, "%7s %i", direction, &vk) == 2)
                press((uint16_t)vk, strcmp(direction, "down") == 0, 0, 0);
        } else {
            clearerr(file);
            fseek(file, position, SEEK_SET);
            usleep(5000);
        }
    }
    fclose(file);
    return NULL;
}

void *SetWindowsHookEx(int type, hook_procedure procedure, void *module, uint32_t thread_id)
{
    pthread_t thread;
    char path[4096];
    if (type != 13 || hook) { errno = EINVAL; return NULL; }
    /* Only keys appended from now on are read. */
    desktop_path(path, sizeof path, "keys");
    if (!(keyboard = fopen(path, "a+"))) return NULL;
    fseek(keyboard, 0, SEEK_END);
    hook = procedure;
    pthread_create(&thread, NULL, read_keyboard, (void *)(intptr_t)++hook_generation);
    pthread_detach(thread);
    return (void *)procedure;
}

int UnhookWindowsHookEx(void *handle)
{
    if (!hook || handle != (void *)hook) return 0;
    hook = NULL;
    hook_generation++;
    return 1;
}

intptr_t CallNextHookEx(void *handle, int code, uintptr_t message, void *data)
{
    return 0;
}

uint32_t MapVirtualKey(uint32_t code, uint32_t map_type)
{
    if (map_type != 0) return 0;
    switch (code) {
        case 0x08: return 0x0E;
        case 0x0D: return 0x1C;
        case 0x20: return 0x39;
        default: return 0;
    }
}

uint32_t SendInput(uint32_t count, input *inputs, int size)
{
    if (size != (int)sizeof(input)) { errno = EINVAL; return 0; }
    for (uint32_t i = 0; i < count; i++) {
        keyboard_input *key = &inputs[i].data.keyboard;
        if (inputs[i].type != 1) { errno = EINVAL; return i; }
        uint16_t vk = key->vk;
        if (key->flags & KEYEVENTF_SCANCODE)
            vk = key->scan == 0x39 ? 0x20 : key->scan == 0x0E ? 0x08 : key->scan == 0x1C ? 0x0D : 0;
        /* Injected keys pass the hook too, marked as injected; a Unicode key has no virtual key. */
        press(key->flags & KEYEVENTF_UNICODE ? 0xE7 : vk, !(key->flags & KEYEVENTF_KEYUP), LLKHF_INJECTED,
              key->flags & KEYEVENTF_UNICODE ? key->scan : 0);
    }
    return count;
}
