/* Stand-in for Windows' psapi.dll, built as libpsapi.so, which Mono loads for
 * [DllImport("psapi.dll")]. A process's modules are its file-backed mappings, read from
 * /proc/PID/maps; a module's handle is the start address of its mapping. */
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <sys/types.h>

/* What Mono's Process.Handle points at; `specific` leads to the process data, which begins with
 * the pid. */
struct mono_handle {
    int type;
    unsigned ref;
    int signalled;
    int in_use;
    pthread_mutex_t m;
    pthread_cond_t c;
    void *specific;
};

static FILE *open_maps(void *process)
{
    char name[64];
    snprintf(name, sizeof name, "/proc/%d/maps",
             *(pid_t *)((struct mono_handle *)process)->specific);
    return fopen(name, "r");
}

/* Reads the next file-backed mapping whose file is not the one already in path, the previous
 * module's: its start address and path. Returns 0 at the end. */
static int next_module(FILE *maps, unsigned long *start, char *path, size_t size)
{
    char line[4352];
    unsigned long inode;
    int offset;

    while (fgets(line, sizeof line, maps)) {
        if (sscanf(line, "%lx-%*x %*s %*s %*s %lu %n", start, &inode, &offset) < 2 ||
            inode == 0 || line[offset] != '/')
            continue;
        line[strcspn(line, "\n")] = 0;
        if (strcmp(line + offset, path) == 0)
            continue;
        snprintf(path, size, "%s", line + offset);
        return 1;
    }
    return 0;
}

int EnumProcessModulesEx(void *process, void **modules, int cb, int *needed, unsigned filter)
{
    FILE *maps = open_maps(process);
    unsigned long start;
    char path[4096] = "";
    int count = 0;

    if (!maps)
        return 0;
    while (next_module(maps, &start, path, sizeof path)) {
        if ((count + 1) * (int)sizeof(void *) <= cb)
            modules[count] = (void *)start;
        count++;
    }
    fclose(maps);
    *needed = count * (int)sizeof(void *);
    return 1;
}

unsigned GetModuleFileNameEx(void *process, void *module, char *name, int size)
{
    FILE *maps;
    unsigned long start;
    char path[4096] = "";
    unsigned length = 0;

    if (size <= 0 || !(maps = open_maps(process)))
        return 0;
    while (next_module(maps, &start, path, sizeof path)) {
        if ((void *)start == module) {
            snprintf(name, size, "%s", path);
            length = strlen(name);
            break;
        }
    }
    fclose(maps);
    return length;
}
