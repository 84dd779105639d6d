/*
 * Stores objects in a linked list; items are added at either end and taken only from the front, so
 * PushFront puts an item ahead of all waiting ones.
 */
using System.Collections.Generic;

namespace PRIRETIA.ACE.MOM.Implementation.StateMachineToolkit
{
    /// <summary>
    /// A double-ended queue of objects. It does not lock itself; callers lock SyncRoot.
    /// </summary>
    public class Deque
    {
        private readonly LinkedList<object> items = new LinkedList<object>();
        private readonly object syncRoot = new object();

        public int Count
        {
            get { return items.Count; }
        }

        public object SyncRoot
        {
            get { return syncRoot; }
        }

        public void PushBack(object obj)
        {
            items.AddLast(obj);
        }

        public void PushFront(object obj)
        {
            items.AddFirst(obj);
        }

        /// <summary>
        /// Callers must check Count first, because on an empty list First is null and this line
        /// throws.
        /// </summary>
        public object PopFront()
        {
            object obj = items.First.Value;
            items.RemoveFirst();
            return obj;
        }
    }
}
