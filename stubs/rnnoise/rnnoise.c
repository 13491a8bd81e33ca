/*
 * Stand-in for the RNNoise noise suppression library, which no registry here serves; a Windows
 * package bundles the real rnnoise.dll. It offers the four functions QuariVik calls, on the same
 * 480-sample frames of 16-bit-scaled floats, but instead of a trained model it is a plain gate:
 * frames quieter than about -50 dBFS are attenuated by 20 dB, louder ones pass, and the returned
 * voice probability grows with the frame's level.
 */
#include <math.h>
#include <stdlib.h>

#if defined(_WIN32)
#define RNNOISE_EXPORT __declspec(dllexport)
#else
#define RNNOISE_EXPORT __attribute__((visibility("default")))
#endif

#define FRAME_SIZE 480
#define QUIET_RMS 100.0f
#define QUIET_GAIN 0.1f
#define VOICE_RMS 1000.0f

typedef struct DenoiseState { int frames; } DenoiseState;

RNNOISE_EXPORT int rnnoise_get_frame_size(void) { return FRAME_SIZE; }

RNNOISE_EXPORT DenoiseState *rnnoise_create(void *model)
{
    (void)model;
    return calloc(1, sizeof(DenoiseState));
}

RNNOISE_EXPORT void rnnoise_destroy(DenoiseState *state) { free(state); }

RNNOISE_EXPORT float rnnoise_process_frame(DenoiseState *state, float *out, const float *in)
{
    float energy = 0;
    for (int i = 0; i < FRAME_SIZE; i++) energy += in[i] * in[i];
    float rms = sqrtf(energy / FRAME_SIZE);
    float gain = rms < QUIET_RMS ? QUIET_GAIN : 1.0f;
    for (int i = 0; i < FRAME_SIZE; i++) out[i] = in[i] * gain;
    state->frames++;
    return fminf(1.0f, rms / VOICE_RMS);
}
