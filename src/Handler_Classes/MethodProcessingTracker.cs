using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace GarlaVia.Handler_Classes
{
    /// <summary>
    /// Lets at most one thread run a named job; a second caller is turned away while a thread is
    /// queued or running.
    /// </summary>
    public static class MethodProcessingTracker
    {
        // A dictionary to track the currently processing method per name
        private static readonly ConcurrentDictionary<string, bool> _processingMethods = new ConcurrentDictionary<string, bool>();

        // A dictionary that maintains a queue of thread IDs waiting to process a specific method
        private static readonly ConcurrentDictionary<string, Queue<int>> _methodQueues = new ConcurrentDictionary<string, Queue<int>>();

        // A dictionary to track the last activity timestamp for each thread
        private static readonly ConcurrentDictionary<int, DateTime> _threadActivity = new ConcurrentDictionary<int, DateTime>();

        // A lock object to ensure thread safety during queue access and modification
        private static readonly object _lock = new object();

        // A background timer that periodically checks for inactive threads
        private static readonly Timer _timer;

        // Inactivity timeout in milliseconds (60 seconds)
        private const int InactivityTimeoutMilliseconds = 60000;

        // Static constructor initializes the background timer when the class is first loaded
        static MethodProcessingTracker()
        {
            // Initialize the background timer to periodically check for inactive threads
            _timer = new Timer(CheckForInactiveThreads, null, TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }

        // Attempts to add a method to the processing queue, with a timeout for waiting
        public static bool AddMethodIfNotProcessing(string methodName, int threadId, int timeoutMilliseconds = InactivityTimeoutMilliseconds)
        {
            // Retrieve or create a queue for this method
            var queue = _methodQueues.GetOrAdd(methodName, _ => new Queue<int>());

            // Stays false on timeout so the finally block removes this thread's queue entry.
            bool addedToQueue = false;
            var startWaitTime = DateTime.Now;


            // Add the thread to the queue only if the queue is empty
            lock (_lock)
            {
                // The queue holds at most one id because entry is only allowed when it is empty,
                // so callers are rejected rather than made to wait in line.
                if (queue.Count == 0)
                {
                    queue.Enqueue(threadId);
                    Logger.Info($"Method {methodName} added to the queue, now waiting my turn...");
                    Logger.Info($"Current queue for {methodName}: [{string.Join(", ", queue)}]");

                }
                else
                {
                    Logger.Info($"Method {methodName} NOT added to the queue because another thread is already waiting or processing.");
                    Logger.Info($"Current queue for {methodName}: [{string.Join(", ", queue)}]");

                    return false;
                }
            }

            try
            {
                // Wait until this thread is the one at the front of the queue and attempt to start processing
                while (true)
                {
                    lock (_lock)
                    {
                        // Processing starts only when this thread heads the queue and no other
                        // thread holds the method name.
                        if (queue.Count > 0 && queue.Peek() == threadId && _processingMethods.TryAdd(methodName, true))
                        {
                            // Marks the start of work so the periodic sweep does not treat the
                            // holder as idle for the first 60 seconds.
                            _threadActivity[threadId] = DateTime.Now; // Update activity only if successful

                            addedToQueue = true;
                            return true;
                        }
                    }

                    // Check for timeout to avoid indefinite waiting
                    if ((DateTime.Now - startWaitTime).TotalMilliseconds >= timeoutMilliseconds)
                    {
                        Logger.Error($"Timeout: Method {methodName} for thread {threadId} did not acquire processing within {timeoutMilliseconds} ms.");
                        return false; // Timeout reached, give up waiting
                    }

                    // Sleep briefly to avoid a busy wait
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // Remove thread ID from the queue if it was added but not processed
                if (!addedToQueue)
                {
                    // Rebuilds the queue without this thread's first entry, keeping the order of
                    // the others.
                    lock (_lock)
                    {
                        var tempQueue = new Queue<int>();
                        while (queue.Count > 0)
                        {
                            var id = queue.Dequeue();
                            if (id == threadId)
                                break;
                            tempQueue.Enqueue(id);
                        }
                        while (queue.Count > 0)
                        {
                            tempQueue.Enqueue(queue.Dequeue());
                        }
                        while (tempQueue.Count > 0)
                        {
                            queue.Enqueue(tempQueue.Dequeue());
                        }
                    }
                }
            }
        }

        // This method is called when a method has finished processing or the thread is no longer active
        public static void RemoveMethod(string methodName, int threadId)
        {
            // Attempt to remove the method from the processing tracker
            _processingMethods.TryRemove(methodName, out _);

            // Remove the thread from the front of the queue and allow the next thread to process
            if (_methodQueues.TryGetValue(methodName, out var queue))
            {
                lock (_lock)
                {
                    // The queue entry is only dropped when this thread is at its head, while the
                    // processing flag is removed for any caller.
                    if (queue.Count > 0 && queue.Peek() == threadId)
                    {
                        queue.Dequeue();
                    }
                }
            }

            // Remove the thread from the activity dictionary
            _threadActivity.TryRemove(threadId, out _);
        }

        // Check if a specific method is currently being processed
        public static bool IsMethodBeingProcessed(string methodName)
        {
            return _processingMethods.ContainsKey(methodName);
        }

        // Update the last activity timestamp for a given thread (e.g., if it is still doing actual work)
        public static void UpdateThreadActivity(int threadId)
        {
            _threadActivity[threadId] = DateTime.Now;
        }

        // Checks if any threads have been inactive for too long and removes them from the queues
        private static void CheckForInactiveThreads(object state)
        {
            // The timer first fires at once and then every minute, so an idle thread can stay up
            // to about two minutes.
            var now = DateTime.Now;

            foreach (var thread in _threadActivity)
            {
                // Threads that never call UpdateThreadActivity during long work are dropped after
                // 60 seconds.
                if ((now - thread.Value).TotalMilliseconds > InactivityTimeoutMilliseconds)
                {
                    // Find methods where this thread is currently waiting in the queue
                    foreach (var methodQueue in _methodQueues)
                    {
                        lock (_lock)
                        {
                            if (methodQueue.Value.Contains(thread.Key))
                            {
                                // Dequeue removes the head entry, which is the only entry since
                                // each queue holds at most one id.
                                methodQueue.Value.Dequeue(); // Remove the inactive thread from the queue
                                _processingMethods.TryRemove(methodQueue.Key, out _); // and release the method it held
                                Logger.Error($"Thread {thread.Key} has been inactive for too long and has been removed from the queue.");
                            }
                        }
                    }

                    // Remove the inactive thread from the activity tracker
                    _threadActivity.TryRemove(thread.Key, out _);
                }
            }
        }
    }
}
