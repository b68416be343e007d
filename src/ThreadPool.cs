//各工作线程监听的事件循环
public static class ThreadPool
{
    /// <summary>
    /// Static fields, so all three loops exist before Main builds any thread.
    /// </summary>
    public static EventLoop VideoRecordLoop = new EventLoop();     //录屏线程
    public static EventLoop VideoPortLoop = new EventLoop();       //图传串口线程
    public static EventLoop RedundancyLoop = new EventLoop();      //数传线程
}
