/* Stand-in for Windows' user32.dll, and the two kernel32.dll calls the bridge makes, so that it runs
   under Mono on Linux: only the members it calls, on a plain desktop kept in files in one folder,
   named by USER32_DESKTOP (default /tmp/user32), that all processes share.
   - A window is a file named by its handle. Its first line is
     "pid parent visible enabled x y width height title" (parent 0 for a top-level window, the client
     area on the screen in physical pixels); the lines after it are its properties, "name value".
     It exists while its file does and its owner process is alive. A later (higher) handle lies
     over an earlier one, and a child over its parent.
   - "foreground" holds the foreground window's handle.
   - "input" takes wheel turns, "x y delta" a line; "delivered" gets each turn the hook let through.
   Build: gcc -shared -fPIC -pthread -o libuser32.so user32.c */
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef intptr_t HWND;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { POINT point; uint32_t data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef intptr_t (*MouseProc)(int code, intptr_t message, MSLLHOOKSTRUCT *data);
typedef int (*EnumProc)(HWND window, intptr_t param);
typedef struct { int pid, visible, enabled, x, y, width, height; long parent; char title[1024]; } Window;
enum { GET, SET, REMOVE };

static struct { MouseProc proc; int input; volatile int stop; pthread_t thread; } hook;

static char *desktop(const char *name, char *path) {
  const char *folder = getenv("USER32_DESKTOP");
  snprintf(path, 4096, "%s/%s", folder && *folder ? folder : "/tmp/user32", name);
  return path;
}

static char *window_path(HWND handle, char *path) {
  char name[32];
  snprintf(name, sizeof name, "%ld", (long)handle);
  return desktop(name, path);
}

static HWND handle_of(const char *name) {
  return *name && name[strspn(name, "0123456789")] == 0 ? atol(name) : 0;
}

static int load(HWND handle, Window *w) {
  char path[4096], line[1200]; int skip = 0;
  FILE *file = handle ? fopen(window_path(handle, path), "r") : NULL;
  if (!file) return 0;
  int parsed = fgets(line, sizeof line, file) && sscanf(line, "%d %ld %d %d %d %d %d %d%n", &w->pid, &w->parent,
      &w->visible, &w->enabled, &w->x, &w->y, &w->width, &w->height, &skip) == 8;
  fclose(file);
  if (!parsed || w->pid <= 0 || (kill(w->pid, 0) && errno != EPERM)) return 0;
  line[strcspn(line, "\n")] = 0;
  snprintf(w->title, sizeof w->title, "%s", line + skip + (line[skip] == ' '));
  return 1;
}

static HWND next_window(DIR *folder, Window *w) {
  struct dirent *entry; HWND handle;
  while ((entry = readdir(folder)))
    if (load(handle = handle_of(entry->d_name), w)) return handle;
  return 0;
}

static size_t convert(const char *to, const char *from, const void *in, size_t length, void *out, size_t size) {
  iconv_t cd = iconv_open(to, from); char *source = (char *)in, *target = out; size_t left = size;
  iconv(cd, &source, &length, &target, &left);
  iconv_close(cd);
  return size - left;
}

static char *narrow(const uint16_t *text, char *out, size_t size) {
  size_t units = 0;
  while (text[units]) units++;
  out[convert("UTF-8", "UTF-16LE", text, units * 2, out, size - 1)] = 0;
  return out;
}

static size_t widen(const char *text, uint16_t *out, size_t units) {
  return convert("UTF-16LE", "UTF-8", text, strlen(text), out, units * 2) / 2;
}

static intptr_t property(HWND handle, const uint16_t *wide, int op, intptr_t value) {
  char name[512], key[512], path[4096], temp[4200], line[4096]; long found; intptr_t old = 0; Window w;
  FILE *in = load(handle, &w) ? fopen(window_path(handle, path), "r") : NULL, *out = NULL;
  if (!in) return 0;
  narrow(wide, name, sizeof name);
  snprintf(temp, sizeof temp, "%s.%d", path, getpid());
  if (op != GET && !(out = fopen(temp, "w"))) { fclose(in); return 0; }
  for (int first = 1; fgets(line, sizeof line, in); first = 0) {
    if (!first && sscanf(line, "%511s %ld", key, &found) == 2 && !strcmp(key, name)) old = found;
    else if (out) fprintf(out, "%s%s", line, strchr(line, '\n') ? "" : "\n");
  }
  fclose(in);
  if (!out) return old;
  if (op == SET) fprintf(out, "%s %ld\n", name, (long)value);
  fclose(out);
  rename(temp, path);
  return op == SET ? 1 : old;
}

static void *read_input(void *unused) {
  char buffer[4096], path[4096], *line, *end; size_t used = 0; ssize_t count;
  while (!hook.stop) {
    if ((count = read(hook.input, buffer + used, sizeof buffer - 1 - used)) <= 0) { usleep(10000); continue; }
    used += count; buffer[used] = 0;
    for (line = buffer; (end = strchr(line, '\n')); line = end + 1) {
      MSLLHOOKSTRUCT data = {{0}}; int delta; FILE *delivered;
      *end = 0;
      if (sscanf(line, "%d %d %d", &data.point.x, &data.point.y, &delta) != 3) continue;
      data.data = (uint32_t)delta << 16;
      if (hook.proc(0, 0x20A, &data) == 0 && (delivered = fopen(desktop("delivered", path), "a"))) {
        fprintf(delivered, "%s\n", line);
        fclose(delivered);
      }
    }
    used -= line - buffer;
    memmove(buffer, line, used);
  }
  return unused;
}

int EnumWindows(EnumProc callback, intptr_t param) {
  char path[4096]; Window w; HWND handle;
  DIR *folder = opendir(desktop("", path));
  if (!folder) return 0;
  while ((handle = next_window(folder, &w)))
    if (!w.parent && !callback(handle, param)) break;
  closedir(folder);
  return 1;
}

int GetWindowTextW(HWND handle, uint16_t *text, int length) {
  Window w; uint16_t wide[1024]; size_t units;
  if (length <= 0 || !load(handle, &w)) return 0;
  units = widen(w.title, wide, 1024);
  if (units > (size_t)length - 1) units = length - 1;
  memcpy(text, wide, units * 2);
  text[units] = 0;
  return units;
}

uint32_t GetWindowThreadProcessId(HWND handle, uint32_t *pid) {
  Window w; uint32_t owner = load(handle, &w) ? w.pid : 0;
  if (pid) *pid = owner;
  return owner;
}

int IsWindow(HWND handle) { Window w; return load(handle, &w); }

int IsWindowVisible(HWND handle) { Window w; return load(handle, &w) && w.visible; }

int IsWindowEnabled(HWND handle) { Window w; return load(handle, &w) && w.enabled; }

HWND GetForegroundWindow(void) {
  char path[4096], text[32] = ""; Window w;
  FILE *file = fopen(desktop("foreground", path), "r");
  if (file) { if (!fgets(text, sizeof text, file)) text[0] = 0; fclose(file); }
  HWND handle = atol(text);
  return load(handle, &w) ? handle : 0;
}

HWND WindowFromPoint(POINT point) {
  char path[4096]; Window w, up; HWND best = 0, best_root = 0, handle, root, next; int best_depth = -1, depth;
  DIR *folder = opendir(desktop("", path));
  if (!folder) return 0;
  while ((handle = next_window(folder, &w))) {
    if (point.x < w.x || point.y < w.y || point.x >= w.x + w.width || point.y >= w.y + w.height) continue;
    for (up = w, root = handle, depth = 0; depth < 64 && (next = up.parent) && load(next, &up); depth++) root = next;
    if (root > best_root || (root == best_root && depth > best_depth)) { best = handle; best_root = root; best_depth = depth; }
  }
  closedir(folder);
  return best;
}

int IsChild(HWND parent, HWND child) {
  Window w;
  for (int depth = 0; depth < 64 && load(child, &w) && w.parent; depth++, child = w.parent)
    if (w.parent == parent) return 1;
  return 0;
}

int ScreenToClient(HWND handle, POINT *point) {
  Window w;
  if (!load(handle, &w)) return 0;
  point->x -= w.x;
  point->y -= w.y;
  return 1;
}

int GetClientRect(HWND handle, RECT *rect) {
  Window w;
  if (!load(handle, &w)) return 0;
  *rect = (RECT){0, 0, w.width, w.height};
  return 1;
}

int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }

