/*
 * Timeline track that lays sound files end to end and drives their playback. Each added file
 * becomes an AudioSnip starting where the track currently ends. The track's lifecycle overrides
 * forward to every snip: processInitialize buffers them, proccessNextFrame starts due snips and
 * applies the track volume, and processStop stops them.
 */
using LumosLIB.Tools.Collections;
using org.symefen.lumos.Kernel.Audio;
using org.symefen.lumos.Kernel.Naming;
using org.symefen.lumos.Kernel.Resource;
using org.symefen.lumos.Kernel.Timecode.Tracks;
using System.Collections.ObjectModel;
using System.Linq;

namespace org.symefen.lumos.Kernel.Timecode.Audio
{
    public class AudioTrack : Track
    {
        private readonly ChangeEventList<AudioSnip> _soundFiles;

        public override long Duration
        {
            get
            {
                // Takes the snip with the greatest StartTime and adds its file's length from the
                // AudioManager metadata, matched by name; for example, snips at 0 and 3000 ticks
                // with a last file of 2000 ticks give 5000, and an empty track gives 0.
                var last = _soundFiles.OrderBy(s => s.StartTime).LastOrDefault();
                if (last != null)
                    return last.StartTime + AudioManager.getInstance().AudioMetadata
                        .FirstOrDefault(s => s.Name == last.SoundFile.Name).Duration.Ticks;
                return 0;
            }
        }

        public ReadOnlyCollection<AudioSnip> SoundFiles
        {
            get
            {
                // Returns a read-only copy taken under a lock, so later additions do not show up
                // in it.
                lock (_soundFiles)
                {
                    return _soundFiles.ToList().AsReadOnly();
                }
            }
        }

        public AudioTrack(string id) : base(id)
        {
            TrackType = ETrackType.Audio;
            _soundFiles = new ChangeEventList<AudioSnip>("SoundFile",
                OnSoundsChanged,
                c => c.Item.SoundFile.Name);
        }

        private void OnSoundsChanged(ChangeEventList<AudioSnip> source, CollectionPropertyChangedEventArgs args)
        {
        }

        public void AddSoundFile(LumosResourceMetadata fileRescource)
        {
            // Places the new snip at the current Duration, directly after the file that ends last,
            // then refreshes Childs with all file names in list order.
            _soundFiles.Add(new AudioSnip(fileRescource) { StartTime = Duration });
            Childs = _soundFiles.Select(s => s.SoundFile.Name).ToArray();
        }

        #region Abstract stuff

        public override void processInitialize()
        {
            // Must run before frames are processed, since a snip without a stream ignores
            // ProcessFrame.
            if (_soundFiles.Count != 0)
                _soundFiles.ToList().ForEach(s => s.Initialize());
        }

        public override void processStart()
        {
            if (_soundFiles.Count == 0)
            {
                return;
            }
        }

        public override void proccessNextFrame(long tick)
        {
            if (_soundFiles.Count != 0)
            {
                // One volume, read from the track's Volume nodes at this tick, is set on every
                // snip right after its frame is processed.
                var volume = GetValueAtTickFromNodes("Volume", tick);

                _soundFiles.ToList().ForEach(s =>
                {
                    s.ProcessFrame(tick);
                    s.Volume = volume;
                });
            }
        }

        public override void processStop()
        {
            if (_soundFiles.Count != 0)
                _soundFiles.ToList().ForEach(s => s.Stop());
        }

        #endregion
    }
}
