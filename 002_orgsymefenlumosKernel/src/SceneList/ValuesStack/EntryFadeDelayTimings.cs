/*
 * Immutable pair of one FadeDelayTimings for the context and one for the entry; the constructor
 * accepts either as null without checking.
 */
namespace org.symefen.lumos.Kernel.SceneList.ValuesStack
{
    public sealed class EntryFadeDelayTimings
    {
        public readonly FadeDelayTimings ContextTimings;
        public readonly FadeDelayTimings EntryTimings;

        public EntryFadeDelayTimings(FadeDelayTimings contextTimings, FadeDelayTimings entryTimings)
        {
            ContextTimings = contextTimings;
            EntryTimings = entryTimings;
        }
    }
}
