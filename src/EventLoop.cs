/*
 * Queues events from any thread and runs them on the single thread that calls Run, choosing each
 * event's handler by its id. PostEvent enqueues and signals messageEvent; Run wakes, drains the
 * whole queue through SendEvent and stops at a QuitAllThread event. An event whose id has no
 * handler at dispatch time is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

//事件循环，每个工作线程监听一个，任意线程可投递事件
public class EventLoop
{
    /// <summary>
    /// An AutoResetEvent merges several posts made before the next wake into one signal, which is
    /// why Run drains the queue fully each time it wakes.
    /// </summary>
    public AutoResetEvent messageEvent = new AutoResetEvent(false);     //有新事件时置位

    private ConcurrentQueue<BaseEvent> m_events = new ConcurrentQueue<BaseEvent>();
    private ConcurrentDictionary<int, Delegate> m_handlers = new ConcurrentDictionary<int, Delegate>();

    //注册事件处理函数，处理函数参数为对应的事件类
    public void AddEvent(int id, Delegate handler)
    {
        // Registering the same id again replaces the earlier handler.
        m_handlers[id] = handler;
    }

    //投递事件，可跨线程调用
    public void PostEvent(BaseEvent ev)
    {
        m_events.Enqueue(ev);
        messageEvent.Set();
    }

    //取下一个事件，没有则返回null
    public BaseEvent GetEvent()
    {
        BaseEvent ev;
        if (m_events.TryDequeue(out ev))
        {
            return ev;
        }
        return null;
    }

    //调用事件对应的处理函数
    public void SendEvent(BaseEvent ev)
    {
        Delegate handler;
        if (m_handlers.TryGetValue(ev.id, out handler))
        {
            // DynamicInvoke throws when the handler's parameter cannot take this event type or the
            // handler itself throws; Run catches it, logs it and keeps looping.
            handler.DynamicInvoke(ev);
        }
    }

    //等待并分发事件，收到退出事件时结束
    public void Run()
    {
        BaseEvent ev = null;
        bool run = true;

        while (run)
        {
            try
            {
                messageEvent.WaitOne();
                while (true)
                {
                    ev = GetEvent();
                    if (ev == null)
                    {
                        break;
                    }
                    if (ev.id == (int)ProtocalEventID.QuitAllThread)
                    {
                        // Events queued behind the quit event are never dispatched.
                        run = false;
                        break;
                    }

                    SendEvent(ev);
                }
            }
            catch (Exception ex)
            {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, "事件处理异常:" + ex);
            }
        }
    }
}
