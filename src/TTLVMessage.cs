/*
 * Defines the RMClient message frame and its payloads. A 13-byte header of type, millisecond
 * timestamp and length is followed by Length value bytes; ToByteArray builds the frame and Parse
 * checks it. The type constants split into messages sent to RMClient and messages received from
 * it. The enums fill the 3-byte prefix of SerialPortData payloads, and the two classes at the end
 * build the heartbeat payloads.
 */
using System;
using System.IO;

/// <summary>
/// The enums are byte-sized because each fills a single payload byte.
/// </summary>
public enum ProcessType : byte
{
    VideoRecord,    //录屏
    SerialPort,     //串口
}

public enum ThreadType : byte
{
    NoUse,
    VideoPort,      //图传串口
}

public enum ProtocolType : byte
{
    PortData,           //串口数据
    PortState,          //串口状态 1已连接 0未连接
    RedundancyUpLink,   //数传上行数据
}

//与RMClient之间的消息：类型(1) 时间戳毫秒(8) 长度(4) 数据，多字节小端
public class TTLVMessage
{
    //发给RMClient
    public const byte CommonHeartBeat = 0;          //HeartbeatProtocol
    public const byte SerialPortData = 1;           //进程类型(1) 线程类型(1) ProtocolType(1) 数据
    public const byte VideoRecordHeartBeatReq = 5;  //S1_VideoRecordHeartBeatReq
    //RMClient发来
    public const byte VideoRecordHeartBeatRsp = 6;  //无数据
    public const byte StartVideoRecord = 7;         //文件名UTF8
    public const byte StopVideoRecord = 8;          //文件名UTF8
    public const byte VideoSerialData = 9;          //写给图传串口的数据
    public const byte VideoSendSerialProto = 10;    //协议ID(4) 数据
    public const byte QuitAllThread = 11;           //无数据
    public const byte TcVersion = 12;               //图传版本(4)
    public const byte RelayData = 13;               //RMClient串口转来的数据

    public byte Type;
    public long Timestamp;
    public int Length;
    public byte[] Value;

    public byte[] ToByteArray()
    {
        MemoryStream ms = new MemoryStream();
        // BinaryWriter always writes little-endian, giving 1 + 8 + 4 header bytes.
        BinaryWriter writer = new BinaryWriter(ms);
        writer.Write(Type);
        writer.Write(Timestamp);
        writer.Write(Length);
        // Value must hold at least Length bytes; e.g. Length 5 gives an 18-byte frame.
        writer.Write(Value, 0, Length);
        return ms.ToArray();
    }

    //解析一条消息，长度不符返回null
    public static TTLVMessage Parse(byte[] data)
    {
        // 13 is the header size: type 1, timestamp 8, length 4.
        if (data == null || data.Length < 13)
        {
            return null;
        }
        // The length field sits at offset 9. BitConverter reads in host order, which matches
        // BinaryWriter on little-endian hosts.
        int length = BitConverter.ToInt32(data, 9);
        // A datagram must hold exactly one whole message; e.g. a 20-byte datagram needs length 7,
        // and any other value is rejected.
        if (length < 0 || length != data.Length - 13)
        {
            return null;
        }
        TTLVMessage msg = new TTLVMessage();
        msg.Type = data[0];
        msg.Timestamp = BitConverter.ToInt64(data, 1);
        msg.Length = length;
        msg.Value = new byte[length];
        Array.Copy(data, 13, msg.Value, 0, length);
        return msg;
    }
}

//通用心跳：进程ID(4) 进程类型(1) 线程类型(1)
public class HeartbeatProtocol
{
    int pid;
    ProcessType processType;
    ThreadType threadType;

    public HeartbeatProtocol(int pid, ProcessType processType, ThreadType threadType)
    {
        this.pid = pid;
        this.processType = processType;
        this.threadType = threadType;
    }

    public byte[] ToByteArray()
    {
        byte[] data = new byte[6];
        // The pid takes bytes 0 to 3 in host order, followed by one byte each for the two enums.
        BitConverter.GetBytes(pid).CopyTo(data, 0);
        data[4] = (byte)processType;
        data[5] = (byte)threadType;
        return data;
    }
}

//录屏心跳请求：录屏状态(1) 已录制秒数(4)
public class S1_VideoRecordHeartBeatReq
{
    byte state;
    int seconds;

    public S1_VideoRecordHeartBeatReq(byte state, int seconds)
    {
        this.state = state;
        this.seconds = seconds;
    }

    public byte[] ToByteArray()
    {
        byte[] data = new byte[5];
        data[0] = state;
        // seconds takes bytes 1 to 4, after the state byte.
        BitConverter.GetBytes(seconds).CopyTo(data, 1);
        return data;
    }
}
