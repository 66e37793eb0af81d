/*
 * coredll.c: a plain stand-in for the Windows CE device (coredll.dll, toolhelp.dll and the HAL),
 * built into libcoredll.so beside NorsaNex.exe so that the program runs under Mono. It is not the
 * device: it keeps the device's state (backlight, taskbar, work area, registry, events) in memory
 * for this process and writes one "coredll:" line to standard error for each call that changes it.
 * Handles are small positive numbers; strings arrive as UTF-8, as Mono marshals them.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_ALREADY_EXISTS 183
#define IOCTL_HAL_BL_CONTROL 0x01013E9C
#define MAX_HANDLES 1024
#define MAX_KEYS 128
#define MAX_VALUES 32
#define MAX_EVENTS 64

typedef struct { int left, top, right, bottom; } RECT;

enum { H_FREE, H_MUTEX, H_EVENT, H_KEY, H_WINDOW };
static struct { int kind, fd, index; } handles[MAX_HANDLES];
static __thread int last_error;

struct value { char name[256]; unsigned type, size; unsigned char *data; };
static struct key { int used; unsigned root; char path[512]; int nvalues; struct value values[MAX_VALUES]; } keys[MAX_KEYS];
static struct { int used, manual, state; char name[256]; } events[MAX_EVENTS];

static int ready, backlight;
static int taskbar_visible = 1;
static RECT taskbar = { 0, 246, 480, 272 }, workarea = { 0, 0, 480, 246 };

#define say(...) (fprintf(stderr, "coredll: " __VA_ARGS__), fputc('\n', stderr))

static struct key *find_key(unsigned root, const char *path);
static struct key *add_key(unsigned root, const char *path);

static void start(void)
{
	const char *level = getenv("COREDLL_BACKLIGHT");
	if (ready)
		return;
	ready = 1;
	backlight = level ? atoi(level) : 8;
	for (unsigned root = 0; root < 4; root++)
		add_key(root, "");
	add_key(2, "System\\CurrentControlSet\\Control\\Power\\Timeouts");
}

static intptr_t new_handle(int kind, int fd, int index)
{
	for (int i = 0; i < MAX_HANDLES; i++)
		if (handles[i].kind == H_FREE) {
			handles[i].kind = kind;
			handles[i].fd = fd;
			handles[i].index = index;
			return i + 1;
		}
	return 0;
}

static int handle_of(intptr_t h, int kind)
{
	if (h > 0 && h <= MAX_HANDLES && handles[h - 1].kind == kind)
		return (int)h - 1;
	last_error = ERROR_INVALID_HANDLE;
	return -1;
}

int GetLastError(void)
{
	return last_error;
}

/* A named mutex is a lock file in the temp folder, held with flock while its first holder lives. */
int CreateMutexW(void *attributes, int owner, const char *name)
{
	char path[512];
	const char *dir = getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp";
	int fd, n = snprintf(path, sizeof path, "%s/coredll-mutex-", dir);
	for (const char *c = name ? name : ""; *c && n < (int)sizeof path - 6; c++)
		path[n++] = *c == '/' || *c == '\\' ? '_' : *c;
	strcpy(path + n, ".lock");
	fd = open(path, O_RDWR | O_CREAT, 0666);
	if (fd < 0)
		return 0;
	if (flock(fd, LOCK_EX | LOCK_NB) != 0) {
		close(fd);
		last_error = ERROR_ALREADY_EXISTS;
		return (int)new_handle(H_MUTEX, -1, 0);
	}
	say("CreateMutex %s: held by this process", name);
	last_error = 0;
	return (int)new_handle(H_MUTEX, fd, 0);
}

/* The HAL's backlight control carries the level in the input size: 9 asks for the current one. */
int KernelIoControl(unsigned code, void *in, unsigned in_size, void *out, unsigned out_size, unsigned *returned)
{
	start();
	if (code != IOCTL_HAL_BL_CONTROL)
		return 0;
	if (in_size == 9) {
		if (returned)
			*returned = backlight;
	} else {
		backlight = in_size;
		say("backlight level %d", backlight);
	}
	return 1;
}

int TouchCalibrate(void)
{
	say("TouchCalibrate: the calibration screen would run now");
	return 1;
}

/* The only window the stand-in knows is the taskbar. */
intptr_t FindWindowW(const char *class_name, const char *window_name)
{
	start();
	return class_name && strcmp(class_name, "HHTaskBar") == 0 ? new_handle(H_WINDOW, -1, 0) : 0;
}

int GetWindowRect(intptr_t window, RECT *rect)
{
	if (handle_of(window, H_WINDOW) < 0)
		return 0;
	*rect = taskbar;
	return 1;
}

int MoveWindow(intptr_t window, int x, int y, int width, int height, int repaint)
{
	if (handle_of(window, H_WINDOW) < 0)
		return 0;
	taskbar = (RECT){ x, y, x + width, y + height };
	say("taskbar moved to %d,%d,%d,%d", taskbar.left, taskbar.top, taskbar.right, taskbar.bottom);
	return 1;
}

int ShowWindow(intptr_t window, int command)
{
	int was = taskbar_visible;
	if (handle_of(window, H_WINDOW) < 0)
		return 0;
	taskbar_visible = command != 0;
	say("taskbar %s", taskbar_visible ? "shown" : "hidden");
	return was;
}

int SetRect(RECT *rect, int left, int top, int right, int bottom)
{
	*rect = (RECT){ left, top, right, bottom };
	return 1;
}

