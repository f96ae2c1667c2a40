/* Stand-in for the native libspeex.dll whose mspeex_* calls codec/Speex.cs and
 * SpeexEchoCanceller.cs import. It is not the original layer: it keeps the settings given to
 * mspeex_init in a handle and hands the work to Debian's libspeex (codec) and libspeexdsp
 * (preprocessor, echo canceller). Audio is 16-bit native-endian samples; sizes are in bytes. */
#include <stdlib.h>
#include <string.h>
#include <speex/speex.h>
#include <speex/speex_preprocess.h>
#include <speex/speex_echo.h>

typedef struct {
  const SpeexMode *mode;
  int sample_rate, quality, vbr, complexity, frame_size;
  void *encoder, *decoder;
  SpeexPreprocessState *preprocess;
  SpeexBits bits;
} mspeex_t;

static void configure_encoder(mspeex_t *h, void *encoder) {
  float vbr_quality = (float)h->quality;
  speex_encoder_ctl(encoder, SPEEX_SET_QUALITY, &h->quality);
  speex_encoder_ctl(encoder, SPEEX_SET_VBR, &h->vbr);
  speex_encoder_ctl(encoder, SPEEX_SET_VBR_QUALITY, &vbr_quality);
  speex_encoder_ctl(encoder, SPEEX_SET_COMPLEXITY, &h->complexity);
  speex_encoder_ctl(encoder, SPEEX_SET_SAMPLING_RATE, &h->sample_rate);
}

void *mspeex_init(int sample_rate, int channels, int quality, int vbr_enabled, int complexity) {
  mspeex_t *h = calloc(1, sizeof(mspeex_t));
  (void)channels; /* Speex codes one channel */
  h->mode = speex_lib_get_mode(sample_rate >= 32000 ? SPEEX_MODEID_UWB
                               : sample_rate >= 16000 ? SPEEX_MODEID_WB : SPEEX_MODEID_NB);
  h->sample_rate = sample_rate;
  h->quality = quality;
  h->vbr = vbr_enabled;
  h->complexity = complexity;
  speex_mode_query(h->mode, SPEEX_MODE_FRAME_SIZE, &h->frame_size);
  speex_bits_init(&h->bits);
  return h;
}

void mspeex_encoder_unint(mspeex_t *h) {
  if (h->encoder) speex_encoder_destroy(h->encoder);
  if (h->preprocess) speex_preprocess_state_destroy(h->preprocess);
  h->encoder = NULL;
  h->preprocess = NULL;
}

void mspeex_decoder_unint(mspeex_t *h) {
  if (h->decoder) speex_decoder_destroy(h->decoder);
  h->decoder = NULL;
}

void mspeex_uninit(mspeex_t *h) {
  mspeex_encoder_unint(h);
  mspeex_decoder_unint(h);
  speex_bits_destroy(&h->bits);
  free(h);
}

int mspeex_frame_size(mspeex_t *h) { return h->frame_size; }

int mspeex_frame_bytes(mspeex_t *h) {
  int bitrate = 0;
  void *encoder = speex_encoder_init(h->mode);
  configure_encoder(h, encoder);
  speex_encoder_ctl(encoder, SPEEX_GET_BITRATE, &bitrate);
  speex_encoder_destroy(encoder);
  return (int)(((long)bitrate * h->frame_size / h->sample_rate + 7) / 8);
}

void mspeex_encoder_init(mspeex_t *h, int denoise_enabled, int denoise_level, int agc_enabled, float agc_level) {
  mspeex_encoder_unint(h);
  h->encoder = speex_encoder_init(h->mode);
  configure_encoder(h, h->encoder);
  h->preprocess = speex_preprocess_state_init(h->frame_size, h->sample_rate);
  speex_preprocess_ctl(h->preprocess, SPEEX_PREPROCESS_SET_DENOISE, &denoise_enabled);
  speex_preprocess_ctl(h->preprocess, SPEEX_PREPROCESS_SET_NOISE_SUPPRESS, &denoise_level);
  speex_preprocess_ctl(h->preprocess, SPEEX_PREPROCESS_SET_AGC, &agc_enabled);
  speex_preprocess_ctl(h->preprocess, SPEEX_PREPROCESS_SET_AGC_LEVEL, &agc_level);
  speex_bits_reset(&h->bits);
}

/* Preprocesses and encodes every whole frame of the input into the bit buffer. */
int mspeex_encode_pre(mspeex_t *h, const unsigned char *input, int input_size) {
  spx_int16_t frame[640];
  int frame_bytes = h->frame_size * 2, offset;
  for (offset = 0; offset + frame_bytes <= input_size; offset += frame_bytes) {
    memcpy(frame, input + offset, frame_bytes);
    speex_preprocess_run(h->preprocess, frame);
    speex_encode_int(h->encoder, frame, &h->bits);
  }
  return speex_bits_nbytes(&h->bits);
}

int mspeex_encode_size(mspeex_t *h) { return speex_bits_nbytes(&h->bits); }

int mspeex_encode_post(mspeex_t *h, char *output, int output_size) {
  int written = speex_bits_write(&h->bits, output, output_size);
  speex_bits_reset(&h->bits);
  return written;
}

void mspeex_decoder_init(mspeex_t *h, int enhancer_enabled) {
  mspeex_decoder_unint(h);
  h->decoder = speex_decoder_init(h->mode);
  speex_decoder_ctl(h->decoder, SPEEX_SET_ENH, &enhancer_enabled);
}

/* Decodes every frame in the input; returns the number of samples written to output. */
int mspeex_decode(mspeex_t *h, char *input, int input_size, spx_int16_t *output) {
  int samples = 0;
  speex_bits_read_from(&h->bits, input, input_size);
  while (speex_bits_remaining(&h->bits) > 0 && speex_decode_int(h->decoder, &h->bits, output + samples) == 0)
    samples += h->frame_size;
  return samples;
}

void *mspeex_echo_init(int frame_size, int filter_length) { return speex_echo_state_init(frame_size, filter_length); }
void mspeex_echo_playback(SpeexEchoState *st, const spx_int16_t *echo) { speex_echo_playback(st, echo); }
void mspeex_echo_capture(SpeexEchoState *st, const spx_int16_t *input, spx_int16_t *output) { speex_echo_capture(st, input, output); }
void mspeex_echo_cancellation(SpeexEchoState *st, const spx_int16_t *input, const spx_int16_t *echo, spx_int16_t *output) {
  speex_echo_cancellation(st, input, echo, output);
}
void mspeex_echo_state_reset(SpeexEchoState *st) { speex_echo_state_reset(st); }
void mspeex_echo_state_destroy(SpeexEchoState *st) { speex_echo_state_destroy(st); }
