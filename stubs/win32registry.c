/*
 * Stand-in, outside Windows, for the six Win32 calls of MOM.InstallProxy's RegistryNotification:
 * kernel32's CreateEvent, WaitForSingleObject and CloseHandle, advapi32's RegOpenKeyEx, RegCloseKey
 * and RegNotifyChangeKeyValue. A key is a folder of Mono's machine registry
 * ($MONO_REGISTRY_PATH/LocalMachine, names lowercased), and Mono writes the key's values.xml
 * whenever one of its values is set; the event waits for that write with inotify.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFF
#define KEY_WOW64_32KEY 0x0200

typedef struct
{
    int fd;
    int lastWatch;
    int subTree;
    const char *key;
} Event;

/* Only HKEY_LOCAL_MACHINE is served, as to a 64-bit program: HKLM\SOFTWARE comes from its
   Wow6432Node view only when samDesired asks for the 32-bit view. */
int RegOpenKeyEx(intptr_t key, const char *subKey, int options, int samDesired, char **resultSubKey)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    char name[PATH_MAX], path[PATH_MAX];
    struct stat st;
    int i;

    for (i = 0; subKey[i] && i < PATH_MAX - 1; i++)
        name[i] = subKey[i] == '\\' ? '/' : tolower((unsigned char)subKey[i]);
    name[i] = 0;
    if ((samDesired & KEY_WOW64_32KEY) && strncmp(name, "software", 8) == 0 && (name[8] == '/' || name[8] == 0)
        && strncmp(name + 8, "/wow6432node", 12) != 0)
        snprintf(path, sizeof path, "%s/LocalMachine/software/wow6432node%s",
                 store ? store : "/etc/mono/registry", name + 8);
    else
        snprintf(path, sizeof path, "%s/LocalMachine/%s", store ? store : "/etc/mono/registry", name);

    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return ERROR_FILE_NOT_FOUND;
    *resultSubKey = strdup(path);
    return 0;
}

int RegCloseKey(char *key)
{
    free(key);
    return 0;
}

void *CreateEvent(void *eventAttributes, int manualReset, int initialState, const char *name)
{
    Event *ev = calloc(1, sizeof *ev);
    ev->fd = inotify_init1(IN_CLOEXEC);
    return ev;
}

/* Watches dir, and with subTree the folders below it. Returns 1 when a folder watched for the
   first time already holds values.xml, so a value set before its watch is not missed. */
static int Watch(Event *ev, const char *dir)
{
    char path[PATH_MAX];
    int found = 0;
    int wd = inotify_add_watch(ev->fd, dir, IN_CLOSE_WRITE | IN_CREATE | IN_ONLYDIR);
    DIR *d;
    struct dirent *entry;

    if (wd > ev->lastWatch)
    {
        ev->lastWatch = wd;
        snprintf(path, sizeof path, "%s/values.xml", dir);
        found = access(path, F_OK) == 0;
    }
    if (ev->subTree && (d = opendir(dir)) != NULL)
    {
        while ((entry = readdir(d)) != NULL)
        {
            if (entry->d_type == DT_DIR && entry->d_name[0] != '.')
            {
                snprintf(path, sizeof path, "%s/%s", dir, entry->d_name);
                found |= Watch(ev, path);
            }
        }
        closedir(d);
    }
    return found;
}

int RegNotifyChangeKeyValue(const char *key, int watchSubTree, int notifyFilter, Event *ev, int async)
{
    if (key == NULL || ev == NULL || ev->fd < 0)
        return ERROR_INVALID_HANDLE;
    ev->key = key;
    ev->subTree = watchSubTree;
    Watch(ev, key);
    return 0;
}

/* A timeOut of INFINITE (-1) is also poll's "no timeout". */
long WaitForSingleObject(Event *ev, int timeOut)
{
    char buf[4096] __attribute__((aligned(__alignof__(struct inotify_event))));
    struct pollfd p = { ev->fd, POLLIN, 0 };

    for (;;)
    {
        int ready = poll(&p, 1, timeOut);
        ssize_t len;
        char *at;

        if (ready < 0 && errno == EINTR)
            continue;
        if (ready == 0)
            return WAIT_TIMEOUT;
        if (ready < 0 || (len = read(ev->fd, buf, sizeof buf)) <= 0)
            return WAIT_FAILED;
        for (at = buf; at < buf + len; at += sizeof(struct inotify_event) + ((struct inotify_event *)at)->len)
        {
            struct inotify_event *e = (struct inotify_event *)at;
            if (e->mask & IN_ISDIR)
            {
                if (ev->subTree && Watch(ev, ev->key))
                    return WAIT_OBJECT_0;
            }
            else if ((e->mask & IN_CLOSE_WRITE) && strcmp(e->name, "values.xml") == 0)
                return WAIT_OBJECT_0;
        }
    }
}

intptr_t CloseHandle(Event *ev)
{
    close(ev->fd);
    free(ev);
    return 1;
}
