// Replacement of the C5 library's HashedLinkedList (C5 is not served by the registry; see README, stubs/).
using System;
using System.Collections.Generic;

namespace C5
{
    /// <summary>
    /// A linked list without duplicates whose items are also found by hash: lookups and removals by item
    /// take constant time, and the list keeps the order of insertion.
    /// </summary>
    public class HashedLinkedList<T> : IDisposable
    {
        private readonly LinkedList<T> list = new LinkedList<T>();
        private readonly Dictionary<T, LinkedListNode<T>> index;

        public HashedLinkedList() : this(EqualityComparer<T>.Default)
        {
        }

        public HashedLinkedList(IEqualityComparer<T> itemEqualityComparer)
        {
            index = new Dictionary<T, LinkedListNode<T>>(itemEqualityComparer);
        }

        public int Count => list.Count;

        /// <summary>
        /// Adds the items that the list does not hold yet at its end.
        /// </summary>
        public void AddAll(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                if (!index.ContainsKey(item))
                {
                    index[item] = list.AddLast(item);
                }
            }
        }

        /// <summary>
        /// Adds the item at the front of the list.
        /// </summary>
        /// <exception cref="ArgumentException">the list holds an equal item already</exception>
        public void InsertFirst(T item)
        {
            if (index.ContainsKey(item))
            {
                throw new ArgumentException("The list holds an equal item already");
            }
            index[item] = list.AddFirst(item);
        }

        /// <summary>
        /// Looks the item up; when found, the item argument is set to the list's own equal item.
        /// </summary>
        public bool Find(ref T item)
        {
            LinkedListNode<T> node;
            if (!index.TryGetValue(item, out node))
            {
                return false;
            }
            item = node.Value;
            return true;
        }

        public bool Remove(T item)
        {
            T removed;
            return Remove(item, out removed);
        }

        /// <summary>
        /// Removes the list's item that equals the given one and hands it out.
        /// </summary>
        public bool Remove(T item, out T removedItem)
        {
            LinkedListNode<T> node;
            if (!index.TryGetValue(item, out node))
            {
                removedItem = default(T);
                return false;
            }
            index.Remove(item);
            list.Remove(node);
            removedItem = node.Value;
            return true;
        }

        /// <exception cref="InvalidOperationException">the list is empty</exception>
        public T RemoveLast()
        {
            if (list.Count == 0)
            {
                throw new InvalidOperationException("The list is empty");
            }
            T last = list.Last.Value;
            index.Remove(last);
            list.RemoveLast();
            return last;
        }

        public void Clear()
        {
            index.Clear();
            list.Clear();
        }

        /// <returns>the items from the last to the first</returns>
        /// <returns>the items from the last to the first</returns>
        public List<T> Backwards()
        {
            List<T> items = new List<T>(list);
            items.Reverse();
            return items;
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