int SystemParametersInfo(unsigned action, unsigned param, void *value, unsigned ini)
{
	start();
	if (action == 47) {
		workarea = *(RECT *)value;
		say("work area %d,%d,%d,%d", workarea.left, workarea.top, workarea.right, workarea.bottom);
	} else if (action == 48)
		*(RECT *)value = workarea;
	else
		return 0;
	return 1;
}

/* The registry: keys under the four root handles 0x80000000 to 0x80000003, compared case-insensitively. */
static struct key *find_key(unsigned root, const char *path)
{
	for (int i = 0; i < MAX_KEYS; i++)
		if (keys[i].used && keys[i].root == root && strcasecmp(keys[i].path, path) == 0)
			return &keys[i];
	return NULL;
}

static struct key *add_key(unsigned root, const char *path)
{
	struct key *key = find_key(root, path);
	for (int i = 0; !key && i < MAX_KEYS; i++)
		if (!keys[i].used) {
			key = &keys[i];
			memset(key, 0, sizeof *key);
			key->used = 1;
			key->root = root;
			snprintf(key->path, sizeof key->path, "%s", path);
		}
	return key;
}

/* Gives the root and the full path of sub under the key handle hkey; 0 when hkey is no key. */
static int key_path(uintptr_t hkey, const char *sub, unsigned *root, char *path, size_t size)
{
	const char *parent = "";
	int h;
	start();
	if (hkey >= 0x80000000u && hkey <= 0x80000003u)
		*root = (unsigned)(hkey - 0x80000000u);
	else if ((h = handle_of((intptr_t)hkey, H_KEY)) >= 0) {
		*root = keys[handles[h].index].root;
		parent = keys[handles[h].index].path;
	} else
		return 0;
	while (sub && *sub == '\\')
		sub++;
	snprintf(path, size, "%s%s%s", parent, *parent && sub && *sub ? "\\" : "", sub ? sub : "");
	return 1;
}

static struct key *open_key(uintptr_t hkey)
{
	unsigned root;
	char path[512];
	return key_path(hkey, NULL, &root, path, sizeof path) ? find_key(root, path) : NULL;
}

static struct value *find_value(struct key *key, const char *name)
{
	for (int i = 0; i < key->nvalues; i++)
		if (strcasecmp(key->values[i].name, name ? name : "") == 0)
			return &key->values[i];
	return NULL;
}

int RegOpenKeyEx(uintptr_t hkey, const char *sub, unsigned options, unsigned access, uintptr_t *result)
{
	unsigned root;
	char path[512];
	struct key *key;
	if (!key_path(hkey, sub, &root, path, sizeof path))
		return ERROR_INVALID_HANDLE;
	if (!(key = find_key(root, path)))
		return ERROR_FILE_NOT_FOUND;
	*result = (uintptr_t)new_handle(H_KEY, -1, (int)(key - keys));
	return 0;
}

int RegSetValueEx(uintptr_t hkey, const char *name, unsigned reserved, unsigned type, const void *data, unsigned size)
{
	struct key *key = open_key(hkey);
	struct value *value;
	if (!key)
		return ERROR_INVALID_HANDLE;
	if (!(value = find_value(key, name))) {
		if (key->nvalues == MAX_VALUES)
			return 14; /* ERROR_OUTOFMEMORY */
		value = &key->values[key->nvalues++];
		snprintf(value->name, sizeof value->name, "%s", name ? name : "");
		value->data = NULL;
	}
	free(value->data);
	value->data = malloc(size ? size : 1);
	memcpy(value->data, data, size);
	value->type = type;
	value->size = size;
	if (type == 4 && size == 4)
		say("RegSetValueEx %s\\%s = DWORD %u", key->path, value->name, *(const unsigned *)data);
	else
		say("RegSetValueEx %s\\%s: type %u, %u bytes", key->path, value->name, type, size);
	return 0;
}

int RegCloseKey(uintptr_t hkey)
{
	int h;
	if (hkey >= 0x80000000u && hkey <= 0x80000003u)
		return 0;
	if ((h = handle_of((intptr_t)hkey, H_KEY)) < 0)
		return ERROR_INVALID_HANDLE;
	handles[h].kind = H_FREE;
	return 0;
}

/* Events: a named event is shared by its name. EventModify: 1 pulse, 2 reset, 3 set. */
intptr_t CreateEvent(void *attributes, int manual, int initial, const char *name)
{
	int free_slot = -1;
	for (int i = 0; i < MAX_EVENTS; i++) {
		if (events[i].used && name && strcmp(events[i].name, name) == 0) {
			last_error = ERROR_ALREADY_EXISTS;
			return new_handle(H_EVENT, -1, i);
		}
		if (!events[i].used && free_slot < 0)
			free_slot = i;
	}
	if (free_slot < 0)
		return 0;
	events[free_slot].used = 1;
	events[free_slot].manual = manual;
	events[free_slot].state = initial;
	snprintf(events[free_slot].name, sizeof events[free_slot].name, "%s", name ? name : "");
	say("CreateEvent %s", events[free_slot].name);
	last_error = 0;
	return new_handle(H_EVENT, -1, free_slot);
}

int EventModify(intptr_t event, unsigned action)
{
	int h = handle_of(event, H_EVENT);
	if (h < 0 || action < 1 || action > 3)
		return 0;
	events[handles[h].index].state = action == 3;
	say("event %s %s", events[handles[h].index].name, action == 1 ? "pulsed" : action == 2 ? "reset" : "set");
	return 1;
}

int CloseHandle(intptr_t handle)
{
	if (handle <= 0 || handle > MAX_HANDLES || handles[handle - 1].kind == H_FREE) {
		last_error = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (handles[handle - 1].fd >= 0)
		close(handles[handle - 1].fd);
	handles[handle - 1].kind = H_FREE;
	return 1;
}
