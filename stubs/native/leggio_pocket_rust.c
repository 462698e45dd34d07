/*
 * Stand-in for the product's native library leggio_pocket_rust (Pocket voices), built as
 * libleggio_pocket_rust.so. Exports and calling conventions as PocketTtsRuntime.Native declares
 * them (cdecl, UTF-8 strings, size_t lengths).
 *
 * It reads no weights: create takes the JSON options PocketTtsRuntime.Load builds and checks that
 * the weights, tokenizer and voice files it names exist. Generation makes 120 ms of soft tone per
 * token (a token of the stand-in tokenizer holds about two characters, so about 60 ms per character) plus a short silent tail per frame after end of speech, at 24000 Hz, streamed in several
 * chunks through the PCM callback (a result of 0 stops it). Timed generation reads the word layout
 * (units and tokenUnits) and reports each word, before the audio that starts it, at the sample
 * offset of its first token within the chunk. Status: 1 done, 0 stopped, negative error (the
 * reason through leggio_pocket_rust_error). LEGGIO_STUB_POCKET_TIMING=0 makes supports_timing
 * answer 0 (a checkpoint without word timing).
 */
#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include "stub_audio.h"

#define EXPORT __attribute__((visibility("default")))
#define POCKET_RATE 24000
#define POCKET_MAGIC 0x504f434b
#define TAIL_SAMPLES_PER_FRAME 480
#define SAMPLES_PER_CHUNK 7680
#define TOKEN_SECONDS 0.120

typedef int (*pocket_pcm)(const float *samples, size_t length, size_t rate, void *user);
typedef int (*pocket_word)(size_t start, size_t length, int index, size_t sample_offset, int is_end, void *user);

typedef struct {
    int magic;
    double frequency;
} pocket_runtime;

static __thread char last_error[1024];

static void set_error(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
}

EXPORT const char *leggio_pocket_rust_error(void)
{
    return last_error[0] ? last_error : NULL;
}

/* ---- a small JSON reader: enough to walk objects and arrays, read strings and numbers ---- */

typedef struct { const char *p; int failed; } json;

static void ws(json *j) { while (*j->p == ' ' || *j->p == '\t' || *j->p == '\n' || *j->p == '\r') j->p++; }

static int hex4(const char *p, unsigned *value)
{
    *value = 0;
    for (int i = 0; i < 4; i++) {
        char c = p[i];
        int digit = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        if (digit < 0) return 0;
        *value = *value * 16 + (unsigned)digit;
    }
    return 1;
}

static size_t put_utf8(char *out, size_t at, size_t capacity, unsigned cp)
{
    char b[4]; size_t n;
    if (cp < 0x80) { b[0] = (char)cp; n = 1; }
    else if (cp < 0x800) { b[0] = (char)(0xC0 | cp >> 6); b[1] = (char)(0x80 | (cp & 0x3F)); n = 2; }
    else if (cp < 0x10000) { b[0] = (char)(0xE0 | cp >> 12); b[1] = (char)(0x80 | (cp >> 6 & 0x3F)); b[2] = (char)(0x80 | (cp & 0x3F)); n = 3; }
    else { b[0] = (char)(0xF0 | cp >> 18); b[1] = (char)(0x80 | (cp >> 12 & 0x3F)); b[2] = (char)(0x80 | (cp >> 6 & 0x3F)); b[3] = (char)(0x80 | (cp & 0x3F)); n = 4; }
    for (size_t i = 0; i < n; i++) if (at + i + 1 < capacity) out[at + i] = b[i];
    return at + n;
}

/* Reads a string at j->p (which must be at '"'); out may be NULL to skip it. */
static void string_value(json *j, char *out, size_t capacity)
{
    size_t at = 0;
    if (*j->p != '"') { j->failed = 1; return; }
    j->p++;
    while (*j->p && *j->p != '"') {
        unsigned cp;
        if (*j->p == '\\') {
            j->p++;
            switch (*j->p) {
            case '"': case '\\': case '/': cp = (unsigned char)*j->p; j->p++; break;
            case 'b': cp = '\b'; j->p++; break;
            case 'f': cp = '\f'; j->p++; break;
            case 'n': cp = '\n'; j->p++; break;
            case 'r': cp = '\r'; j->p++; break;
            case 't': cp = '\t'; j->p++; break;
            case 'u': {
                if (!hex4(j->p + 1, &cp)) { j->failed = 1; return; }
                j->p += 5;
                unsigned low;
                if (cp >= 0xD800 && cp < 0xDC00 && j->p[0] == '\\' && j->p[1] == 'u' && hex4(j->p + 2, &low) && low >= 0xDC00 && low < 0xE000) {
                    cp = 0x10000 + ((cp - 0xD800) << 10) + (low - 0xDC00);
                    j->p += 6;
                }
                break;
            }
            default: j->failed = 1; return;
            }
            if (out) at = put_utf8(out, at, capacity, cp);
        } else {
            if (out && at + 1 < capacity) out[at] = *j->p;
            at++;
            j->p++;
        }
    }
    if (*j->p != '"') { j->failed = 1; return; }
    j->p++;
    if (out && capacity > 0) out[at < capacity ? at : capacity - 1] = '\0';
    if (out && at >= capacity) j->failed = 1;
}

