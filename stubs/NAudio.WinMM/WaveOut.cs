// Stand-in for NAudio's WinMM WaveOut: pulls the wave provider at real-time pace into no speaker (winmm.dll is absent here).
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveOut : IWavePlayer, IWavePosition
    {
        private readonly object sync = new object();
        private IWaveProvider provider;
        private Thread pump;
        private volatile PlaybackState state = PlaybackState.Stopped;
        private readonly Stopwatch playedTime = new Stopwatch();
        private long bytesQueued;
        private float volume = 1f;

        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        /// <summary>
        /// callbackInfo is ignored and DeviceNumber selects nothing; every instance plays into no
        /// device, whereas NAudio opens the chosen winmm device with the given callback strategy.
        /// </summary>
        public WaveOut(WaveCallbackInfo callbackInfo)
        {
            DeviceNumber = 0;
            DesiredLatency = 300;
            NumberOfBuffers = 2;
        }

        public int DeviceNumber { get; set; }
        public int DesiredLatency { get; set; }
        public int NumberOfBuffers { get; set; }

        public PlaybackState PlaybackState => state;

        public WaveFormat OutputWaveFormat => provider?.WaveFormat;

        public float Volume
        {
            get { return volume; }
            set
            {
                if (value < 0f || value > 1f)
                    throw new ArgumentOutOfRangeException(nameof(value), "Volume must be between 0.0 and 1.0");
                // The value is only stored and read back; no sample is scaled by it, unlike
                // NAudio, which sets the device volume.
                volume = value;
            }
        }

        public void Init(IWaveProvider waveProvider)
        {
            lock (sync)
            {
                if (state != PlaybackState.Stopped)
                    throw new InvalidOperationException("Can't re-initialize during playback");
                provider = waveProvider ?? throw new ArgumentNullException(nameof(waveProvider));
                bytesQueued = 0;
                playedTime.Reset();
            }
        }

        public void Play()
        {
            lock (sync)
            {
                if (provider == null)
                    throw new InvalidOperationException("Must call Init first");
                if (state == PlaybackState.Playing)
                    return;
                if (state == PlaybackState.Paused)
                {
                    resumeLocked();
                    return;
                }
                state = PlaybackState.Playing;
                bytesQueued = 0;
                playedTime.Restart();
                pump = new Thread(pumpRun) { IsBackground = true, Name = "WaveOut" };
                pump.Start();
            }
        }

        public void Pause()
        {
            lock (sync)
            {
                if (state != PlaybackState.Playing)
                    return;
                state = PlaybackState.Paused;
                playedTime.Stop();
                Monitor.PulseAll(sync);
            }
        }

        public void Resume()
        {
            lock (sync)
            {
                if (state == PlaybackState.Paused)
                    resumeLocked();
            }
        }

        private void resumeLocked()
        {
            state = PlaybackState.Playing;
            playedTime.Start();
            Monitor.PulseAll(sync);
        }

        public void Stop()
        {
            Thread t;
            lock (sync)
            {
                if (state == PlaybackState.Stopped)
                    return;
                state = PlaybackState.Stopped;
                playedTime.Reset();
                bytesQueued = 0;
                t = pump;
                Monitor.PulseAll(sync);
            }
            if (t != null && t != Thread.CurrentThread)
                t.Join();
        }

        /// <summary>Bytes played so far, in the provider's format (reset by Stop and a new Play).</summary>
        public long GetPosition()
        {
            lock (sync)
            {
                return provider == null ? 0 : playedBytesLocked();
            }
        }

        /// <summary>
        /// The position is estimated from wall-clock time since Play, capped at the bytes read from
        /// the provider, instead of being read from the device as NAudio does.
        /// </summary>
        private long playedBytesLocked()
        {
            var format = provider.WaveFormat;
            long played = (long)(playedTime.Elapsed.TotalSeconds * format.AverageBytesPerSecond);
            played = Math.Min(played, bytesQueued);
            return played - played % Math.Max(1, format.BlockAlign);
        }

        /// <summary>
        /// Keeps NumberOfBuffers buffers of DesiredLatency / NumberOfBuffers ms read ahead of the
        /// played position, as the sound card would; ends when the provider is drained or on Stop.
        /// </summary>
        private void pumpRun()
        {
            Exception error = null;
            try
            {
                var format = provider.WaveFormat;
                int bufferBytes = Math.Max(format.BlockAlign, format.ConvertLatencyToByteSize((DesiredLatency + NumberOfBuffers - 1) / NumberOfBuffers));
                var buffer = new byte[bufferBytes];
                bool drained = false;
                while (true)
                {
                    bool read;
                    lock (sync)
                    {
                        if (state == PlaybackState.Stopped)
                            break;
                        if (state == PlaybackState.Paused)
                        {
                            Monitor.Wait(sync);
                            continue;
                        }
                        if (drained && playedBytesLocked() >= bytesQueued)
                        {
                            state = PlaybackState.Stopped;
                            playedTime.Stop();
                            break;
                        }
                        read = !drained && bytesQueued - playedBytesLocked() < (long)bufferBytes * NumberOfBuffers;
                    }
                    if (read)
                    {
                        int n = provider.Read(buffer, 0, buffer.Length);
                        lock (sync)
                        {
                            if (n <= 0)
                                drained = true;
                            else
                                bytesQueued += n;
                        }
                        continue;
                    }
                    lock (sync)
                    {
                        if (state == PlaybackState.Playing)
                            Monitor.Wait(sync, 10);
                    }
                }
            }
            catch (Exception e)
            {
                error = e;
                lock (sync)
                {
                    state = PlaybackState.Stopped;
                    playedTime.Stop();
                }
            }
            // Raised on the pump thread, also while a Stop call is waiting to join it; NAudio
            // posts it to the SynchronizationContext that was current when the WaveOut was
            // created, if there was one.
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose()
        {
            Stop();
            provider = null;
        }
    }
}
