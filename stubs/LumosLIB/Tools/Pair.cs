// Stand-in for the maker's shared library (LumosLIB): a pair of values.
using System;
using System.Collections.Generic;

namespace LumosLIB.Tools
{
    [Serializable]
    public class Pair<TLeft, TRight> : IEquatable<Pair<TLeft, TRight>>
    {
        public Pair(TLeft left, TRight right)
        {
            Left = left;
            Right = right;
        }

        public TLeft Left { get; set; }

        public TRight Right { get; set; }

        public bool Equals(Pair<TLeft, TRight> other)
        {
            return other != null && EqualityComparer<TLeft>.Default.Equals(Left, other.Left)
                   && EqualityComparer<TRight>.Default.Equals(Right, other.Right);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Pair<TLeft, TRight>);
        }

        public override int GetHashCode()
        {
            return (Left == null ? 0 : Left.GetHashCode()) * 397 ^ (Right == null ? 0 : Right.GetHashCode());
        }

        public override string ToString()
        {
            return "(" + Left + ", " + Right + ")";
        }
    }

    public static class Pair
    {
        public static Pair<TLeft, TRight> Create<TLeft, TRight>(TLeft left, TRight right)
        {
            return new Pair<TLeft, TRight>(left, right);
        }
    }
}
