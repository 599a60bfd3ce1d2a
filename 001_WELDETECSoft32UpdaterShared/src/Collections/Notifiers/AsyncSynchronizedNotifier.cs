/*
 * Collects items from any thread and hands them in batches to event subscribers on a thread-pool
 * worker. Enqueue pushes items into a shared synchronized queue and calls Start. The worker drains
 * the whole queue about once a second, raises NotifyEvent with each non-empty batch, and quits
 * after a run of empty passes or once the running flag is cleared. Start, Stop and the worker all
 * share the isRunning flag, and the worker's finally block clears it, so the next Enqueue starts a
 * fresh worker. Handlers therefore run on a pool thread, not on the thread that enqueued.
 */
using System.Collections.Generic;
using System.Threading;
using WELDETEC.Soft32Updater.Shared.Collections.Queues.Synchronized;
using System;

namespace WELDETEC.Soft32Updater.Shared.Collections.Notifiers
{
    public class AsyncSynchronizedNotifier<T>
    {
        private readonly SynchronizedQueue<T> queue = new SynchronizedQueue<T>();
        private Notify<T> notifyEvent;
        private bool isRunning;
        private readonly object startLock = new object();

        public event Notify<T> NotifyEvent
        {
            // Subscription swaps the delegate with compare-and-exchange instead of a lock. If
            // another thread replaced the field between the read and the exchange, the returned
            // value differs from the one that was combined against, and the loop retries from that
            // newer value.
            add
            {
                Notify<T> current = this.notifyEvent;
                Notify<T> original;
                do
                {
                    original = current;
                    var updated = (Notify<T>)Delegate.Combine(original, value);
                    current = Interlocked.CompareExchange(ref this.notifyEvent, updated, original);
                } while (current != original);
            }

            // Uses the same retry loop as add; removing a handler that was never added leaves the
            // delegate as it was.
            remove
            {
                Notify<T> current = this.notifyEvent;
                Notify<T> original;
                do
                {
                    original = current;
                    var updated = (Notify<T>)Delegate.Remove(original, value);
                    current = Interlocked.CompareExchange(ref this.notifyEvent, updated, original);
                } while (current != original);
            }
        }

        public bool IsRunning
        {
            get { return isRunning; }
        }

        private void SetIsRunning(bool value)
        {
            this.isRunning = value;
        }

        /// <summary>
        /// The check and the start are one step, so callers on two threads start one worker.
        /// </summary>
        public void Start()
        {
            lock (this.startLock)
            {
                if (IsRunning)
                    return;

                StartInternal();
            }
        }

        /// <summary>
        /// Clears the flag without taking the start lock. The worker checks the flag only at its
        /// loop condition after each sleep, so it may still deliver one more batch after Stop
        /// returns.
        /// </summary>
        public void Stop()
        {
            if (IsRunning)
                StopInternal();
        }

        public void Enqueue(ICollection<T> searchResults)
        {
            if (searchResults == null)
                throw new ArgumentNullException("searchResults");

            // An empty collection is not queued but still calls Start, so a worker can be launched
            // that only counts empty passes and then exits.
            if (searchResults.Count > 0)
                this.queue.EnqueueRange(searchResults);

            Start();
        }

        private void StartInternal()
        {
            SetIsRunning(true);

            ThreadPool.QueueUserWorkItem(s =>
            {
                var limitToStopProcessing = 0;

                try
                {
                    do
                    {
                        // Passing int.MaxValue selects the queue's take-everything path, so each
                        // pass delivers every pending item as one array.
                        var pendingEventContents = this.queue.DequeueRange(int.MaxValue);

                        if (pendingEventContents != null && pendingEventContents.Length > 0)
                        {
                            limitToStopProcessing = 0;

                            OnNotify(pendingEventContents);
                        }
                        else
                        {
                            // Counts consecutive empty passes, and any non-empty batch resets the
                            // count to 0. The fifth empty pass in a row (count 5, which is greater
                            // than 4) breaks out of the loop before sleeping.
                            limitToStopProcessing++;

                            if (limitToStopProcessing > 4) //4 x 1000ms without processing = thread will exit.
                                break;
                        }

                        Thread.Sleep(1000); //wait a bit before to take the results ...
                    } while (IsRunning);
                }
                finally
                {
                    // Runs even when a handler throws, so IsRunning is not left true with no
                    // worker behind it, and a later Start can launch a new one.
                    StopInternal();
                }
            });
        }

        private void StopInternal()
        {
            SetIsRunning(false);
        }

        private void OnNotify(T[] results)
        {
            // Read once, so a listener that unsubscribes on another thread cannot null it between
            // the check and the call.
            Notify<T> handler = this.notifyEvent;
            if (handler != null)
                handler(this, results);
        }
    }
}
