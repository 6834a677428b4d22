namespace org.symefen.lumos.Kernel.PropertyValue.Fade
{
    /// <summary>
    /// Counts time deltas into rounds. One round lasts Target ms followed by the round of Child
    /// (if any), e.g. a fade of Target ms followed by a hold of Child.Target ms. Rounds counts the
    /// finished rounds, PercentValue the progress through this part of the current round.
    /// </summary>
    public class ValueDeltaSupport
    {
        private long position;

        /// <summary>
        /// Length of this part of a round in ms; negative values count as 0.
        /// </summary>
        public long Target { get; set; }

        /// <summary>
        /// The part that follows this one in every round.
        /// </summary>
        public ValueDeltaSupport Child { get; set; }

        public int Rounds { get; private set; }

        /// <summary>
        /// Progress through this part (0..1), 1 once it is over in the current round, null when
        /// this part has no length.
        /// </summary>
        public double? PercentValue
        {
            get
            {
                var target = Length;
                if (target == 0) return null;
                return position >= target ? 1.0 : (double)position / target;
            }
        }

        private long Length => Target > 0 ? Target : 0;

        private long RoundLength => Length + (Child != null ? Child.RoundLength : 0);

        public void Update(long delta)
        {
            position += delta;
            var round = RoundLength;
            if (round > 0 && position >= round)
            {
                Rounds += (int)(position / round);
                position %= round;
            }
            if (Child != null)
            {
                // The child runs in the time after this part of the round.
                Child.position = position > Length ? position - Length : 0;
                Child.Rounds = Rounds;
            }
        }

        public void Reset()
        {
            position = 0;
            Rounds = 0;
            if (Child != null) Child.Reset();
        }
    }
}
