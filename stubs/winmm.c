/* Stand-in for the Windows audio device (winmm.dll, waveOut*): it takes each buffer the mixer
   writes and marks it done at once, so the mixer's loop runs without a sound card. Built into
   the output as libwinmm.dll.so, which .NET finds for DllImport("winmm.dll"). */
#include <stdint.h>

#define WHDR_DONE 1u
#define WHDR_PREPARED 2u

static int device;

/* WAVEHDR keeps its flags 24 bytes in, after the data pointer, two lengths and the user word. */
static uint32_t *flags_of(void *header)
{
    return (uint32_t *)((char *)header + 24);
}

uint32_t waveOutOpen(void **handle, uint32_t device_id, const void *format, void *callback, void *instance, uint32_t flags)
{
    *handle = &device;
    return 0;
}

uint32_t waveOutPrepareHeader(void *handle, void *header, uint32_t size)
{
    *flags_of(header) |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(void *handle, void *header, uint32_t size)
{
    *flags_of(header) &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveOutWrite(void *handle, void *header, uint32_t size)
{
    *flags_of(header) |= WHDR_DONE;
    return 0;
}

uint32_t waveOutReset(void *handle)
{
    return 0;
}
