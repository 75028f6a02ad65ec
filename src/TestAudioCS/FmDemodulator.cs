/*
 * Turns IQ samples into 16-bit audio blocks by calling the native FM demodulator and gathering its
 * output until a full block is ready. Init must run before Demodulate, since it sets the
 * decimation count that shrinks each input to its audio length. When the buffer fills,
 * sendAudioBlock scales the floats to shorts and hands them to the callback. The scale factor is
 * chosen from the first full block after Init and kept for later blocks.
 */
using System;

internal class FmDemodulator {

    public delegate void BufferFullCallback(short[] buffer, int numSamples);

    int decimations;
    float[] workBuffer1;

    BufferFullCallback callback;
    int audioBlocksize;
    int numSamplesInBuffer;

    float[] audioBuffer;
    short[] audioSamples;

    float scale;

    public FmDemodulator(int audioBlocksize, BufferFullCallback callback) {
        this.audioBlocksize = audioBlocksize;
        this.callback = callback;
        audioBuffer = new float[audioBlocksize];
        audioSamples = new short[audioBlocksize];
        // Initial size for the native output buffer; Demodulate enlarges it when an input needs
        // more room.
        workBuffer1 = new float[8192];
    }

    public void Init(int ifSampleRate, int audioSampleRate) {
        // The native init returns the number of halvings between the two rates, or a negative
        // value if the ratio is not a power of two.
        decimations = EvsaTiaDemoLib.fmDemodInit(ifSampleRate, audioSampleRate);
        if(decimations < 0) {
            throw new Exception("ifSampleRate/audioSampleRate not a power of two");
        } else {
            scale = 0;
        }
    }

    public void Demodulate(float[] iqData, int numSamples) {
        if(workBuffer1.Length < numSamples * 2) {
            workBuffer1 = new float[numSamples * 2];
        }

        EvsaTiaDemoLib.fmDemod(numSamples, iqData, workBuffer1);
        // Output length is the input length halved once per decimation: 4096 IQ samples with 3
        // decimations give 512 audio samples.
        numSamples >>= decimations;
        // The running total must land exactly on audioBlocksize: a call that would overflow
        // audioBuffer makes Array.Copy throw, since the buffer is only flushed once it is full.
        Array.Copy(workBuffer1, 0, audioBuffer, numSamplesInBuffer, numSamples);
        numSamplesInBuffer += numSamples;

        if(numSamplesInBuffer >= audioBlocksize) {
            sendAudioBlock();
            numSamplesInBuffer = 0;
        }
    }

    private void sendAudioBlock() {
        double peakValue = 0;

        // Scale is chosen once, from the first full block, so that block's peak maps to half of
        // full scale: a peak of 0.5 gives 32767 / 0.5 / 2 = 32767. A silent block leaves it at 0,
        // so the next block tries again.
        if(scale == 0) {
            for(int i = 0; i < audioBlocksize; i++) {
                float absValue = Math.Abs(audioBuffer[i]);
                if(absValue > peakValue) {
                    peakValue = absValue;
                }
            }

            if(peakValue != 0) {
                scale = (float)(Int16.MaxValue / peakValue / 2);
            } else {
                scale = 0;
            }
        }

        for(int i = 0; i < audioBlocksize; i++) {
            float tempInt = audioBuffer[i] * scale;

            // Clamps to plus or minus 32766 so that later, louder blocks cannot wrap around when
            // cast to a short.
            if(tempInt > (Int16.MaxValue - 1)) {
                tempInt = (Int16.MaxValue - 1);
            } else if(tempInt < -(Int16.MaxValue - 1)) {
                tempInt = -(Int16.MaxValue - 1);
            }

            audioSamples[i] = (Int16)tempInt;
        }

        // The same audioSamples array is passed on every call, so the callback must use or copy it
        // before the next block overwrites it.
        if(callback != null) {
            callback(audioSamples, audioBlocksize);
        }
    }
} // class FMDemodulator
