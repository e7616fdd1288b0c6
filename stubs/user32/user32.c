/*
 * Stand-in for the Windows desktop (user32.dll and kernel32.dll), used off Windows only so that
 * the guard's own code runs unchanged under Mono. It is not part of FocusGuard.
 *
 * Every live process has one window. Its handle is the pid, and its thread id is the pid too
 * (the main thread's id on Linux). The desktop's input is read line by line from the FIFO named
 * by USER32_STUB_INPUT: "foreground <pid>" makes that process's window the foreground window,
 * and "keys <modifiers> <virtual-key>" presses a registered hotkey.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

#define EVENT_SYSTEM_FOREGROUND 0x0003
#define WINEVENT_SKIPOWNPROCESS 0x0002
#define MAX_HOOKS 64
#define MAX_ATTACHED 64
#define MAX_QUEUES 64
#define QUEUE_SIZE 32
#define MAX_HOTKEYS 64
#define MOD_NOREPEAT 0x4000
#define WM_QUIT 0x0012
#define WM_HOTKEY 0x0312

typedef void (*WinEventProc)(intptr_t hook, uint32_t event, intptr_t hwnd, int32_t idObject,
                             int32_t idChild, uint32_t eventThread, uint32_t eventTime);

struct hook
{
    int used;
    uint32_t eventMin;
    uint32_t eventMax;
    uint32_t flags;
    WinEventProc proc;
};

struct attachment
{
    int used;
    uint32_t from;
    uint32_t to;
};

struct message
{
    intptr_t hwnd;
    uint32_t message;
    intptr_t wParam;
    intptr_t lParam;
    uint32_t time;
    int32_t x;
    int32_t y;
};

struct queue
{
    int used;
    uint32_t thread;
    int count;
    struct message messages[QUEUE_SIZE];
};

struct hotkey
{
    int used;
    uint32_t thread;
    int id;
    uint32_t modifiers;
    uint32_t key;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static struct hook hooks[MAX_HOOKS];
static struct attachment attachments[MAX_ATTACHED];
static struct queue queues[MAX_QUEUES];
static struct hotkey hotkeys[MAX_HOTKEYS];
static intptr_t foreground;
static int inputStarted;

static uint32_t current_thread(void)
{
    return (uint32_t)syscall(SYS_gettid);
}

/* A handle is a window while kill(pid, 0) finds the process. */
static int is_alive(intptr_t hwnd)
{
    return hwnd > 0 && hwnd <= INT32_MAX && (kill((pid_t)hwnd, 0) == 0 || errno == EPERM);
}

static uint32_t now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* Attached input is shared both ways, so either order of the pair counts. */
static int is_attached(uint32_t a, uint32_t b)
{
    for (int i = 0; i < MAX_ATTACHED; i++)
    {
        if (attachments[i].used && ((attachments[i].from == a && attachments[i].to == b) ||
                                    (attachments[i].from == b && attachments[i].to == a)))
        {
            return 1;
        }
    }
    return 0;
}

/* Finds a thread's message queue, with the lock held; create makes one when there is none. */
static struct queue *queue_of(uint32_t thread, int create)
{
    struct queue *empty = NULL;
    for (int i = 0; i < MAX_QUEUES; i++)
    {
        if (queues[i].used && queues[i].thread == thread)
        {
            return &queues[i];
        }
        if (!queues[i].used && empty == NULL)
        {
            empty = &queues[i];
        }
    }
    if (create && empty != NULL)
    {
        *empty = (struct queue){1, thread, 0, {{0}}};
        return empty;
    }
    return NULL;
}

/* Appends a message to a thread's queue, with the lock held. */
static int post_message(uint32_t thread, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    struct queue *queue = queue_of(thread, 0);
    if (queue == NULL || queue->count == QUEUE_SIZE)
    {
        return 0;
    }
    queue->messages[queue->count++] = (struct message){0, message, wParam, lParam, now_ms(), 0, 0};
    pthread_cond_broadcast(&posted);
    return 1;
}

