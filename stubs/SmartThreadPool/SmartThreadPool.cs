// Stand-in for SmartThreadPool (Amib.Threading), which is not served here: a pool of real threads
// that runs queued work items, at most maxWorkerThreads at once; idle threads end after the idle timeout.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Amib.Threading
{
    public class SmartThreadPool
    {
        private readonly int _idleTimeout;
        private readonly int _maxWorkerThreads;
        private readonly int _minWorkerThreads;
        private readonly Queue<Action> _queue = new Queue<Action>();
        private readonly object _lock = new object();
        private int _threads;
        private int _inUse;

        public SmartThreadPool(int idleTimeout, int maxWorkerThreads, int minWorkerThreads)
        {
            _idleTimeout = idleTimeout;
            _maxWorkerThreads = maxWorkerThreads;
            _minWorkerThreads = minWorkerThreads;
        }

        /// <summary>Work items running now.</summary>
        public int InUseThreads
        {
            get { lock (_lock) return _inUse; }
        }

        /// <summary>Threads the pool holds, running or idle.</summary>
        public int ActiveThreads
        {
            get { lock (_lock) return _threads; }
        }

        public void QueueWorkItem(Action workItem)
        {
            lock (_lock)
            {
                _queue.Enqueue(workItem);
                if (_queue.Count > _threads - _inUse && _threads < _maxWorkerThreads)
                {
                    _threads++;
                    new Thread(Work) { IsBackground = true }.Start();
                }
                else
                {
                    Monitor.Pulse(_lock);
                }
            }
        }

        private void Work()
        {
            while (true)
            {
                Action workItem;
                lock (_lock)
                {
                    while (_queue.Count == 0)
                    {
                        if (!Monitor.Wait(_lock, _idleTimeout) && _queue.Count == 0 && _threads > _minWorkerThreads)
                        {
                            _threads--;
                            return;
                        }
                    }
                    workItem = _queue.Dequeue();
                    _inUse++;
                }

                try
                {
                    workItem();
                }
                catch (Exception)
                {
                    // A failed work item ends on its own; the pool goes on.
                }
                finally
                {
                    lock (_lock) _inUse--;
                }
            }
        }
    }
}
