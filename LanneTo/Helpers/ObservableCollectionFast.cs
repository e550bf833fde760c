/*
 * Adds batch add, insert and remove to ObservableCollection by changing the inner Items list
 * directly, which raises no per-item events. Each batch then calls Refresh once, so listeners get
 * one Reset instead of one event per item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace LanneTo.Helpers
{
    public class ObservableCollectionFast<T> : ObservableCollection<T>
    {
        public ObservableCollectionFast() : base() { }

        public ObservableCollectionFast(IEnumerable<T> collection) : base(collection) { }

        public ObservableCollectionFast(List<T> list) : base(list) { }

        public void AddRange(IEnumerable<T> range)
        {
            foreach (var item in range)
                Items.Add(item);
            Refresh();
        }

        public void AddRange(int startIndex, IEnumerable<T> range)
        {
            foreach (var item in range)
            {
                // startIndex advances after each insert so the range keeps its order: inserting
                // [a, b] at 2 puts a at 2 and b at 3.
                Items.Insert(startIndex++, item);
            }
            Refresh();
        }

        public void RemoveRange(IEnumerable<T> range)
        {
            // Remove drops only the first equal item, and items that are not found are skipped.
            foreach (var item in range)
                Items.Remove(item);
            Refresh();
        }

        /// <summary>
        /// Raises the property names the base class uses for count and indexer changes, then Reset,
        /// so listeners reread everything. It runs even when the range was empty.
        /// </summary>
        public void Refresh()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
