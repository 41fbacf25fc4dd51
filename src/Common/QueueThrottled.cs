/*
 * Runs queued items through a supplied action on the thread pool, with at most ProcessedMaxCount
 * running at once. The constructor starts a background feeder thread. The feeder takes items from
 * a blocking collection and records those with a unique id in an in-progress map, then raises a
 * shared counter and hands the item to the pool. The pool callback runs the action and logs any
 * exception, then lowers the counter and removes the id. Contains and the taking step share one
 * lock, so a uniquely identified item that is moving from the queue to the in-progress map is
 * always seen in one of the two.
 */
namespace SYNORA.Common
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using SYNORA;
    using BRATAFEN.BL.Common.Classes;
    using System.Linq;

    public class QueueThrottled<T> : IDisposable where T:IIdentifiable
    {
        private readonly Thread queueThread;

        private readonly BlockingCollection<T> waitingItems;

        private readonly object searchItemLockGuard = new object();

        /// <summary>
        /// Keyed by unique id and holding only items whose HasIdUniqueness is true. When two items
        /// share an id, TryAdd keeps the first, and the id disappears as soon as either one
        /// finishes.
        /// </summary>
        private readonly ConcurrentDictionary<int, T> inProgressItems;

        private readonly Action<T> action;

        private readonly AxLog Log;        

        /// <summary>
        /// Only the feeder thread increments this, and it checks the cap first, so the count cannot
        /// go above ProcessedMaxCount. Pool callbacks decrement it.
        /// </summary>
        internal int ItemsBeingProcessedCount;

        /// <summary>
        /// A value of zero or less means the cap check always passes as "full", so no item is ever
        /// processed.
        /// </summary>
        public readonly int ProcessedMaxCount;

        /// <summary>
        /// Volatile, so the feeder loop sees the flag that Dispose sets from another thread.
        /// </summary>
        private volatile bool disposed;


        public QueueThrottled(Action<T> queuedAction, AxLog log, int processedMaxCount = 3)
        {
            Log = log;          

            waitingItems = new BlockingCollection<T>();                       

            inProgressItems = new ConcurrentDictionary<int, T>();

            action = queuedAction;            

            ProcessedMaxCount = processedMaxCount;

            // A background thread does not keep the process alive on its own.
            queueThread = new Thread(QueueMethod) { IsBackground = true };

            queueThread.Start();
        }
        
       

        /// <summary>
        /// Polls every 100 ms both when the cap is reached and when nothing is waiting; the loop
        /// ends only when Dispose is called.
        /// </summary>
        private void QueueMethod()
        {
            T item = default(T);

            while (!disposed)
            {

                if (ItemsBeingProcessedCount >= ProcessedMaxCount)
                {
                    Thread.Sleep(100);
                    continue;
                }

                else if(!TryGetItemForProcessing(out item))
                {                    
                    Thread.Sleep(100);
                    continue;
                }

                // The counter is raised before queueing, so the next loop pass already counts this
                // item against the cap.
                Interlocked.Increment(ref ItemsBeingProcessedCount);
                ThreadPool.QueueUserWorkItem(ThreadWaitCallback, item);
            }
        }

        private bool TryGetItemForProcessing(out T item)
        {
            item = default(T);
            lock (searchItemLockGuard)
            {
                // TryTake without a timeout returns at once when the queue is empty, and the
                // caller then sleeps.
                if (!waitingItems.TryTake(out item))
                {                    
                    return false;
                }

                if (item.HasIdUniqueness())
                {
                    inProgressItems.TryAdd(item.GetUniqueId(), item);
                }

                return true;
            }
        }

        private void ThreadWaitCallback(object itemObject)
        {
            var item = (T)itemObject;
            try
            {
                Log.DebugFormat("Main action started for #{0}, ItemsBeingProcessedCount:{1}, ItemsWaiting:{2}", item.ToString(), ItemsBeingProcessedCount, waitingItems.Count);

                // Exceptions from the action are caught and logged at debug level only, and never
                // reach the caller.
                action(item);

                return;               
            }
            catch (Exception ex)
            {
                Log.DebugFormat("Exception while proceeding item #{0} with message {1}", item.ToString(), ex);
            }
            finally
            {
                // The finally block also runs after the return above, so the slot and the id are
                // released on both success and failure.
                Interlocked.Decrement(ref ItemsBeingProcessedCount);

                T removedItem = default(T);

                if (item.HasIdUniqueness())
                {
                    inProgressItems.TryRemove(item.GetUniqueId(), out removedItem);
                }

                Log.DebugFormat("Signaled #{0}, ItemsBeingProcessedCount:{1}, ItemsWaiting:{2}", item.ToString(), ItemsBeingProcessedCount, waitingItems.Count);
            }
        }

        public bool Contains(T item)
        {
            if (!item.HasIdUniqueness())
            {
                return false;
            }

            var id = item.GetUniqueId();
            
            lock (searchItemLockGuard)
            {
                // ToArray takes a snapshot, so items added while this scan runs may not be seen.
                var isWaiting = waitingItems.ToArray()
                    .Where(i=>i.HasIdUniqueness())                    
                    .Any(i => i.GetUniqueId() == id);
             

                var isInProgress = inProgressItems.ContainsKey(id);

                return isWaiting || isInProgress;
            }
        }

        public void Add(T item)
        {
            // No duplicate check is made here. An item added after Dispose is accepted but never
            // taken, because the feeder loop has ended.
            waitingItems.Add(item);
        }

        /// <summary>
        /// Stops feeding: the feeder loop ends and its thread with it, before Dispose returns; work
        /// already handed to the thread pool keeps running.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            queueThread.Join();
        }
    }
}
