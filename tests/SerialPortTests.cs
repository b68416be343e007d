/*
 * Drives the serial-port relay end to end: socat joins two pseudo-terminals, the code under test
 * opens the configured one, and the tests read and write the other one through device. A
 * TestClient on UDP watches what gets relayed. Each test gets a fresh fixture. The constructor
 * requires the first timer tick to report port state 1, and Dispose stops the port thread before
 * killing socat and closing both endpoints.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

//需要socat，以及LD_PRELOAD的stubs/bin/libptyline.so
public class SerialPortTests : IDisposable
{
    const string DeviceEnd = "/tmp/rmca-test-dev";
    Process socat;
    EventLoop loop = new EventLoop();
    VideoSerialPortThread thread;
    TestClient client = new TestClient();
    FileStream device;

    public SerialPortTests()
    {
        StartDevice();
        thread = new VideoSerialPortThread(loop);
        loop.PostEvent(new TimerTickEvent());
        Assert.Equal(new byte[] { 1 }, client.NextPortMessage(ProtocolType.PortState));
    }

    //用socat建立一对伪终端，程序打开配置的一端，测试使用另一端
    void StartDevice()
    {
        // Removing stale links first means the wait loop below only sees the link made by this
        // socat run.
        File.Delete(ConfigurationManager.AppSettings["SerialPortName"]);
        File.Delete(DeviceEnd);
        socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", ConfigurationManager.AppSettings["SerialPortName"], DeviceEnd));
        // Polls at most 50 times at 100 ms, about 5 s; if the link never appears, opening the
        // FileStream with FileMode.Open throws.
        for (int i = 0; i < 50 && !File.Exists(DeviceEnd); i++)
        {
            Thread.Sleep(100);
        }
        device = new FileStream(DeviceEnd, FileMode.Open, FileAccess.ReadWrite);
    }

    //每秒检查一次串口，返回下一次上报的状态
    byte NextPortState()
    {
        // Sleeps past a full second before posting the tick, then returns the first byte of the
        // next PortState message, skipping any PortData that arrives in between.
        Thread.Sleep(1100);
        loop.PostEvent(new TimerTickEvent());
        return client.NextPortMessage(ProtocolType.PortState)[0];
    }

    public void Dispose()
    {
        // The port thread is told to exit and is joined first; only then are socat, the device
        // stream and the client torn down.
        thread.ExitThreadAsync();
        thread.Join();
        socat.Kill();
        socat.WaitForExit();
        device.Dispose();
        client.Dispose();
    }

    //按协议打包一帧，crcFix用于制造错误的CRC16
    static byte[] Frame(int cmdid, byte[] payload, int crcFix)
    {
        // 13 fixed bytes plus the payload: a one-byte payload gives 14, stored in frame[1] as a
        // byte, and bytes 4 to 9 stay zero.
        byte[] frame = new byte[13 + payload.Length];
        frame[0] = 0x55;
        frame[1] = (byte)frame.Length;
        frame[2] = 0x04;
        frame[3] = CRCCheck_VideoSerialPort.GetCRC8(frame, 3);
        frame[10] = (byte)cmdid;
        payload.CopyTo(frame, 11);
        // The CRC16 covers everything except its own two trailing bytes and is written in host
        // byte order. A crcFix of 1 shifts the value so the frame fails its check; the UInt16 cast
        // wraps at 65535.
        BitConverter.GetBytes((UInt16)(CRCCheck_VideoSerialPort.GetCRC16(frame, frame.Length - 2) + crcFix)).CopyTo(frame, frame.Length - 2);
        return frame;
    }

    [Fact]
    public void DeviceBytesReachClientExactlyAndCommand98FrameReachesRedundancy()
    {
        byte[] garbage = { 0x13, 0x55, 0x00 };
        // Three junk bytes, then a frame with a broken CRC, then a valid frame with payload AA BB.
        byte[] written = garbage.Concat(Frame(98, new byte[] { 0xEE }, 1)).Concat(Frame(98, new byte[] { 0xAA, 0xBB }, 0)).ToArray();
        device.Write(written, 0, written.Length);
        device.Flush();

        List<byte> received = new List<byte>();
        // Relayed bytes may be split over several PortData messages, so they are concatenated
        // until the written count is reached.
        while (received.Count < written.Length)
        {
            received.AddRange(client.NextPortMessage(ProtocolType.PortData));
        }
        Assert.Equal(written, received);

        BaseEvent ev = null;
        // Polls the redundancy loop for up to 5 s. Only the valid command 98 frame must yield an
        // event, and the later Null check shows that the junk and the bad-CRC frame yielded none.
        for (int i = 0; i < 50 && ev == null; i++)
        {
            Thread.Sleep(100);
            ev = ThreadPool.RedundancyLoop.GetEvent();
        }
        Assert.Equal(new byte[] { 0xAA, 0xBB }, ((RedundancyUpLinkEvent)ev).data);
        Assert.Null(ThreadPool.RedundancyLoop.GetEvent());
    }

    [Fact]
    public void RelayedDataWhileDeviceSendsLeavesPortOpen()
    {
        RMClientAssist.App.tc_version = 3;
        byte[] frame = Frame(98, new byte[] { 0xAA }, 0);
        //串口被关闭后设备端写满会阻塞，Dispose结束socat后解除
        Thread writer = new Thread(() =>
        {
            try
            {
                for (int i = 0; i < 20000; i++)
                {
                    device.Write(frame, 0, frame.Length);
                    device.Flush();
                }
            }
            catch (IOException)
            {
            }
        });
        writer.IsBackground = true;
        writer.Start();
        // The main thread relays frames in while the writer thread floods the device side; the
        // writer must finish within 5 s.
        for (int i = 0; i < 20000; i++)
        {
            thread.OnDataReceive(frame);
        }
        RMClientAssist.App.tc_version = 0;
        Assert.True(writer.Join(5000));

        // Drains leftover redundancy events and UDP datagrams, so the next PortData read returns
        // only the single byte 7, which shows the port still relays.
        Thread.Sleep(500);
        while (ThreadPool.RedundancyLoop.GetEvent() != null)
        {
        }
        IPEndPoint from = null;
        while (client.udp.Available > 0)
        {
            client.udp.Receive(ref from);
        }
        device.Write(new byte[] { 7 }, 0, 1);
        device.Flush();
        Assert.Equal(new byte[] { 7 }, client.NextPortMessage(ProtocolType.PortData));
    }

    [Fact]
    public void CustomProtoIsWrittenAsValidFrame()
    {
        loop.PostEvent(new VideoSendSerialProtoEvent() { proto_id = DataManager.CMD_ID_SEND_CUSTOM_DATA, proto = new byte[] { 1, 2, 3 } });
        byte[] frame = new byte[16];
        // Read can return fewer bytes than asked for, so this loops until all 16 are in: 13
        // framing bytes plus the 3 payload bytes.
        for (int n = 0; n < frame.Length;)
        {
            n += device.Read(frame, n, frame.Length - n);
        }

        T_V1_HEADER header = (T_V1_HEADER)ProtoManager.BytesToStruct(frame, 0, typeof(T_V1_HEADER));
        Assert.Equal(16, header.sof.v1.Length);
        Assert.Equal(CRCCheck_VideoSerialPort.GetCRC8(frame, 3), header.crc8);
        Assert.Equal(23, header.receiver.Moudle_Type);
        Assert.Equal(3, header.receiver.Moudle_Id);
        Assert.Equal(9, header.cmd_set_id.Cmd_Set);
        Assert.Equal(DataManager.CMD_ID_SEND_CUSTOM_DATA, header.cmd_set_id.Cmd_Id);
        Assert.Equal(new byte[] { 1, 2, 3 }, frame.Skip(11).Take(3));
        // The trailing CRC16 spans the first 14 bytes.
        Assert.Equal(CRCCheck_VideoSerialPort.GetCRC16(frame, 14), BitConverter.ToUInt16(frame, 14));
    }

    [Fact]
    public void PortReportsDownWhenDeviceGoesAndOpensAgainWhenItReturns()
    {
        // Tearing down the device end must make the next check report 0. Starting socat again must
        // report 1, and relaying must resume.
        device.Dispose();
        socat.Kill();
        socat.WaitForExit();
        Assert.Equal(0, NextPortState());

        StartDevice();
        Assert.Equal(1, NextPortState());
        device.Write(new byte[] { 7 }, 0, 1);
        device.Flush();
        Assert.Equal(new byte[] { 7 }, client.NextPortMessage(ProtocolType.PortData));
    }
}