/* Posts WM_HOTKEY, with the hotkey's id, to the thread that registered the combination. */
static void press_keys(uint32_t modifiers, uint32_t key)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        if (hotkeys[i].used && hotkeys[i].modifiers == (modifiers & ~MOD_NOREPEAT) &&
            hotkeys[i].key == key)
        {
            post_message(hotkeys[i].thread, WM_HOTKEY, hotkeys[i].id,
                         (intptr_t)((key << 16) | hotkeys[i].modifiers));
        }
    }
    pthread_mutex_unlock(&lock);
}

/* Calls the hooks on the thread that made the change, with no lock held while a hook runs. */
static void set_foreground(intptr_t hwnd)
{
    struct hook called[MAX_HOOKS];
    intptr_t handles[MAX_HOOKS];
    int count = 0;

    pthread_mutex_lock(&lock);
    if (foreground == hwnd)
    {
        pthread_mutex_unlock(&lock);
        return;
    }
    foreground = hwnd;
    for (int i = 0; i < MAX_HOOKS; i++)
    {
        if (hooks[i].used && hooks[i].eventMin <= EVENT_SYSTEM_FOREGROUND &&
            EVENT_SYSTEM_FOREGROUND <= hooks[i].eventMax &&
            !((hooks[i].flags & WINEVENT_SKIPOWNPROCESS) && hwnd == getpid()))
        {
            called[count] = hooks[i];
            handles[count++] = i + 1;
        }
    }
    pthread_mutex_unlock(&lock);

    for (int i = 0; i < count; i++)
    {
        called[i].proc(handles[i], EVENT_SYSTEM_FOREGROUND, hwnd, 0, 0, (uint32_t)hwnd, now_ms());
    }
}

/* Reads the desktop's input, reopening the FIFO each time its writer closes it. */
static void *read_input(void *path)
{
    char line[256];
    for (;;)
    {
        FILE *input = fopen(path, "r");
        if (input == NULL)
        {
            return NULL;
        }
        while (fgets(line, sizeof line, input) != NULL)
        {
            long pid;
            unsigned int modifiers, key;
            if (sscanf(line, "foreground %ld", &pid) == 1)
            {
                set_foreground((intptr_t)pid);
            }
            else if (sscanf(line, "keys %u %u", &modifiers, &key) == 2)
            {
                press_keys(modifiers, key);
            }
        }
        fclose(input);
    }
}

intptr_t SetWinEventHook(uint32_t eventMin, uint32_t eventMax, intptr_t module, WinEventProc proc,
                         uint32_t idProcess, uint32_t idThread, uint32_t flags)
{
    intptr_t handle = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOOKS && handle == 0; i++)
    {
        if (!hooks[i].used)
        {
            hooks[i] = (struct hook){1, eventMin, eventMax, flags, proc};
            handle = i + 1;
        }
    }
    const char *path = getenv("USER32_STUB_INPUT");
    if (handle != 0 && !inputStarted && path != NULL && *path != '\0')
    {
        pthread_t reader;
        if (pthread_create(&reader, NULL, read_input, strdup(path)) == 0)
        {
            pthread_detach(reader);
            inputStarted = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return handle;
}

int UnhookWinEvent(intptr_t hook)
{
    int removed = 0;
    pthread_mutex_lock(&lock);
    if (hook > 0 && hook <= MAX_HOOKS && hooks[hook - 1].used)
    {
        hooks[hook - 1].used = 0;
        removed = 1;
    }
    pthread_mutex_unlock(&lock);
    return removed;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *processId)
{
    uint32_t id = is_alive(hwnd) ? (uint32_t)hwnd : 0;
    if (processId != NULL)
    {
        *processId = id;
    }
    return id;
}

/*
 * Follows Windows' foreground lock: the call succeeds only when there is no live foreground
 * window, the caller's process owns it, or the calling thread's input is attached to its thread.
 */
int SetForegroundWindow(intptr_t hwnd)
{
    if (!is_alive(hwnd))
    {
        return 0;
    }
    pthread_mutex_lock(&lock);
    intptr_t current = foreground;
    int allowed = !is_alive(current) || current == getpid() ||
                  is_attached(current_thread(), (uint32_t)current);
    pthread_mutex_unlock(&lock);
    if (allowed)
    {
        set_foreground(hwnd);
    }
    return allowed;
}

int ShowWindowAsync(intptr_t hwnd, int showCommand)
{
    return is_alive(hwnd);
}

int IsWindow(intptr_t hwnd)
{
    return is_alive(hwnd);
}

intptr_t GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    intptr_t current = foreground;
    pthread_mutex_unlock(&lock);
    return is_alive(current) ? current : 0;
}

