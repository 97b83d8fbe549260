/*
 * Defines the abstract change that is applied to an RprModel, and a lock-guarded FIFO list of such
 * changes. Producers call Add, which sets Modified. Apply then runs every pending change in
 * insertion order against the stored model, clears the list and resets Modified. Clear discards
 * pending changes without running them.
 */
using System.Collections.Generic;
using System.Threading;
using LANLETRA.ProRender.Engine;

namespace LANLETRA.ProRender.Engine.Shapes
{
    public abstract class BaseChange
    {
        public abstract void Apply(RprModel model);

        protected BaseChange() { }
    }

    class ChangesQueue
    {
        protected object _lock = new object();
        public List<BaseChange> Queue = new List<BaseChange>();

        /// <summary>
        /// Exposes the same object the queue locks on, so callers can group several operations
        /// atomically.
        /// </summary>
        public object Lock
        {
            get { return _lock; }
        }

        public bool Modified
        {
            get
            {
                var result = false;
                lock (_lock)
                {
                    result = _modified;
                }
                return result;
            }
            private set
            {
                _modified = value;
            }
        }

        RprModel Model;
        bool _modified = false;

        public ChangesQueue(RprModel model)
        {
            Model = model;
        }

        public bool Add<T>(T item) where T : BaseChange
        {
            var result = false;
            lock (_lock)
            {
                Queue.Add(item);
                Modified = true;
                result = true;
            }
            return result;
        }

        public int Count()
        {
            lock (_lock)
            {
                return Queue.Count;
            }
        }

        /// <summary>
        /// Removes and returns the oldest change, or null when empty. It leaves Modified unchanged.
        /// </summary>
        public BaseChange Deque()
        {
            BaseChange result = null;
            lock (_lock)
            {
                if (Queue.Count > 0)
                {
                    result = Queue[0];
                    Queue.RemoveAt(0);
                }
            }
            return result;
        }

        public void Clear()
        {
            lock (_lock)
            {
                Queue.Clear();
                Modified = false;
            }
        }

        /// <summary>
        /// The lock is held while changes run, so Add from other threads waits until the whole
        /// batch finishes. A change must not add to this queue, because the list is being
        /// enumerated.
        /// </summary>
        public void Apply()
        {
            lock (_lock)
            {
                foreach (var item in Queue)
                {
                    item.Apply(Model);
                }
                Queue.Clear();
                Modified = false;
            }
        }
    }
}
