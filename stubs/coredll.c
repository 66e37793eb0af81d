/*
 * coredll.c: a plain stand-in for the Windows CE device (coredll.dll, toolhelp.dll and the HAL),
 * built into libcoredll.so beside NorsaNex.exe so that the program runs under Mono. It is not the
 * device: it keeps the device's state (backlight, taskbar, work area, registry, events) in memory
 * for this process and writes one "coredll:" line to standard error for each call that changes it.
 * Handles are small positive numbers; strings arrive as UTF-8, as Mono marshals them.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_ALREADY_EXISTS 183
#define IOCTL_HAL_BL_CONTROL 0x01013E9C
#define IOCTL_HAL_REBOOT 0x0101003C
#define MAX_HANDLES 1024
#define MAX_KEYS 128
#define MAX_VALUES 32
#define MAX_EVENTS 64

typedef struct { int left, top, right, bottom; } RECT;

enum { H_FREE, H_MUTEX, H_EVENT, H_KEY, H_WINDOW, H_PROCESS, H_SNAPSHOT };
/* index: the event, the key or the process id; ended: the process has ended; data: the snapshot. */
static struct { int kind, fd, index, ended; void *data; } handles[MAX_HANDLES];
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
			handles[i].ended = 0;
			handles[i].data = NULL;
			return i + 1;
		}
	return 0;
}

static int kind_of(intptr_t h)
{
	return h > 0 && h <= MAX_HANDLES ? handles[h - 1].kind : H_FREE;
}

static int handle_of(intptr_t h, int kind)
{
	if (kind_of(h) == kind)
		return (int)h - 1;
	last_error = ERROR_INVALID_HANDLE;
	return -1;
}

int GetLastError(void)
{
	return last_error;
}

/* A named mutex is a lock file in the temp folder, held with flock while its first holder lives.
 * Its last error goes to errno as well, which Mono hands to Marshal.GetLastWin32Error. */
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
		errno = last_error = ERROR_ALREADY_EXISTS;
		return (int)new_handle(H_MUTEX, -1, 0);
	}
	say("CreateMutex %s: held by this process", name ? name : "");
	errno = last_error = 0;
	return (int)new_handle(H_MUTEX, fd, 0);
}

