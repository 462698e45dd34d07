/*
 * Shared by the native engine stand-ins in this folder (LeggioPiper, leggio_pocket_rust).
 * Stands in for nothing itself: a soft tone generator and an optional pacing delay.
 *
 * The stand-in engines make no speech: each text unit becomes 60 ms of a soft tone (letters,
 * digits, tokens) or of silence (spaces, punctuation), so the audio length follows the text.
 *
 * LEGGIO_STUB_TTS_REALTIME=<factor> makes generation pace itself at <factor> times real time
 * (e.g. 0.5 = two seconds of work per second of audio, which the app's performance check marks
 * as discouraged). Unset or not positive: no delay.
 */
#ifndef LEGGIO_STUB_AUDIO_H
#define LEGGIO_STUB_AUDIO_H

#include <math.h>
#include <stdlib.h>
#include <time.h>

#define STUB_UNIT_SECONDS 0.060
#define STUB_AMPLITUDE 0.08f

/* Fills out[0..count) with one unit of tone (voiced != 0) or silence, with a raised-cosine
   envelope so units join without clicks. phase is the running sample index (keeps the tone
   continuous across units). */
static void stub_unit(float *out, int count, int voiced, double frequency, int rate, long long phase)
{
    for (int i = 0; i < count; i++) {
        if (!voiced) { out[i] = 0.0f; continue; }
        double envelope = 0.5 - 0.5 * cos(2.0 * M_PI * (i + 0.5) / count);
        double t = (double)(phase + i) / rate;
        out[i] = (float)(STUB_AMPLITUDE * envelope * sin(2.0 * M_PI * frequency * t));
    }
}

static double stub_realtime_factor(void)
{
    const char *value = getenv("LEGGIO_STUB_TTS_REALTIME");
    if (value == NULL || *value == '\0') return 0.0;
    double factor = strtod(value, NULL);
    return factor > 0.0 && isfinite(factor) ? factor : 0.0;
}

/* Sleeps as long as producing `samples` samples takes at the configured pace. */
static void stub_pace(long long samples, int rate)
{
    double factor = stub_realtime_factor();
    if (factor <= 0.0 || samples <= 0 || rate <= 0) return;
    double seconds = (double)samples / rate / factor;
    struct timespec delay;
    delay.tv_sec = (time_t)seconds;
    delay.tv_nsec = (long)((seconds - (double)delay.tv_sec) * 1e9);
    nanosleep(&delay, NULL);
}

#endif
