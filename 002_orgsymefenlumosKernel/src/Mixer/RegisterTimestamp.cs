/*
 * Pairs a timestamp with the IMixable that holds it and orders such pairs. Any entry whose user is
 * non-null and active ranks above any inactive or user-less one, and entries with the same
 * validity are ordered by timestamp. Validity is read live from the user, so an entry's rank can
 * change when its user's Active state changes.
 */
using System;

namespace org.symefen.lumos.Kernel.Mixer
{
    public struct RegisterTimestamp : IComparable<RegisterTimestamp>, IEquatable<RegisterTimestamp>
    {
        readonly ulong timestamp;
        readonly IMixable user;

        public RegisterTimestamp(ulong timestamp, IMixable user)
        {
            this.timestamp = timestamp;
            this.user = user;
        }

        public ulong Timestamp { get { return timestamp; } }
        public bool Valid { get { return user != null && user.Active; } }
        public IMixable User { get { return user; } }

        public static bool operator ==(RegisterTimestamp a, RegisterTimestamp b)
        {
            // Equality ignores which user is held, so two entries with the same timestamp and
            // validity are equal even for different users.
            return a.Timestamp == b.Timestamp && a.Valid == b.Valid;
        }

        public static bool operator !=(RegisterTimestamp a, RegisterTimestamp b)
        {
            return !(a == b);
        }

        public static bool operator <(RegisterTimestamp a, RegisterTimestamp b)
        {
            // When exactly one side is valid, that side is the larger one. For example, a valid
            // entry at 5 is not less than an invalid one at 9.
            if (a.Valid ^ b.Valid) return b.Valid;
            return a.Timestamp < b.Timestamp;
        }

        public static bool operator <=(RegisterTimestamp a, RegisterTimestamp b)
        {
            return a < b || a == b;
        }

        public static bool operator >(RegisterTimestamp a, RegisterTimestamp b)
        {
            if (a.Valid ^ b.Valid) return a.Valid;
            return a.Timestamp > b.Timestamp;
        }

        public static bool operator >=(RegisterTimestamp a, RegisterTimestamp b)
        {
            return a > b || a == b;
        }

        public override bool Equals(object obj)
        {
            return obj is RegisterTimestamp && Equals((RegisterTimestamp)obj);
        }

        public override int GetHashCode()
        {
            // Only the timestamp is hashed, which still agrees with equality because equal entries
            // share a timestamp.
            return Timestamp.GetHashCode();
        }

        public override string ToString()
        {
            return "RegisterTimestamp: " + Timestamp;
        }

        public int CompareTo(RegisterTimestamp other)
        {
            if (this == other) return 0;
            else if (this > other) return 1;
            else return -1;
        }

        public bool Equals(RegisterTimestamp other)
        {
            return other == this;
        }
    }
}
