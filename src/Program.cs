/*
 * Starts the program: it creates the RMClient link, builds the three worker threads on their
 * ThreadPool loops and starts a timer posting ticks to the record and video port loops. The main
 * thread then blocks on RMClient messages, turning each into an event on the matching loop, until
 * a quit message arrives. It then stops the timer, asks all three threads to exit and joins them.
 */
using System;
using System.Text;
using System.Threading;

public static class Program
{
    static void Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        // Set before the threads are built because their handlers reach the link through
        // RMClientAssist.App.
        RMClientAssist.App = new RMClientAssist();

        // ThreadPool here is the program's static class of loops; a type in the global namespace
        // takes precedence over System.Threading.ThreadPool imported by using.
        RedundancyThread redundancy = new RedundancyThread(ThreadPool.RedundancyLoop);
        VideoRecordThread videoRecord = new VideoRecordThread(ThreadPool.VideoRecordLoop);
        VideoSerialPortThread videoPort = new VideoSerialPortThread(ThreadPool.VideoPortLoop);

        //约30FPS的定时器
        Timer timer = new Timer(state =>
        {
            // The callback runs on a system thread-pool thread, which works because PostEvent uses
            // a concurrent queue.
            ThreadPool.VideoRecordLoop.PostEvent(new TimerTickEvent());
            ThreadPool.VideoPortLoop.PostEvent(new TimerTickEvent());
        }, null, 0, 33);

        // Receive returns null for a socket error or an unreadable datagram, and OnClientMessage
        // treats null as "keep going".
        while (OnClientMessage(RMClientAssist.App.Receive(), videoPort))
        {
        }

        //通知各线程退出，等待结束后退出进程
        timer.Dispose();
        // All exits are requested before any Join so the threads shut down in parallel.
        videoRecord.ExitThreadAsync();
        videoPort.ExitThreadAsync();
        redundancy.ExitThreadAsync();
        videoRecord.Join();
        videoPort.Join();
        redundancy.Join();
    }

    //把RMClient的消息投递为线程事件，收到退出消息时返回false
    public static bool OnClientMessage(TTLVMessage msg, SerialPortThread videoPort)
    {
        if (msg == null)
        {
            return true;
        }

        switch (msg.Type)
        {
            case TTLVMessage.VideoRecordHeartBeatRsp:
                ThreadPool.VideoRecordLoop.PostEvent(new VideoRecordHeartBeatRspEvent());
                break;
            case TTLVMessage.StartVideoRecord:
                ThreadPool.VideoRecordLoop.PostEvent(new StartVideoRecordEvent() { filename = Encoding.UTF8.GetString(msg.Value) });
                break;
            case TTLVMessage.StopVideoRecord:
                ThreadPool.VideoRecordLoop.PostEvent(new StopVideoRecordEvent() { filename = Encoding.UTF8.GetString(msg.Value) });
                break;
            case TTLVMessage.VideoSerialData:
                ThreadPool.VideoPortLoop.PostEvent(new VideoSerialDataEvent() { data = msg.Value });
                break;
            case TTLVMessage.VideoSendSerialProto:
                // The four bytes hold proto_id; e.g. Length 6 gives proto_id from bytes 0 to 3 and
                // a 2-byte proto, while shorter payloads are dropped without notice.
                if (msg.Length >= 4)
                {
                    byte[] proto = new byte[msg.Length - 4];
                    Array.Copy(msg.Value, 4, proto, 0, proto.Length);
                    ThreadPool.VideoPortLoop.PostEvent(new VideoSendSerialProtoEvent() { proto_id = BitConverter.ToInt32(msg.Value, 0), proto = proto });
                }
                break;
            case TTLVMessage.TcVersion:
                if (msg.Length >= 4)
                {
                    RMClientAssist.App.tc_version = BitConverter.ToInt32(msg.Value, 0);
                }
                break;
            case TTLVMessage.RelayData:
                // Relay data is handed to the port thread directly on this thread, not posted to
                // its loop.
                videoPort.OnDataReceive(msg.Value);
                break;
            case TTLVMessage.QuitAllThread:
                // Only this case ends the loop; unknown types fall through and are ignored.
                return false;
        }
        return true;
    }
}
