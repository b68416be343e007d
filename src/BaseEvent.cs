//事件ID
public enum ProtocalEventID
{
    /// <summary>
    /// Values are the enum's default positions, 0 to 7, and are separate from the TTLVMessage type
    /// bytes; Program.OnClientMessage maps one set onto the other. EventLoop.Run never passes
    /// QuitAllThread to a handler but stops on it.
    /// </summary>
    QuitAllThread,              //退出所有线程
    TimerTick,                  //定时器
    VideoRecordHeartBeatRsp,    //录屏心跳响应
    StartVideoRecord,           //开始录屏
    StopVideoRecord,            //结束录屏
    VideoSerialData,            //发给图传串口的数据
    VideoSendSerialProto,       //发给图传串口的自定义协议
    RedundancyUpLink,           //数传上行数据
}

//事件基类
public class BaseEvent
{
    /// <summary>
    /// Set by each subclass constructor; EventLoop looks up the handler by this id and invokes it
    /// with the event, so a handler registered under an id must accept the matching subclass.
    /// </summary>
    public int id;
}

public class QuitAllThreadEvent : BaseEvent
{
    public QuitAllThreadEvent() { id = (int)ProtocalEventID.QuitAllThread; }
}

public class TimerTickEvent : BaseEvent
{
    public TimerTickEvent() { id = (int)ProtocalEventID.TimerTick; }
}

public class VideoRecordHeartBeatRspEvent : BaseEvent
{
    public VideoRecordHeartBeatRspEvent() { id = (int)ProtocalEventID.VideoRecordHeartBeatRsp; }
}

public class StartVideoRecordEvent : BaseEvent
{
    public string filename;
    public StartVideoRecordEvent() { id = (int)ProtocalEventID.StartVideoRecord; }
}

public class StopVideoRecordEvent : BaseEvent
{
    public string filename;
    public StopVideoRecordEvent() { id = (int)ProtocalEventID.StopVideoRecord; }
}

public class VideoSerialDataEvent : BaseEvent
{
    public byte[] data;
    public VideoSerialDataEvent() { id = (int)ProtocalEventID.VideoSerialData; }
}

public class VideoSendSerialProtoEvent : BaseEvent
{
    /// <summary>
    /// Read with BitConverter from the first four bytes of the client's VideoSendSerialProto
    /// payload.
    /// </summary>
    public int proto_id;
    /// <summary>
    /// The rest of that payload after the four id bytes; it is empty when the payload is exactly
    /// four bytes.
    /// </summary>
    public byte[] proto;
    public VideoSendSerialProtoEvent() { id = (int)ProtocalEventID.VideoSendSerialProto; }
}

public class RedundancyUpLinkEvent : BaseEvent
{
    /// <summary>
    /// RedundancyThread forwards these bytes unchanged to RMClient with the RedundancyUpLink
    /// protocol type.
    /// </summary>
    public byte[] data;
    public RedundancyUpLinkEvent() { id = (int)ProtocalEventID.RedundancyUpLink; }
}