int SetPropW(HWND handle, const uint16_t *name, intptr_t value) { return property(handle, name, SET, value); }

intptr_t GetPropW(HWND handle, const uint16_t *name) { return property(handle, name, GET, 0); }

intptr_t RemovePropW(HWND handle, const uint16_t *name) { return property(handle, name, REMOVE, 0); }

intptr_t SetWindowsHookEx(int type, MouseProc proc, void *module, uint32_t thread) {
  char path[4096];
  if (type != 14 || hook.proc || (hook.input = open(desktop("input", path), O_RDONLY | O_CREAT, 0666)) < 0) return 0;
  lseek(hook.input, 0, SEEK_END);
  hook.proc = proc;
  hook.stop = 0;
  if (pthread_create(&hook.thread, NULL, read_input, NULL) == 0) return (intptr_t)&hook;
  close(hook.input);
  hook.proc = NULL;
  return 0;
}

int UnhookWindowsHookEx(intptr_t handle) {
  if (handle != (intptr_t)&hook || !hook.proc) return 0;
  hook.stop = 1;
  pthread_join(hook.thread, NULL);
  close(hook.input);
  hook.proc = NULL;
  return 1;
}

intptr_t CallNextHookEx(intptr_t handle, int code, intptr_t message, MSLLHOOKSTRUCT *data) { return 0; }

void *GetModuleHandleW(const uint16_t *name) { return name ? NULL : dlopen(NULL, RTLD_LAZY); }

uint32_t GetLongPathNameW(const uint16_t *path, uint16_t *buffer, uint32_t length) {
  char name[4096]; uint16_t wide[4096]; struct stat info; size_t units;
  if (stat(narrow(path, name, sizeof name), &info)) return 0;
  units = widen(name, wide, 4096);
  if (units >= length) return units + 1;
  memcpy(buffer, wide, units * 2);
  buffer[units] = 0;
  return units;
}
