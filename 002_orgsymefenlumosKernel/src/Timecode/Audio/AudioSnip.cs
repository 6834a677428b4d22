/*
 * Plays one sound resource at an offset on a timeline. Initialize asks the AudioManager to buffer
 * the file and receives the stream and output through the playState callback. ProcessFrame then
 * starts playback once the timeline tick reaches the snip's position, and Pause, Stop and Volume
 * act on that same output.
 */
using System;
using System.Diagnostics;
using LumosLIB.Kernel.Log;
using NAudio.Wave;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Resource;

namespace org.symefen.lumos.Kernel.Timecode.Audio
{
    public class AudioSnip
    {
        private static readonly ILumosLog log = LumosLogger.getInstance(typeof(AudioSnip));
        public readonly LumosResourceMetadata SoundFile;
        /// <summary>
        /// Timeline position in ticks at which this file should begin; AudioTrack sets it when the
        /// snip is added.
        /// </summary>
        public long StartTime;

        /// <summary>
        /// Playback position of the stream in ticks, or long.MaxValue when no stream is held or
        /// reading the position throws.
        /// </summary>
        public long CurrentTime
        {
            get
            {
                try
                {
                    if (currentWaveStream != null) return currentWaveStream.CurrentTime.Ticks;
                }

                catch (Exception e)
                {
                    log.Debug("Exception in CurrentTime: {0}", e, e.Message);
                }
                return long.MaxValue;
            }
        }

        public float Volume
        {
            get
            {
                // Reports 0 and ignores writes while no output has been delivered; the setter
                // writes only when the value actually changes.
                if (currentWaveOut != null) return currentWaveOut.Volume;
                return 0;
            }
            set
            {
                if (currentWaveOut != null)
                    if (currentWaveOut.Volume != value) currentWaveOut.Volume = value;
            }
        }

        private WaveStream currentWaveStream = null;
        private WaveOut currentWaveOut = null;

        public AudioSnip(LumosResourceMetadata soundFile)
        {
            SoundFile = soundFile;
        }

        public void Initialize()
        {
            currentWaveStream = null;
            currentWaveOut = null;
            // Hands playState to the buffer call, then waits up to 1000 SpinOnce rounds for it to
            // have supplied a stream; if none arrives, the fields stay null and later frames do
            // nothing.
            AudioManager.getInstance().Buffer(SoundFile.Name, playState);
            System.Threading.SpinWait sw = default(System.Threading.SpinWait);
            uint i = 0;
            while (currentWaveStream == null)
            {
                i++;
                sw.SpinOnce();
                if (i > 1000) return;
            }
        }

        public void ProcessFrame(long tick)
        {
            if (currentWaveStream == null) return;
            if (currentWaveOut == null) return;

            // Starts playback only when not already playing and the tick has reached StartTime
            // plus the stream position; for example, StartTime 500 with position 0 starts at tick
            // 500, while a stream paused at position 200 resumes at tick 700.
            if (currentWaveOut.PlaybackState != PlaybackState.Playing)
            {
                if (currentWaveStream.CurrentTime.Ticks + StartTime <= tick)
                {
                    currentWaveOut.Play();
                }
            }
        }

        public void Pause()
        {
            if (currentWaveStream != null) currentWaveOut.Pause();
        }

        public void Stop()
        {
            if (currentWaveStream != null) currentWaveOut.Stop();
        }

        private void playState(WaveStream waveStream, WaveOut waveOut)
        {
            // Keeps only the first stream and output delivered; later calls are ignored until
            // Initialize clears the fields again.
            if (currentWaveStream == null)
            {
                currentWaveStream = waveStream;
                currentWaveOut = waveOut;
            }
        }
    }
}
