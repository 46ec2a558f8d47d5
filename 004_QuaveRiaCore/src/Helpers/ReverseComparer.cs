/*
 * Reverses another comparer's order by swapping the arguments, so an ascending sort of 1, 2, 3
 * becomes 3, 2, 1; a null inner comparer falls back to Comparer<T>.Default.
 */
using System.Collections.Generic;

namespace QuaveRia.Core.Helpers
{
    public sealed class ReverseComparer<T> : IComparer<T>
    {
        private readonly IComparer<T> _inner;

        public ReverseComparer() : this(null)
        {
            
        }

        public ReverseComparer(IComparer<T> inner)
        {
            _inner = inner ?? Comparer<T>.Default;
        }

        int IComparer<T>.Compare(T x, T y)
        {
            return _inner.Compare(y, x);
        }
    }
}
