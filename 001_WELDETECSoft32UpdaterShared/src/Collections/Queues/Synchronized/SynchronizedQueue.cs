/*
 * A first-in first-out queue guarded by a ReaderWriterLockSlim, so several threads can add and
 * remove items. Adding takes the write lock directly. Removing first takes an upgradeable read
 * lock to check the count, then upgrades to the write lock only when there is something to take.
 * Locks are released in finally blocks. The notifier relies on the take-everything form of
 * DequeueRange to empty the queue in one step.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace WELDETEC.Soft32Updater.Shared.Collections.Queues.Synchronized
{
    public class SynchronizedQueue<T>
    {
        private readonly Queue<T> queue = new Queue<T>();
        private readonly ReaderWriterLockSlim locker = new ReaderWriterLockSlim();

        public void Enqueue(T item)
        {
            try
            {
                this.locker.EnterWriteLock();
                queue.Enqueue(item);
            }
            finally
            {
                this.locker.ExitWriteLock();
            }
        }

        public void EnqueueRange(IEnumerable<T> items)
        {
            try
            {
                this.locker.EnterWriteLock();

                foreach (var item in items)
                    queue.Enqueue(item);
            }
            finally
            {
                this.locker.ExitWriteLock();
            }
        }

        /// <summary>
        /// Returns default(T) when the queue is empty; for a reference type that is null, which
        /// cannot be told apart from a stored null item.
        /// </summary>
        public T Dequeue()
        {
            var result = default(T);

            try
            {
                this.locker.EnterUpgradeableReadLock();

                if (queue.Count > 0)
                {
                    try
                    {
                        this.locker.EnterWriteLock();
                        result = queue.Dequeue();
                    }
                    finally
                    {
                        this.locker.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.locker.ExitUpgradeableReadLock();
            }

            return result;
        }

        /// <summary>
        /// Takes at most 10 items, oldest first.
        /// </summary>
        public T[] DequeueRange()
        {
            return DequeueRange(10);
        }

        /// <summary>
        /// The result is built from the local list, so it is never null: it is empty when the queue
        /// is empty or when maxDequeueSize is 0 or less.
        /// </summary>
        public T[] DequeueRange(int maxDequeueSize)
        {
            T[] result = null;
            int counter = 0;
            List<T> list = new List<T>();

            try
            {
                this.locker.EnterUpgradeableReadLock();

                if (queue.Count > 0)
                {
                    try
                    {
                        this.locker.EnterWriteLock();

                        // int.MaxValue copies and clears the whole queue at once instead of
                        // looping. With 3 queued items and a limit of 2, the else branch returns
                        // the 2 oldest in order and leaves 1 in the queue.
                        if (maxDequeueSize == int.MaxValue)
                        {
                            result = queue.ToArray();
                            queue.Clear();
                            list.AddRange(result);
                        }
                        else
                        {
                            for (; counter < maxDequeueSize; ++counter)
                            {
                                if (queue.Count <= 0)
                                    break;

                                list.Add(queue.Dequeue());
                            }
                        }
                    }
                    finally
                    {
                        this.locker.ExitWriteLock();
                    }
                }
            }
            finally
            {
                this.locker.ExitUpgradeableReadLock();
            }

            return list.ToArray();
        }
    }
}
