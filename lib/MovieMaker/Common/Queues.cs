using System;
using System.Threading;
using System.Threading.Tasks;

namespace MovieMaker.Common.Base
{
    /// <summary>
    /// Throttles an event: the handler runs at most once per interval, with the latest arguments,
    /// on the thread's synchronization context where it has one.
    /// </summary>
    public class EventQueue
    {
        private readonly Action<object, object> m_handler;
        private readonly int m_interval;
        private readonly SynchronizationContext m_context;
        private readonly object m_lock = new object();
        private object m_sender;
        private object m_arg;
        private bool m_pending;

        public EventQueue(Action<object, object> handler, int interval)
        {
            m_handler = handler;
            m_interval = interval;
            m_context = SynchronizationContext.Current;
        }

        public void OnHandler(object sender, object arg)
        {
            lock (m_lock)
            {
                m_sender = sender;
                m_arg = arg;
                if (m_pending)
                {
                    return;
                }
                m_pending = true;
            }
            Task.Delay(m_interval).ContinueWith(t =>
            {
                object sender2, arg2;
                lock (m_lock)
                {
                    sender2 = m_sender;
                    arg2 = m_arg;
                    m_pending = false;
                }
                if (m_context != null)
                {
                    m_context.Post(s => m_handler(sender2, arg2), null);
                }
                else
                {
                    m_handler(sender2, arg2);
                }
            });
        }
    }
}

namespace MovieMaker.Common.Cache
{
    /// <summary>
    /// Hands the latest pushed value to its action on a worker; values pushed while the action
    /// runs collapse into the newest one.
    /// </summary>
    public class CacheStack<T>
    {
        private readonly Action<T> m_handler;
        private readonly object m_lock = new object();
        private T m_latest;
        private bool m_hasValue;
        private bool m_running;

        public CacheStack(Action<T> handler)
        {
            m_handler = handler;
        }

        public void Push(T item)
        {
            lock (m_lock)
            {
                m_latest = item;
                m_hasValue = true;
                if (m_running)
                {
                    return;
                }
                m_running = true;
            }
            Task.Run(() =>
            {
                while (true)
                {
                    T value;
                    lock (m_lock)
                    {
                        if (!m_hasValue)
                        {
                            m_running = false;
                            return;
                        }
                        value = m_latest;
                        m_hasValue = false;
                    }
                    m_handler(value);
                }
            });
        }
    }
}
