/*
 * Stands in for ObvoRia's native sign-in dialog (ObvoRiaSignUp32/64.dll, export ObvoRiaLogin), which
 * is not in the tree. It does the dialog's part and no more: the account and password that a user
 * would type are read from the environment (OBVORIA_ACCOUNT, OBVORIA_PASSWORD; UTF-8), handed to the
 * login callback, and the status that the callback reports through the result callback (from any
 * thread) is returned. Without an account in the environment the dialog is closed (ZS_CANCEL), as it
 * is when no status comes within a minute. Strings cross as UTF-16 (CharSet.Unicode).
 * The real dialog is modal: while it waits it runs the calling thread's message loop, where the
 * picker's result callback arrives (posted to the thread's SynchronizationContext). A program's
 * message loop here is Mono's WinForms one, so, when the program has WinForms loaded, the wait runs
 * Application.DoEvents (found through Mono's embedding API) every 10 ms.
 * .ci/run builds it with cc as libObvoRiaSignUp64.so, the name Mono tries for "ObvoRiaSignUp64.dll".
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { ZS_NONE, ZS_SUCCESS, ZS_CANCEL };

typedef void (*result_callback)(int32_t status, const uint16_t *zssid, void *caller);
typedef void (*login_callback)(const uint16_t *account, const uint16_t *password, uint8_t accept_unconfirmed,
                               void *context, result_callback result, void *caller);

struct dialog {
    pthread_mutex_t lock;
    pthread_cond_t answered;
    int done, users; /* the dialog and the result callback: freed by the last of them */
    int32_t status;
};

static void leave(struct dialog *dialog)
{
    int last;
    pthread_mutex_lock(&dialog->lock);
    last = --dialog->users == 0;
    pthread_mutex_unlock(&dialog->lock);
    if (last) {
        pthread_cond_destroy(&dialog->answered);
        pthread_mutex_destroy(&dialog->lock);
        free(dialog);
    }
}

static void on_result(int32_t status, const uint16_t *zssid, void *caller)
{
    struct dialog *dialog = caller;
    (void)zssid;
    pthread_mutex_lock(&dialog->lock);
    dialog->status = status;
    dialog->done = 1;
    pthread_cond_signal(&dialog->answered);
    pthread_mutex_unlock(&dialog->lock);
    leave(dialog);
}

/* text (UTF-8) as a new zero-terminated UTF-16 string */
static uint16_t *utf16(const char *text)
{
    const unsigned char *s = (const unsigned char *)text;
    uint16_t *out = malloc((strlen(text) + 1) * sizeof(uint16_t)), *o = out;
    while (out && *s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*s & 0xC0) == 0x80; more--)
            c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            *o++ = 0xD800 | (c - 0x10000) >> 10;
            *o++ = 0xDC00 | (c & 0x3FF);
        } else
            *o++ = c;
    }
    if (out)
        *o = 0;
    return out;
}

/* now + ms, as pthread_cond_timedwait takes it */
static struct timespec later(long ms)
{
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    t.tv_sec += ms / 1000;
    t.tv_nsec += ms % 1000 * 1000000L;
    if (t.tv_nsec >= 1000000000L) {
        t.tv_sec++;
        t.tv_nsec -= 1000000000L;
    }
    return t;
}

typedef void (*do_events)(void **exception);

/* Application.DoEvents of the program's WinForms, or NULL when it has none loaded */
static do_events message_loop(void)
{
    void *(*image_loaded)(const char *) = (void *(*)(const char *))dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = (void *(*)(void *, const char *, const char *))dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = (void *(*)(void *, const char *, int))dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*thunk)(void *) = (void *(*)(void *))dlsym(RTLD_DEFAULT, "mono_method_get_unmanaged_thunk");
    void *image, *application, *method;

    if (!image_loaded || !class_from_name || !method_from_name || !thunk || !(image = image_loaded("System.Windows.Forms")) ||
        !(application = class_from_name(image, "System.Windows.Forms", "Application")) || !(method = method_from_name(application, "DoEvents", 0)))
        return NULL;
    return (do_events)thunk(method);
}

int32_t ObvoRiaLogin(void *owner, const uint16_t *prod, const uint16_t *language, const uint16_t *account,
                     int64_t filesize, int32_t must_obvoria, login_callback callback, void *context)
{
    const char *address = getenv("OBVORIA_ACCOUNT"), *secret = getenv("OBVORIA_PASSWORD");
    struct dialog *dialog;
    struct timespec wait;
    uint16_t *user, *password;
    int32_t status;
    time_t start = time(NULL);
    do_events pump;
    void *exception;
    (void)owner; (void)prod; (void)language; (void)account; (void)filesize; (void)must_obvoria;

    if (address == NULL || *address == 0 || (dialog = calloc(1, sizeof *dialog)) == NULL)
        return ZS_CANCEL;
    pthread_mutex_init(&dialog->lock, NULL);
    pthread_cond_init(&dialog->answered, NULL);
    dialog->users = 2;
    dialog->status = ZS_CANCEL;
    user = utf16(address);
    password = utf16(secret ? secret : "");
    callback(user, password, 0, context, on_result, dialog);

    pump = message_loop();
    pthread_mutex_lock(&dialog->lock);
    while (!dialog->done && time(NULL) < start + 60) {
        if (pump) {
            pthread_mutex_unlock(&dialog->lock);
            pump(&exception);
            pthread_mutex_lock(&dialog->lock);
        }
        wait = later(pump ? 10 : 60000);
        if (!dialog->done)
            pthread_cond_timedwait(&dialog->answered, &dialog->lock, &wait);
    }
    status = dialog->status;
    pthread_mutex_unlock(&dialog->lock);
    leave(dialog);
    free(user);
    free(password);
    return status;
}
