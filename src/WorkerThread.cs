/*
 * Base for worker threads: the constructor stores the event loop and immediately starts a
 * background thread running WorkerProc, which subclasses override. ExitThreadAsync posts
 * QuitAllThreadEvent to end the loop, and Join waits for the thread.
 */
using System.Threading;

//工作线程基类，每个线程监听一个EventLoop
public class WorkerThread
{
    protected EventLoop m_loop;
    protected Thread m_thread;

    protected WorkerThread(EventLoop loop)
    {
        m_loop = loop;
        InitThread();
    }

    //强制结束线程
    public void ExitThread()
    {
        m_thread.Abort();
    }

    //投递退出事件，异步结束线程
    public void ExitThreadAsync()
    {
        QuitAllThreadEvent ev = new QuitAllThreadEvent();
        m_loop.PostEvent(ev);
    }

    //等待线程结束
    public void Join()
    {
        m_thread.Join();
    }

    //类似线程的主函数
    protected virtual void WorkerProc()
    {
        m_loop.Run();
    }

    //创建并启动后台线程
    protected void InitThread()
    {
        m_thread = new Thread(new ThreadStart(WorkerProc));
        m_thread.IsBackground = true;
        m_thread.Start();
    }
}
