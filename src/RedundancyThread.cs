//数传线程，把图传串口收到的数传包转给RMClient
public class RedundancyThread : WorkerThread
{
    public RedundancyThread(EventLoop loop) : base(loop)
    {
    }

    override protected void WorkerProc()
    {
        // Registered before Run, so every uplink event that Run dispatches finds its handler.
        m_loop.AddEvent((int)ProtocalEventID.RedundancyUpLink, OnRedundancyUpLink);
        // Blocks until a QuitAllThread event reaches this loop.
        m_loop.Run();
        Debuger.Log(DebugLogEnum.GAMESERVICE, "Redundancy Exit");
    }

    void OnRedundancyUpLink(RedundancyUpLinkEvent ev)
    {
        // Sent as from the video port so RMClient can tell uplink data apart from plain port data.
        RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.VideoPort, ProtocolType.RedundancyUpLink, ev.data);
    }
}
