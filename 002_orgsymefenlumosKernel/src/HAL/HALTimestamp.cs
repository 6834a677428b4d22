/*
 * Represents an immutable point in time as a count plus an offset, paired with a RegisterTimestamp
 * that takes precedence when ordering. Ordering compares the RegisterTimestamp first and uses the
 * sum of count and offset only when those are equal. Equality, hashing, CompareTo, Min and Max are
 * all built from those same two quantities. Instances are never modified: add and
 * setRegisterTimestampAndOffset return new values.
 */
using org.symefen.lumos.Kernel.Mixer;
using System;

namespace org.symefen.lumos.Kernel.HAL
{
    public struct HALTimestamp : IComparable<HALTimestamp>, IEquatable<HALTimestamp>
    {
        private readonly ulong timestamp;
        private readonly RegisterTimestamp registerTimestamp;
        private readonly ulong timestampOffset;

        /// <summary>
        /// Starts with a default RegisterTimestamp and a zero offset, so values built this way
        /// compare only by the given count.
        /// </summary>
        public HALTimestamp(ulong timestamp) : this(timestamp, new RegisterTimestamp(), 0) {
        }

        private HALTimestamp(ulong timestamp, RegisterTimestamp registerTimestamp, ulong timestampOffset)
        {
            this.timestamp = timestamp;
            this.registerTimestamp = registerTimestamp;
            this.timestampOffset = timestampOffset;
        }

        public HALTimestamp add(int i)
        {
            // In an unchecked context a negative i wraps through the ulong cast and the addition,
            // so add(-1) lowers the count by one; the RegisterTimestamp and offset are carried
            // over unchanged.
            return new HALTimestamp(this.timestamp + (ulong)i, this.registerTimestamp, this.timestampOffset);
        }

        public HALTimestamp setRegisterTimestampAndOffset(RegisterTimestamp i, ulong offset)
        {
            return new HALTimestamp(this.timestamp, i, offset);
        }

        /// <summary>
        /// Equality works on this sum, so count 10 with offset 5 equals count 15 with offset 0 when
        /// the RegisterTimestamps match; the sum wraps on overflow.
        /// </summary>
        private ulong CalcTimestamp => this.timestamp + this.timestampOffset;

        public static bool operator ==(HALTimestamp a, HALTimestamp b)
        {
            return a.CalcTimestamp == b.CalcTimestamp && a.registerTimestamp == b.registerTimestamp;
        }

        public static bool operator !=(HALTimestamp a, HALTimestamp b)
        {
            return !(a == b);
        }

        public static bool operator <(HALTimestamp a, HALTimestamp b)
        {
            return a.registerTimestamp < b.registerTimestamp || (a.registerTimestamp == b.registerTimestamp && a.CalcTimestamp < b.CalcTimestamp);
        }

        public static bool operator <=(HALTimestamp a, HALTimestamp b)
        {
            return a < b || a == b;
        }

        public static bool operator >(HALTimestamp a, HALTimestamp b)
        {
            return a.registerTimestamp > b.registerTimestamp || (a.registerTimestamp == b.registerTimestamp && a.CalcTimestamp > b.CalcTimestamp);
        }

        public static bool operator >=(HALTimestamp a, HALTimestamp b)
        {
            return a > b || a == b;
        }

        public override bool Equals(object obj)
        {
            return obj is HALTimestamp && Equals((HALTimestamp)obj);
        }

        public override string ToString()
        {
            return "HALTimestamp: " + this.timestamp + ", Off: " + this.timestampOffset + ", " + this.registerTimestamp;
        }

        public override int GetHashCode()
        {
            // Uses the same summed value and RegisterTimestamp as ==, so a different count and
            // offset split with the same sum hashes alike.
            return this.CalcTimestamp.GetHashCode() + 17 * this.registerTimestamp.GetHashCode();
        }

        public int CompareTo(HALTimestamp other)
        {
            if (this == other) return 0;
            if (this > other) return 1;
            return -1;
        }

        public static HALTimestamp Max(HALTimestamp a, HALTimestamp b)
        {
            // On a tie b is returned, and Min behaves the same way.
            if (a > b) return a;
            return b;
        }

        public static HALTimestamp Max(HALTimestamp a, HALTimestamp b, HALTimestamp c)
        {
            return Max(a, Max(b, c));
        }

        public static HALTimestamp Min(HALTimestamp a, HALTimestamp b)
        {
            if (a < b) return a;
            return b;
        }

        public static HALTimestamp Min(HALTimestamp a, HALTimestamp b, HALTimestamp c)
        {
            return Min(a, Min(b, c));
        }

        public bool Equals(HALTimestamp other)
        {
            return other == this;
        }
    }
}
