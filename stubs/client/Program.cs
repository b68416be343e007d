// Stand-in for the client program (RMClient) that RMClientAssist serves: it prints each message it gets,
// answers each record heartbeat, and sends what the user types, one command a line.
// Usage: mono RMClientStub.exe [own port, default 9100] [RMClientAssist's port, default 9101]
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

public static class ClientStub
{
    static UdpClient udp;
    static IPEndPoint assist;

    static void Main(string[] args)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 9100));
        assist = new IPEndPoint(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 9101);
        Thread receiver = new Thread(Receive);
        receiver.IsBackground = true;
        receiver.Start();
        Console.WriteLine("commands: start NAME | stop NAME | serial HEX | proto HEX | tc N | relay HEX | quit");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            try
            {
                switch (parts[0])
                {
                    case "start": Send(TTLVMessage.StartVideoRecord, Encoding.UTF8.GetBytes(arg)); break;
                    case "stop": Send(TTLVMessage.StopVideoRecord, Encoding.UTF8.GetBytes(arg)); break;
                    case "serial": Send(TTLVMessage.VideoSerialData, Hex(arg)); break;
                    case "proto": Send(TTLVMessage.VideoSendSerialProto, Concat(BitConverter.GetBytes(DataManager.CMD_ID_SEND_CUSTOM_DATA), Hex(arg))); break;
                    case "tc": Send(TTLVMessage.TcVersion, BitConverter.GetBytes(int.Parse(arg))); break;
                    case "relay": Send(TTLVMessage.RelayData, Hex(arg)); break;
                    case "quit": Send(TTLVMessage.QuitAllThread, new byte[0]); break;
                    default: Console.WriteLine("unknown command: '" + line + "'"); break;
                }
            }
            catch (FormatException)
            {
                Console.WriteLine("bad argument: '" + line + "'");
            }
        }
    }

    static void Receive()
    {
        while (true)
        {
            IPEndPoint from = null;
            TTLVMessage msg = TTLVMessage.Parse(udp.Receive(ref from));
            if (msg == null)
            {
                Console.WriteLine("unreadable message");
                continue;
            }
            byte[] v = msg.Value;
            if (msg.Type == TTLVMessage.CommonHeartBeat && v.Length >= 6)
            {
                Console.WriteLine("heartbeat: pid {0}, process {1}, thread {2}", BitConverter.ToInt32(v, 0), (ProcessType)v[4], (ThreadType)v[5]);
            }
            else if (msg.Type == TTLVMessage.VideoRecordHeartBeatReq && v.Length >= 5)
            {
                Console.WriteLine("record heartbeat: state {0}, seconds {1}", v[0], BitConverter.ToInt32(v, 1));
                Send(TTLVMessage.VideoRecordHeartBeatRsp, new byte[0]);
            }
            else if (msg.Type == TTLVMessage.SerialPortData && v.Length >= 3)
            {
                Console.WriteLine("port: process {0}, thread {1}, {2}, {3} bytes: {4}", (ProcessType)v[0], (ThreadType)v[1], (ProtocolType)v[2], v.Length - 3, BitConverter.ToString(v, 3).Replace("-", " "));
            }
            else
            {
                Console.WriteLine("message type {0}, {1} bytes", msg.Type, v.Length);
            }
        }
    }

    static void Send(byte type, byte[] value)
    {
        TTLVMessage msg = new TTLVMessage() { Type = type, Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Length = value.Length, Value = value };
        byte[] data = msg.ToByteArray();
        udp.Send(data, data.Length, assist);
    }

    static byte[] Hex(string text)
    {
        text = text.Replace(" ", "");
        if (text.Length == 0 || text.Length % 2 != 0)
        {
            throw new FormatException();
        }
        byte[] data = new byte[text.Length / 2];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
        }
        return data;
    }

    static byte[] Concat(byte[] a, byte[] b)
    {
        byte[] data = new byte[a.Length + b.Length];
        a.CopyTo(data, 0);
        b.CopyTo(data, a.Length);
        return data;
    }
}
