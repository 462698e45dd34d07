/*
 * Stand-in for the product's native library LeggioPiper.dll (piper and kokoro voices), built as
 * LeggioPiper.dll.so: on Linux .NET probes DllImport("LeggioPiper.dll") as
 * LeggioPiper.dll.so first (libLeggioPiper.so is never tried).
 * Exports and calling conventions as PortableTtsRuntime.Native declares them (cdecl, UTF-8 strings).
 *
 * It reads no model: create checks that the files it is given exist, and generation makes a soft
 * tone per character (60 ms, silence for spaces and punctuation) at the engine's sample rate
 * (piper 22050 Hz, kokoro 24000 Hz), streamed through the callback in several chunks; a callback
 * result of 0 stops it. Status codes follow NativeSpeechStatus: 0/1 success, -2 out of memory,
 * -3 invalid request, -4 no result.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include "stub_audio.h"

#define EXPORT __attribute__((visibility("default")))

typedef int (*leggio_pcm_callback)(const float *samples, int count, int sample_rate, float progress, void *context);

typedef struct {
    int magic;
    int sample_rate;
    int kokoro;
} leggio_piper;

#define PIPER_MAGIC 0x50495052

static int is_file(const char *path)
{
    struct stat info;
    return path != NULL && stat(path, &info) == 0 && S_ISREG(info.st_mode);
}

static int is_directory(const char *path)
{
    struct stat info;
    return path != NULL && stat(path, &info) == 0 && S_ISDIR(info.st_mode);
}

static void *create(int kokoro, const char *model, const char *tokens, const char *data, const char *voices, int *status)
{
    if (status == NULL) return NULL;
    if (!is_file(model) || !is_file(tokens) || !is_directory(data) || (kokoro && !is_file(voices))) {
        *status = -3;
        return NULL;
    }
    leggio_piper *tts = calloc(1, sizeof *tts);
    if (tts == NULL) { *status = -2; return NULL; }
    tts->magic = PIPER_MAGIC;
    tts->kokoro = kokoro;
    tts->sample_rate = kokoro ? 24000 : 22050;
    *status = 0;
    return tts;
}

EXPORT void *leggio_piper_create_v3(const char *model, const char *tokens, const char *data, const char *provider, int *status)
{
    (void)provider;
    return create(0, model, tokens, data, NULL, status);
}

EXPORT void *leggio_kokoro_create_v3(const char *model, const char *tokens, const char *data, const char *voices,
                                     const char *language, const char *provider, int *status)
{
    (void)provider;
    if (language == NULL) { if (status) *status = -3; return NULL; }
    return create(1, model, tokens, data, voices, status);
}

/* One unit per UTF-8 code point: ASCII letters and digits and every non-ASCII character are
   voiced, ASCII spaces and punctuation are silent. */
static int count_units(const unsigned char *text)
{
    int units = 0;
    for (; *text; text++)
        if ((*text & 0xC0) != 0x80) units++;
    return units;
}

EXPORT int leggio_piper_generate_stream_v2(void *handle, const char *text, int speaker_id, leggio_pcm_callback callback, void *context)
{
    leggio_piper *tts = handle;
    if (tts == NULL || tts->magic != PIPER_MAGIC || text == NULL || callback == NULL || speaker_id < 0) return -3;
    const unsigned char *cursor = (const unsigned char *)text;
    int units = count_units(cursor);
    if (units == 0) return -4;
    const int rate = tts->sample_rate;
    const int unit_samples = (int)(rate * STUB_UNIT_SECONDS);
    const int units_per_chunk = 8;
    float *chunk = malloc(sizeof(float) * (size_t)unit_samples * units_per_chunk);
    if (chunk == NULL) return -2;
    /* Each speaker gets its own pitch, so voices are told apart. */
    const double frequency = (tts->kokoro ? 200.0 : 170.0) + 15.0 * (speaker_id % 8);
    long long phase = 0;
    int done = 0;
    while (done < units) {
        int in_chunk = 0;
        while (in_chunk < units_per_chunk && done < units) {
            unsigned char c = *cursor;
            int voiced = c >= 0x80 || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
            stub_unit(chunk + (size_t)in_chunk * unit_samples, unit_samples, voiced, frequency, rate, phase);
            phase += unit_samples;
            do cursor++; while ((*cursor & 0xC0) == 0x80);
            in_chunk++;
            done++;
        }
        int count = in_chunk * unit_samples;
        stub_pace(count, rate);
        if (callback(chunk, count, rate, (float)done / units, context) == 0) {
            free(chunk);
            return 0;
        }
    }
    free(chunk);
    return 1;
}

EXPORT int leggio_piper_destroy_v2(void *handle)
{
    leggio_piper *tts = handle;
    if (tts == NULL || tts->magic != PIPER_MAGIC) return -3;
    tts->magic = 0;
    free(tts);
    return 1;
}
