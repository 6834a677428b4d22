/*
 * Checks audio playback through AudioManager: a helper stores a silent wave as a resource, and the
 * test plays it by name, reads its position, then pauses and resumes it. The shared "Kernel"
 * fixture must have started the kernel first. Timings use wide ranges because playback runs on a
 * player thread and Thread.Sleep bounds elapsed time only loosely.
 */
using System;
using System.IO;
using System.Threading;
using NAudio.Utils;
using NAudio.Wave;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Resource;
using Xunit;

namespace Kernel.Tests
{
    [Collection("Kernel")]
    public class AudioTests
    {
        public AudioTests(KernelFixture kernel)
        {
            Assert.True(kernel.Started);
        }

        /// <summary>Stores a 16-bit PCM mono wave of silence as an AUDIO resource; returns its name.</summary>
        public static string SaveWave(double seconds, int rate = 8000)
        {
            // A random name keeps waves from different tests or runs apart in the shared resource
            // store.
            string name = "test-" + Guid.NewGuid().ToString("N") + ".wav";
            var ms = new MemoryStream();
            // IgnoreDisposeStream keeps ms open when the writer is disposed, and disposing the
            // writer finishes the wave, so ToArray has to come after the using block; 3 s at 8000
            // Hz gives 24000 samples of 2 bytes, 48000 bytes.
            using (var w = new WaveFileWriter(new IgnoreDisposeStream(ms), new WaveFormat(rate, 16, 1)))
                w.Write(new byte[(int)(seconds * rate) * 2], 0, (int)(seconds * rate) * 2);
            Assert.True(ResourceManager.getInstance().saveResource(EResourceDataType.AUDIO, name, ms.ToArray()));
            return name;
        }

        [Fact]
        public void PlayedWaveAdvancesAndPauseHoldsIt()
        {
            string name = SaveWave(3);
            var audio = AudioManager.getInstance();
            int ticks = 0;
            // Ticks are counted only for the player named after this wave, and the handler is
            // attached before Play so that it sees this player being set up.
            EventHandler<AudioManager.PlayerThreadEventArgs> init = (s, e) => { if (e.PlayerThreadObject.Name == name) e.PlayerThreadObject.Tick += (s2, e2) => ticks++; };
            audio.PlayerInitialized += init;
            try
            {
                audio.Play(name);
                Thread.Sleep(700);
                TimeSpan playing = audio.GetCurrentTime(name);
                // After 700 ms of sleep the position should be near 700 ms; the range allows for
                // start-up delay.
                Assert.InRange(playing.TotalMilliseconds, 300, 1500);
                Assert.InRange(ticks, 5, 40);
                audio.Pause(name);
                TimeSpan paused = audio.GetCurrentTime(name);
                Thread.Sleep(400);
                Assert.Equal(paused, audio.GetCurrentTime(name));
                audio.Play(name);
                Thread.Sleep(400);
                Assert.True(audio.GetCurrentTime(name) > paused);
            }
            finally
            {
                audio.PlayerInitialized -= init;
                // Stop runs even when an assertion fails, so the wave does not keep playing into
                // later tests.
                audio.Stop(name);
            }
        }
    }
}
