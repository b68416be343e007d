/* Stand-in for the native screen recorder library that RecorderDll loads (libffmpeg_writer.so).
   It records with Debian's ffmpeg in a child process: x11grab from $DISPLAY at the given size and
   frame rate, the given encoder, into the given file. Stop sends SIGINT, so ffmpeg closes the file whole. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

typedef void (*log_callback)(const char *msg);
typedef void (*stop_callback)(void);

extern char **environ;
static log_callback on_log;
static stop_callback on_stop;
static int width, height, fps, encoder;
static char file[4096];
static pid_t pid;
static int err_fd = -1;
static volatile int running, stopping;
static pthread_t watcher;
static int has_watcher;

static void log_line(const char *fmt, ...)
{
    char buf[1024];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    if (on_log)
        on_log(buf);
}

void ffmpeg_writer_SetLogCallback(log_callback cb) { on_log = cb; }
void ffmpeg_writer_SetStopCallback(stop_callback cb) { on_stop = cb; }

/* The file name comes as a UTF-16 string (CharSet.Unicode); ffmpeg takes UTF-8. */
static int utf16_to_utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (n + 5 > size)
            return 0;
        if (c < 0x80)
            out[n++] = c;
        else if (c < 0x800)
            out[n++] = 0xC0 | c >> 6, out[n++] = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            out[n++] = 0xE0 | c >> 12, out[n++] = 0x80 | (c >> 6 & 0x3F), out[n++] = 0x80 | (c & 0x3F);
        else
            out[n++] = 0xF0 | c >> 18, out[n++] = 0x80 | (c >> 12 & 0x3F), out[n++] = 0x80 | (c >> 6 & 0x3F),
            out[n++] = 0x80 | (c & 0x3F);
    }
    out[n] = 0;
    return n > 0;
}

int ffmpeg_writer_InitW(int w, int h, const uint16_t *filename, int rate, int enc)
{
    if (running || w <= 0 || h <= 0 || rate <= 0 || enc < 0 || enc > 1 || !filename ||
        !utf16_to_utf8(filename, file, sizeof file)) {
        log_line("InitW refused: running %d, %dx%d, %d fps, encoder %d", running, w, h, rate, enc);
        return 0;
    }
    width = w, height = h, fps = rate, encoder = enc;
    return 1;
}

/* Passes ffmpeg's messages to the log callback; when ffmpeg ends without Stop, calls the stop callback. */
static void *watch(void *arg)
{
    char line[1024];
    FILE *err = fdopen(err_fd, "r");
    while (fgets(line, sizeof line, err)) {
        line[strcspn(line, "\r\n")] = 0;
        log_line("%s", line);
    }
    fclose(err);
    int status = 0;
    waitpid(pid, &status, 0);
    running = 0;
    log_line("ffmpeg ended, exit code %d", WIFEXITED(status) ? WEXITSTATUS(status) : 128 + WTERMSIG(status));
    if (!stopping && on_stop)
        on_stop();
    return arg;
}

int ffmpeg_writer_Start(void)
{
    const char *display = getenv("DISPLAY");
    char size[32], rate[16];
    int fds[2];
    if (running || !file[0])
        return 0;
    if (!display) {
        log_line("DISPLAY is not set");
        return 0;
    }
    if (has_watcher)
        pthread_join(watcher, NULL), has_watcher = 0;
    snprintf(size, sizeof size, "%dx%d", width, height);
    snprintf(rate, sizeof rate, "%d", fps);
    char *argv[] = {"ffmpeg", "-hide_banner", "-nostdin", "-nostats", "-loglevel", "warning", "-y",
                    "-f", "x11grab", "-video_size", size, "-framerate", rate, "-i", (char *)display,
                    "-c:v", encoder ? "h264_nvenc" : "libx264", "-pix_fmt", "yuv420p", file, NULL};
    if (pipe2(fds, O_CLOEXEC) != 0)
        return 0;
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_adddup2(&actions, fds[1], 2);
    posix_spawn_file_actions_addclosefrom_np(&actions, 3);
    int rc = posix_spawnp(&pid, "ffmpeg", &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    close(fds[1]);
    if (rc != 0) {
        close(fds[0]);
        log_line("cannot start ffmpeg: %s", strerror(rc));
        return 0;
    }
    err_fd = fds[0];
    stopping = 0;
    running = 1;
    pthread_create(&watcher, NULL, watch, NULL);
    has_watcher = 1;
    log_line("ffmpeg started, pid %d: %s", (int)pid, file);
    return 1;
}

void ffmpeg_writer_Stop(void)
{
    if (!has_watcher)
        return;
    stopping = 1;
    if (running)
        kill(pid, SIGINT);
    pthread_join(watcher, NULL);
    has_watcher = 0;
}

int ffmpeg_writer_IsRunning(void) { return running; }