/* The HAL's backlight control carries the level in the input size: 9 asks for the current one. */
int KernelIoControl(unsigned code, void *in, unsigned in_size, void *out, unsigned out_size, unsigned *returned)
{
	start();
	if (code == IOCTL_HAL_REBOOT) {
		say("soft reset requested (this machine is not reset)");
		return 1;
	}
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

static int is_root(uintptr_t hkey)
{
	return hkey >= 0x80000000u && hkey <= 0x80000003u;
}

/* Gives the root and the full path of sub under the key handle hkey; 0 when hkey is no key. */
static int key_path(uintptr_t hkey, const char *sub, unsigned *root, char *path, size_t size)
{
	const char *parent = "";
	int h;
	start();
	if (is_root(hkey))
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

int RegCreateKeyEx(uintptr_t hkey, const char *sub, unsigned reserved, char *class_name, unsigned options,
		   unsigned access, void *security, uintptr_t *result, unsigned *disposition)
{
	unsigned root;
	char path[512];
	struct key *key;
	int created;
	if (!key_path(hkey, sub, &root, path, sizeof path))
		return ERROR_INVALID_HANDLE;
	created = !find_key(root, path);
	for (char *c = strchr(path, '\\'); c; c = strchr(c + 1, '\\')) {
		*c = 0;
		add_key(root, path);
		*c = '\\';
	}
	if (!(key = add_key(root, path)))
		return 14; /* ERROR_OUTOFMEMORY */
	if (created)
		say("RegCreateKeyEx %s", path);
	if (disposition)
		*disposition = created ? 1 : 2; /* REG_CREATED_NEW_KEY, REG_OPENED_EXISTING_KEY */
	*result = (uintptr_t)new_handle(H_KEY, -1, (int)(key - keys));
	return 0;
}

/* Deletes the key and every key below it. */
int RegDeleteKey(uintptr_t hkey, const char *sub)
{
	unsigned root;
	char path[512];
	size_t n;
	if (!key_path(hkey, sub, &root, path, sizeof path))
		return ERROR_INVALID_HANDLE;
	if (!find_key(root, path))
		return ERROR_FILE_NOT_FOUND;
	n = strlen(path);
	for (int i = 0; i < MAX_KEYS; i++)
		if (keys[i].used && keys[i].root == root && strncasecmp(keys[i].path, path, n) == 0
		    && (keys[i].path[n] == 0 || keys[i].path[n] == '\\')) {
			for (int v = 0; v < keys[i].nvalues; v++)
				free(keys[i].values[v].data);
			keys[i].used = 0;
		}
	say("RegDeleteKey %s", path);
	return 0;
}

/* Finds the value name under the key handle hkey: 0, or the error. */
static int value_of(uintptr_t hkey, const char *name, struct key **key, struct value **value)
{
	if (!(*key = open_key(hkey)))
		return ERROR_INVALID_HANDLE;
	return (*value = find_value(*key, name)) ? 0 : ERROR_FILE_NOT_FOUND;
}

int RegQueryValueEx(uintptr_t hkey, const char *name, void *reserved, unsigned *type, unsigned char *data, unsigned *size)
{
	struct key *key;
	struct value *value;
	int error = value_of(hkey, name, &key, &value);
	if (error)
		return error;
	if (type)
		*type = value->type;
	if (data && size && *size < value->size) {
		*size = value->size;
		return ERROR_MORE_DATA;
	}
	if (data)
		memcpy(data, value->data, value->size);
	if (size)
		*size = value->size;
	return 0;
}

int RegDeleteValue(uintptr_t hkey, const char *name)
{
	struct key *key;
	struct value *value;
	int error = value_of(hkey, name, &key, &value);
	if (error)
		return error;
	say("RegDeleteValue %s\\%s", key->path, value->name);
	free(value->data);
	*value = key->values[--key->nvalues];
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
	if (is_root(hkey))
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

static int process_ended(int h)
{
	int status;
	pid_t pid = handles[h].index, r;
	if (!handles[h].ended) {
		r = waitpid(pid, &status, WNOHANG);
		handles[h].ended = r == pid || (r < 0 && kill(pid, 0) != 0 && errno == ESRCH);
	}
	return handles[h].ended;
}

/* A process handle waits up to milliseconds (-1: no limit) for the process to end. An event answers
 * at once: WAIT_OBJECT_0 (0) where it is set, and a wait resets an auto-reset event; WAIT_TIMEOUT
 * (0x102) where it is not. */
int WaitForSingleObject(intptr_t handle, int milliseconds)
{
	int h = (int)handle - 1;
	switch (kind_of(handle)) {
	case H_PROCESS:
		for (int waited = 0; !process_ended(h); waited += 10) {
			if (milliseconds != -1 && waited >= milliseconds)
				return 0x102;
			usleep(10000);
		}
		return 0;
	case H_EVENT:
		if (!events[handles[h].index].state)
			return 0x102;
		if (!events[handles[h].index].manual)
			events[handles[h].index].state = 0;
		return 0;
	}
	last_error = ERROR_INVALID_HANDLE;
	return -1; /* WAIT_FAILED */
}

int CloseHandle(intptr_t handle)
{
	if (kind_of(handle) == H_FREE) {
		last_error = ERROR_INVALID_HANDLE;
		return 0;
	}
	if (handles[handle - 1].fd >= 0)
		close(handles[handle - 1].fd);
	free(handles[handle - 1].data);
	handles[handle - 1].kind = H_FREE;
	return 1;
}

void *LocalAlloc(int flags, int size)
{
	return flags & 0x40 ? calloc(1, size) : malloc(size); /* LMEM_ZEROINIT */
}

void LocalFree(void *memory)
{
	free(memory);
}

/* Starting programs: the words of cmdLine are the arguments; nothing waits here. */
static pid_t spawn(char **argv)
{
	pid_t pid;
	if (posix_spawnp(&pid, argv[0], NULL, NULL, argv, environ) != 0) {
		last_error = ERROR_FILE_NOT_FOUND;
		return 0;
	}
	say("started %s: process %d", argv[0], (int)pid);
	return pid;
}

/* SHELLEXECUTEEX up to lpFile, the UTF-16 path that is started; the rest is not read. */
struct shell_execute { unsigned size, mask; void *window, *verb; char *file; };

int ShellExecuteEx(struct shell_execute *info)
{
	char file[1024], *out = file, *in = info->file, *argv[] = { file, NULL };
	size_t in_left = 0, out_left = sizeof file - 1;
	iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
	while (in[in_left] || in[in_left + 1])
		in_left += 2;
	iconv(utf8, &in, &in_left, &out, &out_left);
	iconv_close(utf8);
	*out = 0;
	return spawn(argv) != 0;
}

struct process_information { intptr_t process, thread; int process_id, thread_id; };

int CreateProcess(const char *image, const char *command_line, void *process_attributes, void *thread_attributes,
		  int inherit, int flags, void *environment, void *directory, void *startup, struct process_information *info)
{
	char words[1024], *argv[64] = { (char *)image };
	int argc = 1;
	pid_t pid;
	snprintf(words, sizeof words, "%s", command_line ? command_line : "");
	for (char *word = strtok(words, " \t"); word && argc < 63; word = strtok(NULL, " \t"))
		argv[argc++] = word;
	argv[argc] = NULL;
	if (!(pid = spawn(argv)))
		return 0;
	if (info) {
		info->process = new_handle(H_PROCESS, -1, pid);
		info->thread = new_handle(H_PROCESS, -1, pid);
		info->process_id = info->thread_id = pid;
	}
	return 1;
}

intptr_t OpenProcess(int access, int inherit, int pid)
{
	if (kill(pid, 0) != 0 && errno != EPERM) {
		last_error = ERROR_INVALID_PARAMETER;
		return 0;
	}
	return new_handle(H_PROCESS, -1, pid);
}

int TerminateProcess(intptr_t process, unsigned exit_code)
{
	int h = handle_of(process, H_PROCESS);
	if (h < 0 || kill(handles[h].index, SIGKILL) != 0)
		return 0;
	say("process %d terminated", handles[h].index);
	return 1;
}

/* Toolhelp: a snapshot of this machine's processes, read from /proc. */
struct snapshot { int count, next; struct { unsigned id, threads, base; char name[256]; } entries[]; };

intptr_t CreateToolhelp32Snapshot(unsigned flags, unsigned process_id)
{
	struct snapshot *snap;
	struct dirent *entry;
	DIR *proc = flags & 2 ? opendir("/proc") : NULL; /* TH32CS_SNAPPROCESS */
	char path[300], line[1024], *name, *end, *field;
	FILE *stat;
	intptr_t handle;
	if (!proc)
		return -1;
	snap = calloc(1, sizeof *snap);
	while ((entry = readdir(proc))) {
		snprintf(path, sizeof path, "/proc/%s/stat", entry->d_name);
		if (!atoi(entry->d_name) || !(stat = fopen(path, "r")))
			continue;
		name = fgets(line, sizeof line, stat) ? strchr(line, '(') : NULL;
		fclose(stat);
		if (!name || !(end = strrchr(name, ')')))
			continue;
		*end = 0;
		snap = realloc(snap, sizeof *snap + (snap->count + 1) * sizeof snap->entries[0]);
		snap->entries[snap->count].id = atoi(entry->d_name);
		snprintf(snap->entries[snap->count].name, sizeof snap->entries[0].name, "%s", name + 1);
		/* After the name: field 3 is the state, 20 the thread count and 26 the start of the code. */
		field = strtok(end + 1, " ");
		for (int i = 3; field; field = strtok(NULL, " "), i++)
			if (i == 20)
				snap->entries[snap->count].threads = strtoul(field, NULL, 10);
			else if (i == 26)
				snap->entries[snap->count].base = (unsigned)strtoull(field, NULL, 10);
		snap->count++;
	}
	closedir(proc);
	if (!(handle = new_handle(H_SNAPSHOT, -1, 0))) {
		free(snap);
		return -1;
	}
	handles[handle - 1].data = snap;
	return handle;
}

/* Fills PROCESSENTRY32 as App.cs lays it out: dwSize 564, th32ProcessID at 8, cntThreads at 20,
 * the name at 36 in UTF-16 (widened byte by byte) and th32MemoryBase at 556. */
static int next_process(intptr_t handle, unsigned char *entry, int first)
{
	int h = handle_of(handle, H_SNAPSHOT);
	struct snapshot *snap;
	if (h < 0)
		return 0;
	snap = handles[h].data;
	if (*(unsigned *)entry != 564) {
		last_error = ERROR_INVALID_PARAMETER;
		return 0;
	}
	if (first)
		snap->next = 0;
	if (snap->next >= snap->count) {
		last_error = 18; /* ERROR_NO_MORE_FILES */
		return 0;
	}
	memset(entry + 4, 0, 560);
	memcpy(entry + 8, &snap->entries[snap->next].id, 4);
	memcpy(entry + 20, &snap->entries[snap->next].threads, 4);
	for (int i = 0; i < 259 && snap->entries[snap->next].name[i]; i++)
		entry[36 + 2 * i] = snap->entries[snap->next].name[i];
	memcpy(entry + 556, &snap->entries[snap->next].base, 4);
	snap->next++;
	return 1;
}

int Process32First(intptr_t snapshot, unsigned char *entry)
{
	return next_process(snapshot, entry, 1);
}

int Process32Next(intptr_t snapshot, unsigned char *entry)
{
	return next_process(snapshot, entry, 0);
}

int CloseToolhelp32Snapshot(intptr_t snapshot)
{
	return kind_of(snapshot) == H_SNAPSHOT && CloseHandle(snapshot);
}

/* The stand-in has no window system, so no window holds the mouse capture. */
intptr_t GetCapture(void)
{
	return 0;
}