static void skip_value(json *j);

static double number_value(json *j)
{
    char *end;
    double value = strtod(j->p, &end);
    if (end == j->p) { j->failed = 1; return 0; }
    j->p = end;
    return value;
}

static void skip_value(json *j)
{
    ws(j);
    char c = *j->p;
    if (c == '"') { string_value(j, NULL, 0); return; }
    if (c == '{' || c == '[') {
        char close = c == '{' ? '}' : ']';
        j->p++;
        ws(j);
        if (*j->p == close) { j->p++; return; }
        while (!j->failed) {
            if (c == '{') { ws(j); string_value(j, NULL, 0); ws(j); if (*j->p != ':') { j->failed = 1; return; } j->p++; }
            skip_value(j);
            ws(j);
            if (*j->p == ',') { j->p++; continue; }
            if (*j->p == close) { j->p++; return; }
            j->failed = 1;
        }
        return;
    }
    if (!strncmp(j->p, "true", 4)) { j->p += 4; return; }
    if (!strncmp(j->p, "false", 5)) { j->p += 5; return; }
    if (!strncmp(j->p, "null", 4)) { j->p += 4; return; }
    number_value(j);
}

/* Iterates the members of the object at j->p: calls member(key) positioned at each value, which
   must consume it (or leave it to be skipped by returning 0). */
typedef int (*member_fn)(json *j, const char *key, void *state);

static void object(json *j, member_fn member, void *state)
{
    ws(j);
    if (*j->p != '{') { j->failed = 1; return; }
    j->p++;
    ws(j);
    if (*j->p == '}') { j->p++; return; }
    while (!j->failed) {
        char key[128];
        ws(j);
        string_value(j, key, sizeof key);
        if (j->failed) { j->failed = 0; key[0] = '\0'; }
        ws(j);
        if (*j->p != ':') { j->failed = 1; return; }
        j->p++;
        ws(j);
        if (!member(j, key, state)) skip_value(j);
        ws(j);
        if (*j->p == ',') { j->p++; continue; }
        if (*j->p == '}') { j->p++; return; }
        j->failed = 1;
    }
}

/* ---- create / destroy ---- */

typedef struct { char weights[4096]; char tokenizer[4096]; char voice[4096]; char language[32]; } options;

static int option_member(json *j, const char *key, void *state)
{
    options *o = state;
    char *target = !strcmp(key, "weights") ? o->weights : !strcmp(key, "tokenizer") ? o->tokenizer
                 : !strcmp(key, "voice") ? o->voice : !strcmp(key, "language") ? o->language : NULL;
    if (target == NULL || *j->p != '"') return 0;
    string_value(j, target, !strcmp(key, "language") ? sizeof o->language : sizeof o->weights);
    return 1;
}

static int is_file(const char *path)
{
    struct stat info;
    return path[0] && stat(path, &info) == 0 && S_ISREG(info.st_mode);
}

EXPORT void *leggio_pocket_rust_create(const char *text)
{
    last_error[0] = '\0';
    if (text == NULL) { set_error("opzioni mancanti"); return NULL; }
    options *o = calloc(1, sizeof *o);
    if (o == NULL) { set_error("memoria insufficiente"); return NULL; }
    json j = { text, 0 };
    object(&j, option_member, o);
    const char *missing = j.failed ? "opzioni JSON non valide" : !is_file(o->weights) ? "pesi del modello non trovati"
                        : !is_file(o->tokenizer) ? "tokenizer non trovato" : !is_file(o->voice) ? "voce non trovata" : NULL;
    if (missing != NULL) {
        set_error("leggio_pocket_rust: %s (%s)", missing, j.failed ? "" : !is_file(o->weights) ? o->weights : !is_file(o->tokenizer) ? o->tokenizer : o->voice);
        free(o);
        return NULL;
    }
    pocket_runtime *runtime = calloc(1, sizeof *runtime);
    if (runtime == NULL) { free(o); set_error("memoria insufficiente"); return NULL; }
    runtime->magic = POCKET_MAGIC;
    /* The voice file's name picks the pitch, so voices are told apart. */
    unsigned hash = 5381;
    for (const char *p = o->voice; *p; p++) hash = hash * 33 + (unsigned char)*p;
    runtime->frequency = 190.0 + 10.0 * (hash % 8);
    free(o);
    return runtime;
}

