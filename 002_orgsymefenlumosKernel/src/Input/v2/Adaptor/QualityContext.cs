/*
 * Carries the score of a source-sink pairing and both well-known types as fixed fields, while the
 * four Min/Max limits stay settable and may be null when an end could not be resolved.
 */
namespace org.symefen.lumos.Kernel.Input.v2.Adaptor
{
    public class QualityContext
    {
        public readonly int Quality;
        public readonly EWellKnownInputType SourceType;
        public readonly EWellKnownInputType SinkType;

        public QualityContext(int quality, EWellKnownInputType sourceType, EWellKnownInputType sinkType)
        {
            this.Quality = quality;
            this.SourceType = sourceType;
            this.SinkType = sinkType;
        }

        public object SourceMin { get; set; }
        public object SourceMax { get; set; }
        public object SinkMin { get; set; }
        public object SinkMax { get; set; }
    }
}
