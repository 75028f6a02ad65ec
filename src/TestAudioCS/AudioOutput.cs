/*
 * Plays 16-bit audio blocks through the native wave output functions and reports underruns and
 * pauses through an optional callback. Open sizes the native buffer pool from the sample rate and
 * block size, Write queues one block per call, and Close releases the device. Only one instance
 * may ever be constructed, because the native audio state is global.
 */
using System;

    public class AudioStatus {
        public int MissedBlocks;
        public int NumPauses;
    }

    public class AudioOutput {
        /// <summary>
        /// Target buffered audio, in seconds, used to size the buffer pool.
        /// </summary>
        private const double DEFAULT_LATENCY = 1; // seconds
        private const int MIN_NUM_AUDIO_BUFFERS = 8;
        
        private bool isOpen = false;

        public delegate void StatusCallback(AudioStatus audioStatus);
        public StatusCallback statusCallback;

        private AudioStatus audioStatus = new AudioStatus();
        /// <summary>
        /// Only incremented, so after the first construction any further construction throws.
        /// </summary>
        private static int numInstances;

        public AudioOutput(StatusCallback callback) {
            if (numInstances > 0) throw new Exception("Only one instance of AudioOutput supported.");
            statusCallback = callback;
            numInstances++;
        }

        public void Open(double sampleRate, int numSamplesPerBlock) {
            // Reopening first closes the current device, so Open can be called again to change the
            // rate or block size.
            if (isOpen) Close();
            isOpen = false;
            // Example: 48000 Hz with 1024-sample blocks needs ceil(46.875) = 47 buffers; 8000 Hz
            // with 2048-sample blocks gives 4, which is raised to the minimum of 8.
            int numAudioBuffers = (int)Math.Ceiling(DEFAULT_LATENCY * sampleRate / numSamplesPerBlock);
            if (numAudioBuffers < MIN_NUM_AUDIO_BUFFERS) numAudioBuffers = MIN_NUM_AUDIO_BUFFERS;
            int error = EvsaTiaDemoLib.waveAudioOpen(sampleRate, numSamplesPerBlock, numAudioBuffers);
            isOpen = error == 0;
            if (!isOpen) throw new Exception("Error: waveAudioOpen returned " + error);
        }

        public void Close() {
            if (!isOpen) return;
            EvsaTiaDemoLib.waveAudioClose() ;
            isOpen = false;
        }

        public void Write(short[] data, int numSamples) {
            if (!isOpen) throw new Exception("Error: AudioOutput must be opened before writing");
            int error = EvsaTiaDemoLib.waveAudioWrite(numSamples, data);
            if (error != 0) {
                switch (error) {
                    // A full native queue drops this block instead of failing; the count is
                    // reported so the caller can see underruns.
                    case (int)EvsaTiaDemoLib.WaveAudioError.BufferNotReady:
                        audioStatus.MissedBlocks++;
                        if (statusCallback != null) statusCallback(audioStatus);
                        break;
                    case (int)EvsaTiaDemoLib.WaveAudioError.BlocksizeMismatch:
                        throw new Exception("Error: waveAudioWrite blocksize mismatch");
                    default:
                        throw new Exception("Error: waveAudioWrite returned " + error);
                }
            }
            updateStatus();
        }

        public double GetUtilization() {
            int numPauses = 0;
            float utilization = 0;
            EvsaTiaDemoLib.waveAudioBufferStatus(out utilization, out numPauses);
            return utilization;
        }

        /// <summary>
        /// Notifies only when the native pause count changes, so steady playback causes no
        /// callbacks.
        /// </summary>
        private void updateStatus() {
            int numPauses = 0;
            float utilization = 0;
            if (statusCallback == null) return;
            EvsaTiaDemoLib.waveAudioBufferStatus(out utilization, out numPauses);
            if (numPauses != audioStatus.NumPauses) {
                audioStatus.NumPauses = numPauses;
                if (statusCallback != null) statusCallback(audioStatus);
            }
        }

    } // class AudioOutput
