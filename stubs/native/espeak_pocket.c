/*
 * Stand-in for the product's native library EspeakPocket (eSpeak-based text front end for Pocket
 * voices), built as libEspeakPocket.so. Exports and calling conventions as EspeakPocketCodes
 * declares them (cdecl, UTF-8 strings, caller-owned output buffers).
 *
 * It changes no text: initialize checks that the data folder holds the bundled files, classify
 * marks nothing, rewrite/number/acronym answer 0 ("unchanged" / "no rendering" / "no approved
 * acronym"), and prepare copies the text to the output and reports no edits. Status codes as the
 * caller reads them: negative errors (-3 invalid request, -4 output too small), last_error NULL
 * when there is nothing to report.
 */
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))

static char last_error[1024];
static int initialized;

static void set_error(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
}

EXPORT const char *espeak_pocket_last_error(void)
{
    return last_error[0] ? last_error : NULL;
}

EXPORT int espeak_pocket_initialize(const char *data)
{
    static const char *required[] = { "pocket-text-manifest.json", "phondata", "phontab", "phonindex", "intonations", "it_dict", "it_dict_pocket_text" };
    last_error[0] = '\0';
    struct stat info;
    if (data == NULL || stat(data, &info) != 0 || !S_ISDIR(info.st_mode)) {
        set_error("cartella dati eSpeak non trovata: %s", data ? data : "(null)");
        return 0;
    }
    for (size_t i = 0; i < sizeof required / sizeof *required; i++) {
        char path[4096];
        snprintf(path, sizeof path, "%s/%s", data, required[i]);
        if (stat(path, &info) != 0 || !S_ISREG(info.st_mode)) {
            set_error("file dati eSpeak mancante: %s", required[i]);
            return 0;
        }
    }
    initialized = 1;
    return 1;
}

static int ready(const char *text, const char *language)
{
    last_error[0] = '\0';
    if (!initialized) { set_error("eSpeak Pocket non inizializzato"); return -2; }
    if (text == NULL || language == NULL) { set_error("richiesta non valida"); return -3; }
    return 0;
}

EXPORT int espeak_pocket_classify(const char *text, const char *language, unsigned char *mask, int capacity)
{
    int status = ready(text, language);
    if (status != 0) return status;
    if (mask == NULL || capacity < 0) return -3;
    memset(mask, 0, (size_t)capacity);
    return 0;
}

static int unchanged(const char *text, const char *language, char *output, int capacity)
{
    int status = ready(text, language);
    if (status != 0) return status;
    if (output == NULL || capacity <= 0) return -3;
    output[0] = '\0';
    return 0;
}

EXPORT int espeak_pocket_rewrite(const char *text, const char *language, char *output, int capacity)
{
    return unchanged(text, language, output, capacity);
}

EXPORT int espeak_pocket_number(const char *text, const char *language, char *output, int capacity)
{
    return unchanged(text, language, output, capacity);
}

EXPORT int espeak_pocket_acronym(const char *text, const char *language, char *output, int capacity)
{
    return unchanged(text, language, output, capacity);
}

EXPORT int espeak_pocket_prepare(const char *text, const char *language, char *output, int capacity, int *edits,
                                 int edit_capacity, const int *protected_ranges, int protected_count, int options)
{
    (void)edits; (void)edit_capacity; (void)options;
    int status = ready(text, language);
    if (status != 0) return status;
    if (output == NULL || capacity <= 0 || protected_count < 0 || (protected_count > 0 && protected_ranges == NULL)) {
        set_error("richiesta non valida");
        return -3;
    }
    size_t length = strlen(text);
    if (length + 1 > (size_t)capacity) return -4;
    memcpy(output, text, length + 1);
    return 0;
}