EXPORT int leggio_pocket_rust_destroy(void *handle)
{
    pocket_runtime *runtime = handle;
    if (runtime == NULL || runtime->magic != POCKET_MAGIC) { set_error("runtime non valido"); return -1; }
    runtime->magic = 0;
    free(runtime);
    return 1;
}

EXPORT int leggio_pocket_rust_supports_timing(void *handle)
{
    pocket_runtime *runtime = handle;
    if (runtime == NULL || runtime->magic != POCKET_MAGIC) { set_error("runtime non valido"); return -1; }
    const char *timing = getenv("LEGGIO_STUB_POCKET_TIMING");
    return timing != NULL && !strcmp(timing, "0") ? 0 : 1;
}

/* ---- generation ---- */

typedef struct { size_t start, length; int index; size_t token; } word_event;

typedef struct {
    pocket_runtime *runtime;
    pocket_pcm pcm;
    pocket_word word;
    void *user;
    float buffer[SAMPLES_PER_CHUNK];
    size_t used;
    size_t emitted;      /* samples handed to the callback in this call */
    long long phase;
    int stopped;
} stream;

static int flush(stream *s)
{
    if (s->used == 0 || s->stopped) return !s->stopped;
    stub_pace((long long)s->used, POCKET_RATE);
    if (s->pcm(s->buffer, s->used, POCKET_RATE, s->user) == 0) s->stopped = 1;
    s->emitted += s->used;
    s->used = 0;
    return !s->stopped;
}

/* Appends `count` samples of tone or silence, flushing full chunks. */
static int append(stream *s, size_t count, int voiced)
{
    const int unit = (int)(POCKET_RATE * TOKEN_SECONDS);
    float scratch[(int)(POCKET_RATE * TOKEN_SECONDS)];
    while (count > 0 && !s->stopped) {
        size_t n = count < (size_t)unit ? count : (size_t)unit;
        stub_unit(scratch, (int)n, voiced, s->runtime->frequency, POCKET_RATE, s->phase);
        s->phase += (long long)n;
        for (size_t i = 0; i < n; i++) {
            s->buffer[s->used++] = scratch[i];
            if (s->used == SAMPLES_PER_CHUNK && !flush(s)) return 0;
        }
        count -= n;
    }
    return !s->stopped;
}

static int generate(void *handle, const uint32_t *tokens, size_t length, size_t frames_after_eos,
                    const word_event *words, size_t word_count, pocket_pcm pcm, pocket_word word, void *user)
{
    pocket_runtime *runtime = handle;
    last_error[0] = '\0';
    if (runtime == NULL || runtime->magic != POCKET_MAGIC) { set_error("runtime non valido"); return -1; }
    if (tokens == NULL || length == 0 || pcm == NULL) { set_error("richiesta non valida: nessun token"); return -3; }
    stream *s = calloc(1, sizeof *s);
    if (s == NULL) { set_error("memoria insufficiente"); return -2; }
    s->runtime = runtime; s->pcm = pcm; s->word = word; s->user = user;
    const size_t unit = (size_t)(POCKET_RATE * TOKEN_SECONDS);
    size_t next_word = 0;
    for (size_t token = 0; token < length && !s->stopped; token++) {
        /* A word is reported just before the audio that starts it, at its offset in this chunk. */
        while (next_word < word_count && words[next_word].token <= token && !s->stopped) {
            if (!flush(s)) break;
            if (word(words[next_word].start, words[next_word].length, words[next_word].index, s->emitted, 0, user) == 0) s->stopped = 1;
            next_word++;
        }
        if (!s->stopped) append(s, unit, 1);
    }
    if (!s->stopped) append(s, frames_after_eos * TAIL_SAMPLES_PER_FRAME, 0);
    if (!s->stopped) flush(s);
    if (!s->stopped && word != NULL && word(0, 0, -1, s->emitted, 1, user) == 0) s->stopped = 1;
    int result = s->stopped ? 0 : 1;
    free(s);
    return result;
}

EXPORT int leggio_pocket_rust_generate(void *handle, const uint32_t *tokens, size_t length, size_t frames_after_eos,
                                       pocket_pcm pcm, void *user)
{
    return generate(handle, tokens, length, frames_after_eos, NULL, 0, pcm, NULL, user);
}

