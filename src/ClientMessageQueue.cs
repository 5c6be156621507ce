using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;

namespace MercuryRtApiSdk
{
    /// <summary>
    /// Holds replies not consumed as streamed values; a command waits on it for its closing
    /// identifier, and stale lines are discarded when idle.
    /// </summary>
    internal class ClientMessageQueue : IDisposable
    {
        public const int DefaultTimeoutMs = 1000;

        private readonly ConcurrentQueue<string> _queue = new ConcurrentQueue<string>();
        
        private readonly System.Timers.Timer _idleTimer = new System.Timers.Timer();
        private int _timeoutMs;

        internal ClientMessageQueue()
        {
            // Start the idle timeout timer.
            // Each time a new message is added to the queue, the timer is reset and started.
            // When the idle timeout expires, all queued messages are discarded.
            TimeoutMs = DefaultTimeoutMs;
            // The handler runs on a thread-pool thread, so a flush can race with an enqueue and
            // drop a reply that just arrived.
            _idleTimer.Elapsed += (s, e) => FlushMessageQueue();
            _idleTimer.Start();
        }

        public int TimeoutMs
        {
            get { return _timeoutMs; }
            set
            {
                // System.Timers.Timer rejects an interval of zero or less, so TimeoutMs must be
                // positive.
                _idleTimer.Interval = value;
                _timeoutMs = value;
            }
        }

        // Adds a new message to the queue
        public void Enqueue(string message)
        {
            _queue.Enqueue(message);
        }

        // Clears all messages in the queue, pushing them to MessageDiscarded, and also serves as the idle timeout elapsed event handler.
        public void FlushMessageQueue()
        {
            // Stopping first keeps a flush that runs longer than the interval from starting
            // another flush on top of it.
            _idleTimer.Stop();
            while (_queue.TryDequeue(out var message))
                MessageDiscarded?.Invoke(this, new MessageEventArgs(message));

            _idleTimer.Start();
        }

        // Waits for up to TimeoutMs for any two-result notification from the server.
        // If any other messages are received in the meantime, they are added to previousMessages or MessageDiscarded (if null).
        public bool AwaitNotificationMessage(ICollection<string> previousMessages)
        {
            // Paused so the idle flush cannot discard replies while a command is waiting for them.
            _idleTimer.Stop();

            // Wall-clock time, so a system clock change during the wait can shorten or lengthen
            // it.
            var startTime = DateTime.Now;
            var finishTime = startTime.AddMilliseconds(TimeoutMs);
            while (DateTime.Now < finishTime)
            {
                // Nuance: Dequeue() inside the while() condition checker doesn't work,
                // because that condition is also checked and false at least once
                // before second and subsequent messages arrive at the queue.
                if (_queue.TryDequeue(out var message))
                {
                    // Trimmed so a stray delimiter such as a leftover "\r" does not stop an
                    // identifier from matching.
                    message = message.Trim();
                    if (ApiNotificationIdentifiers.AllPolledNotifications.Contains(message))
                    {
                        _idleTimer.Start();
                        return message == ApiNotificationIdentifiers.OkNotification;
                    }

                    // With null, the lines in front of the identifier are reported as discarded
                    // instead of being kept.
                    if (previousMessages != null)
                        previousMessages.Add(message);
                    else
                        MessageDiscarded?.Invoke(this, new MessageEventArgs(message));
                }
                else
                {
                    // Yields the CPU between polls; the wait still lasts up to TimeoutMs, for
                    // example 1000 ms, when no reply comes.
                    Thread.Sleep(1);
                }
            }

            // On timeout the result is false, the same as an ERROR reply, so callers cannot tell
            // the two apart.
            _idleTimer.Start();
            return false;
        }

        public event EventHandler<MessageEventArgs> MessageDiscarded;

        #region IDisposable

        public void Dispose()
        {
            _idleTimer.Dispose();
        }

        #endregion
    }
}
