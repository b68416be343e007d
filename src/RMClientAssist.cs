/*
 * Sends and receives over UDP on the loopback, one TTLVMessage per datagram. Addresses come from
 * the ClientAddress, ClientPort and ListenPort app settings. The single static App is shared: the
 * main thread calls Receive while worker threads call SendData. Serial data and states are wrapped
 * in a 3-byte process, thread and protocol prefix inside a SerialPortData message.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;

//与RMClient的连接，环回UDP，每个数据报一条TTLVMessage
public class RMClientAssist
{
    public static RMClientAssist App;

    public int SendHeartBeat;       //录屏线程每帧置255
    public int tc_version;          //RMClient告知的图传版本，未告知为0

    private UdpClient m_udp;
    private IPEndPoint m_client;

    public RMClientAssist()
    {
        // A missing or malformed setting makes the constructor throw from IPAddress.Parse or
        // int.Parse.
        m_client = new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["ClientAddress"]), int.Parse(ConfigurationManager.AppSettings["ClientPort"]));
        m_udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["ListenPort"])));
    }

    //发送一条已打包的消息，RMClient不在时丢弃
    public void SendData(byte[] data)
    {
        try
        {
            m_udp.Send(data, data.Length, m_client);
        }
        catch (SocketException)
        {
        }
    }

    //发送串口数据
    public void SendData(ProcessType processType, ThreadType threadType, byte[] data)
    {
        // Plain port data uses ProtocolType.PortData; status and uplink go through the overload
        // below.
        SendData(processType, threadType, ProtocolType.PortData, data);
    }

    //发送串口数据或状态
    public void SendData(ProcessType processType, ThreadType threadType, ProtocolType protocolType, byte[] data)
    {
        // E.g. 2 data bytes give a 5-byte value [process, thread, protocol, d0, d1], framed as a
        // 13 + 5 = 18-byte datagram.
        byte[] value = new byte[data.Length + 3];
        value[0] = (byte)processType;
        value[1] = (byte)threadType;
        value[2] = (byte)protocolType;
        Array.Copy(data, 0, value, 3, data.Length);
        TTLVMessage ttlv = new TTLVMessage()
        {
            Type = TTLVMessage.SerialPortData,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Length = value.Length,
            Value = value
        };
        SendData(ttlv.ToByteArray());
    }

    //阻塞接收RMClient的下一条消息，无效数据返回null
    public TTLVMessage Receive()
    {
        try
        {
            IPEndPoint from = null;
            // from receives the sender's address but is not checked, so any local sender to
            // ListenPort is accepted.
            return TTLVMessage.Parse(m_udp.Receive(ref from));
        }
        catch (SocketException)
        {
            return null;
        }
    }
}
