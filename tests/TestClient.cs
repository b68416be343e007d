/*
 * Acts as the client side of the relay: a UDP socket bound to loopback on ClientPort that sends
 * TTLV messages to ListenPort and filters incoming serial-port messages by protocol byte.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;

//测试用的RMClient端：在配置的ClientPort上收发
public class TestClient : IDisposable
{
    public UdpClient udp;

    /// <summary>
    /// Creates the shared RMClientAssist.App only when none exists, so every TestClient reuses the
    /// same instance.
    /// </summary>
    public static void EnsureApp()
    {
        if (RMClientAssist.App == null)
        {
            RMClientAssist.App = new RMClientAssist();
        }
    }

    public TestClient()
    {
        EnsureApp();
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["ClientPort"])));
        // With a 5 s timeout, Receive throws instead of blocking forever when nothing arrives.
        udp.Client.ReceiveTimeout = 5000;
    }

    public void Send(byte type, byte[] value)
    {
        byte[] data = new TTLVMessage() { Type = type, Length = value.Length, Value = value }.ToByteArray();
        udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["ListenPort"])));
    }

    //下一条串口消息的数据(不含前3字节)，只取指定ProtocolType
    public byte[] NextPortMessage(ProtocolType type)
    {
        while (true)
        {
            IPEndPoint from = null;
            TTLVMessage msg = TTLVMessage.Parse(udp.Receive(ref from));
            // Messages of another TTLV type, or with a different protocol byte at Value[2], are
            // discarded and reading continues.
            if (msg.Type == TTLVMessage.SerialPortData && msg.Value[2] == (byte)type)
            {
                byte[] data = new byte[msg.Length - 3];
                Array.Copy(msg.Value, 3, data, 0, data.Length);
                return data;
            }
        }
    }

    public void Dispose()
    {
        udp.Close();
    }
}
