// Stand-in for the maker's shared library (LumosLIB): an item of a list that changed (added or removed).
namespace LumosLIB.Tools.Saving
{
    public sealed class ListChangedItem<T>
    {
        public ListChangedItem(T item)
        {
            Item = item;
        }

        public T Item { get; }
    }
}