/* Layout: {"units":[{"Start":..,"Length":..,"WordIndex":..,"Synthetic":..},...],"tokenUnits":[[..],..]} */
typedef struct {
    word_event *units; size_t unit_count, unit_capacity;
    size_t *first_token; /* per unit, the first token with weight on it (SIZE_MAX: none) */
    size_t rows;
    int failed;
} layout;

static int unit_member(json *j, const char *key, void *state)
{
    word_event *unit = state;
    if (!strcasecmp(key, "Start")) { double v = number_value(j); unit->start = v > 0 ? (size_t)v : 0; return 1; }
    if (!strcasecmp(key, "Length")) { double v = number_value(j); unit->length = v > 0 ? (size_t)v : 0; return 1; }
    if (!strcasecmp(key, "WordIndex")) { unit->index = (int)number_value(j); return 1; }
    return 0;
}

static int layout_member(json *j, const char *key, void *state)
{
    layout *l = state;
    if (!strcmp(key, "units")) {
        if (*j->p != '[') { j->failed = 1; return 1; }
        j->p++; ws(j);
        if (*j->p == ']') { j->p++; return 1; }
        while (!j->failed) {
            if (l->unit_count == l->unit_capacity) {
                l->unit_capacity = l->unit_capacity ? l->unit_capacity * 2 : 64;
                word_event *grown = realloc(l->units, l->unit_capacity * sizeof *grown);
                if (grown == NULL) { l->failed = 1; j->failed = 1; return 1; }
                l->units = grown;
            }
            word_event *unit = &l->units[l->unit_count++];
            memset(unit, 0, sizeof *unit);
            unit->index = -1;
            object(j, unit_member, unit);
            ws(j);
            if (*j->p == ',') { j->p++; ws(j); continue; }
            if (*j->p == ']') { j->p++; return 1; }
            j->failed = 1;
        }
        return 1;
    }
    if (!strcmp(key, "tokenUnits")) {
        /* Read after units (the serializer writes units first). */
        if (*j->p != '[') { j->failed = 1; return 1; }
        free(l->first_token);
        l->first_token = malloc((l->unit_count ? l->unit_count : 1) * sizeof(size_t));
        if (l->first_token == NULL) { l->failed = 1; j->failed = 1; return 1; }
        for (size_t u = 0; u < l->unit_count; u++) l->first_token[u] = SIZE_MAX;
        j->p++; ws(j);
        if (*j->p == ']') { j->p++; return 1; }
        while (!j->failed) {
            ws(j);
            if (*j->p != '[') { j->failed = 1; return 1; }
            j->p++; ws(j);
            size_t column = 0;
            if (*j->p == ']') j->p++;
            else while (!j->failed) {
                ws(j);
                double weight = number_value(j);
                if (column < l->unit_count && weight > 0 && l->first_token[column] == SIZE_MAX) l->first_token[column] = l->rows;
                column++;
                ws(j);
                if (*j->p == ',') { j->p++; continue; }
                if (*j->p == ']') { j->p++; break; }
                j->failed = 1;
            }
            if (column != l->unit_count && column != 0) l->failed = 1;
            l->rows++;
            ws(j);
            if (*j->p == ',') { j->p++; continue; }
            if (*j->p == ']') { j->p++; return 1; }
            j->failed = 1;
        }
        return 1;
    }
    return 0;
}

EXPORT int leggio_pocket_rust_generate_timed(void *handle, const uint32_t *tokens, size_t length, size_t frames_after_eos,
                                             const char *layout_json, pocket_pcm pcm, pocket_word word, void *user)
{
    last_error[0] = '\0';
    if (layout_json == NULL || word == NULL) { set_error("richiesta non valida: layout mancante"); return -3; }
    layout l = { 0 };
    json j = { layout_json, 0 };
    object(&j, layout_member, &l);
    if (j.failed || l.failed || l.first_token == NULL || l.rows != length) {
        set_error("layout delle parole non valido (righe %zu, token %zu)", l.rows, length);
        free(l.units); free(l.first_token);
        return -3;
    }
    /* Words in unit order; a word with no token of its own keeps the previous word's position. */
    word_event *words = malloc((l.unit_count ? l.unit_count : 1) * sizeof *words);
    size_t count = 0, position = 0;
    if (words == NULL) { free(l.units); free(l.first_token); set_error("memoria insufficiente"); return -2; }
    for (size_t u = 0; u < l.unit_count; u++) {
        if (l.units[u].index < 0 || l.units[u].length == 0) continue;
        if (l.first_token[u] != SIZE_MAX && l.first_token[u] > position) position = l.first_token[u];
        words[count] = l.units[u];
        words[count].token = position;
        count++;
    }
    int result = generate(handle, tokens, length, frames_after_eos, words, count, pcm, word, user);
    free(words); free(l.units); free(l.first_token);
    return result;
}