int AttachThreadInput(uint32_t idAttach, uint32_t idAttachTo, int attach)
{
    int done = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_ATTACHED && !done; i++)
    {
        if (attach && !attachments[i].used)
        {
            attachments[i] = (struct attachment){1, idAttach, idAttachTo};
            done = 1;
        }
        else if (!attach && attachments[i].used && attachments[i].from == idAttach &&
                 attachments[i].to == idAttachTo)
        {
            attachments[i].used = 0;
            done = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return done;
}

uint32_t GetCurrentThreadId(void)
{
    return current_thread();
}

int BringWindowToTop(intptr_t hwnd)
{
    return is_alive(hwnd);
}

int SetWindowPos(intptr_t hwnd, intptr_t insertAfter, int x, int y, int cx, int cy, uint32_t flags)
{
    return is_alive(hwnd);
}

/* Fails when the same modifiers and key are already registered, MOD_NOREPEAT aside. */
int RegisterHotKey(intptr_t hwnd, int id, uint32_t modifiers, uint32_t key)
{
    struct hotkey *empty = NULL;
    modifiers &= ~MOD_NOREPEAT;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        if (hotkeys[i].used && hotkeys[i].modifiers == modifiers && hotkeys[i].key == key)
        {
            pthread_mutex_unlock(&lock);
            return 0;
        }
        if (!hotkeys[i].used && empty == NULL)
        {
            empty = &hotkeys[i];
        }
    }
    if (empty != NULL && queue_of(current_thread(), 1) != NULL)
    {
        *empty = (struct hotkey){1, current_thread(), id, modifiers, key};
    }
    else
    {
        empty = NULL;
    }
    pthread_mutex_unlock(&lock);
    return empty != NULL;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int removed = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOTKEYS && !removed; i++)
    {
        if (hotkeys[i].used && hotkeys[i].thread == current_thread() && hotkeys[i].id == id)
        {
            hotkeys[i].used = 0;
            removed = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return removed;
}

/* Blocks until a message is posted to the calling thread; returns 0 for WM_QUIT. */
int GetMessage(struct message *message, intptr_t hwnd, uint32_t filterMin, uint32_t filterMax)
{
    pthread_mutex_lock(&lock);
    struct queue *queue = queue_of(current_thread(), 1);
    if (queue == NULL)
    {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    while (queue->count == 0)
    {
        pthread_cond_wait(&posted, &lock);
    }
    *message = queue->messages[0];
    queue->count--;
    for (int i = 0; i < queue->count; i++)
    {
        queue->messages[i] = queue->messages[i + 1];
    }
    /* A thread that has left its message loop gives its queue back. */
    if (message->message == WM_QUIT)
    {
        queue->used = 0;
    }
    pthread_mutex_unlock(&lock);
    return message->message != WM_QUIT;
}

int PostThreadMessage(uint32_t thread, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    pthread_mutex_lock(&lock);
    int done = post_message(thread, message, wParam, lParam);
    pthread_mutex_unlock(&lock);
    return done;
}
