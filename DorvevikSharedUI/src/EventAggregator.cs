using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Routes messages to subscribers keyed by the message's exact runtime type and runs handlers
    /// on the WPF dispatcher.
    /// </summary>
    public class EventAggregator
    {
        private readonly ConcurrentDictionary<Type, List<Action<object>>> _listeners = new ConcurrentDictionary<Type, List<Action<object>>>();

        private Action<object> convert<T>(Action<T> action)
        {
            if (action == null)
                return null;
            else return new Action<object>((o) => action((T)o));
        }

        private void subscribe<T>(Action<T> eventAction)
        {
            // Lookup in Publish uses message.GetType(), so a subscriber for a base class or
            // interface never receives derived messages.
            var list = _listeners.GetOrAdd(typeof(T), new List<Action<object>>());
            // A null action is stored as null, and Publish skips null entries. The list is locked,
            // since Publish may be copying it on another thread.
            lock (list)
                list.Add(convert(eventAction));
        }

        public void Subscribe<T>(Action<T> eventAction)
        {
            subscribe(eventAction);
        }

        public void Subscribe(object o)
        {
            var interfaces = o.GetType().GetInterfaces();
            foreach (Type iface in interfaces)
            {
                var ifaceName = iface.ToString();

                // The object needs a public Handle method taking exactly the first generic
                // argument of each matching interface.
                if (ifaceName.Contains("IHandle"))
                {
                    var messageType = iface.GetGenericArguments()[0];

                    var constructed = typeof(Action<>).MakeGenericType(new Type[] { messageType });
                    var method = o.GetType().GetMethod("Handle", new Type[] { messageType });
                    var del = Delegate.CreateDelegate(constructed, o, method);

                    var typeClass = typeof(EventAggregator);
                    // This finds the private generic subscribe by name, so renaming it breaks
                    // reflection-based subscription.
                    var typeMethod = typeClass.GetMethod("subscribe", BindingFlags.Instance | BindingFlags.NonPublic);

                    var generic = typeMethod.MakeGenericMethod(new Type[] { messageType });
                    generic.Invoke(this, new object[] { del });
                }
            }
        }

        /// <summary>
        /// These fields are static, so suppression and the in-flight count span every
        /// EventAggregator instance. Suppressing counts the SuppressEvents calls under way.
        /// </summary>
        private static readonly object Lock = new object();
        private static int EventCounter = 0;
        private static volatile int Suppressing = 0;
        /// <summary>
        /// Holds Lock and waits until no Publish call is running, then runs action. Meanwhile
        /// Publish on other threads returns at once and drops its message.
        /// </summary>
        public static void SuppressEvents(Action action)
        {
            Monitor.Enter(Lock);
            Suppressing++;
            try
            {
            while(EventCounter > 0)
            {
                Thread.Sleep(20);
            }
            action();
            }
            finally
            {
                Suppressing--;
                Monitor.Exit(Lock);
            }
        }

        private ConcurrentQueue<object> delayedMessages = new ConcurrentQueue<object>();
        public void Publish(object message)
        {
            // Another Publish holds Lock only for a moment, so it is waited for; while
            // SuppressEvents holds it, the message is discarded, not queued.
            while (!Monitor.TryEnter(Lock, 1))
            {
                if (Suppressing > 0)
                    return;
            }
            // The count is raised before Lock is released, so SuppressEvents cannot slip in after
            // this check.
            Interlocked.Increment(ref EventCounter);
            Monitor.Exit(Lock);

            try
            {
            while (message != null)
            {
                var type = message.GetType();
                List<Action<object>> listeners = null;
                if (_listeners.TryGetValue(type, out listeners) && listeners != null)
                {
                    // A copy is delivered, so a Subscribe on another thread cannot change the list
                    // while it is walked.
                    Action<object>[] broadcastListeners;
                    lock (listeners)
                        broadcastListeners = listeners.ToArray();
                    Parallel.ForEach<Action<object>>(broadcastListeners, (listener) =>
                    {
                        if (listener != null)
                        {
                            // Each parallel worker checks access on its own thread, so some
                            // handlers may run directly and others are queued; handler order is
                            // not fixed.
                            if(Application.Current.Dispatcher.CheckAccess())
                            listener(message);
                            else
                            Application.Current.Dispatcher.BeginInvoke(listener, message);
                        }
                    });
                    // After a delivery, one parked message is replayed per loop pass.
                    message = delayedMessages.TryDequeue(out object parked) ? parked : null;
                }
                else
                {
                    // A message with no subscribers for its type is parked and replayed after the
                    // next message that does find listeners.
                    delayedMessages.Enqueue(message);
                    break;
                }
            }
            }
            finally
            {
                // Also when a handler run on this thread throws, so SuppressEvents does not wait
                // for this call forever.
                Interlocked.Decrement(ref EventCounter);
            }
        }
    }
}
