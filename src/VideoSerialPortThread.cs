/*
 * Handles the video serial port on a worker thread. Outgoing requests are framed with a V1 header,
 * a header CRC8 and a trailing CRC16, then passed to SendProto. Incoming bytes, read from the port
 * or handed over by RMClient, are forwarded to RMClient and appended to a 10240-byte cache.
 * SearchPackage scans that cache for frames starting with 0x55, checks their length and both CRCs,
 * posts command 98 payloads to the redundancy loop and removes each consumed frame. m_lockCache
 * guards m_cache and m_len across both receive paths, and a timer tick reports the connection
 * state about once a second.
 */
using System;
using System.IO.Ports;
using System.Management;
using System.Collections.Concurrent;
using System.Threading;
using System.Runtime.InteropServices;

public class VideoSerialPortThread : SerialPortThread
{
    /// <summary>
    /// Number of valid bytes at the start of m_cache. Parsing always starts at index 0, and every
    /// removal shifts the remaining bytes down.
    /// </summary>
    private int m_len = 0;                      //环形缓冲区大小，单位为byte
    private byte[] m_cache = new byte[10240];   //sd1卡探测到的超过10240自动丢弃
    private object m_lockCache = new object();

    public VideoSerialPortThread(EventLoop loop) : base(loop)
    {
        m_threadtype = ThreadType.VideoPort;
        threadName = "video";
    }

    //重载类似线程的主函数
    override protected void WorkerProc()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "video Serial Port Start");
        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoSerialPortThread线程ID：" + SerialPortThread.GetCurrentThreadId().ToString());

        m_loop.AddEvent((int)ProtocalEventID.VideoSerialData, OnVideoSerialData);
        m_loop.AddEvent((int)ProtocalEventID.VideoSendSerialProto, OnVideoSendSerialProto);
        m_loop.AddEvent((int)ProtocalEventID.TimerTick, OnTimerTick);

        BaseEvent ev = null;
        bool run = true;

        // Same drain loop as the record thread: each signal empties the queue, QuitAllThread ends
        // the loop, and exceptions are logged without stopping the thread.
        while (run)
        {
            try
            {
                m_loop.messageEvent.WaitOne();
                while (true)
                {
                    ev = m_loop.GetEvent();
                    if (ev == null)
                    {
                        break;
                    }
                    if (ev.id == (int)ProtocalEventID.QuitAllThread)
                    {
                        OnQuitThread();
                        run = false;
                        break;
                    }

                    m_loop.SendEvent(ev);
                }
            }
            catch (Exception ex)
            {
                Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("{0}串口线程事件处理异常:{1}", threadName, ex));
            }
        }

        Debuger.Log(DebugLogEnum.GAMESERVICE, "VideoPortThread Exit");
    }


    void OnVideoSendSerialProto(VideoSendSerialProtoEvent ev)
    {
        // Only custom-data requests are framed and sent, using command set 9 and receiver type 23,
        // id 3; any other proto_id is dropped.
        if (ev.proto_id == DataManager.CMD_ID_SEND_CUSTOM_DATA)
        {
            SendVideoProto(9, DataManager.CMD_ID_SEND_CUSTOM_DATA, 0, ev.proto, (UInt16)ev.proto.Length, 23, 3);//23(0x17) 云台接收器3
        }
    }

    //发送数据给串口
    public void SendVideoProto(byte cmd_set, ushort cmdid, ushort seq, byte[] data, ushort sendlen, int recv_type, int recv_id)
    {
        // The frame is header, payload, then 2 CRC bytes. For example, a 20-byte payload gives
        // header_size + 22, and that full size, CRC included, goes into the header's Length field.
        int header_size = Marshal.SizeOf(typeof(T_V1_HEADER));
        int total_data_size = header_size + 2; // for v1 crc

        if (data != null && sendlen > 0)
        {
            total_data_size += sendlen;
        }

        byte[] total_data = new byte[total_data_size];


        Array.Clear(total_data, 0, total_data_size);
        T_V1_HEADER pheader = new T_V1_HEADER();

        pheader.sof = new T_V1_SOF_VERSION();
        pheader.sof.flag = 0x55;

        pheader.sof.v1 = new BRIREREL_PRO_VER_LEN_T();

        pheader.sof.v1.Length = (ushort)total_data_size;
        pheader.sof.v1.Version = 1;

        pheader.receiver = new BRIREREL_PRO_MOUDLE_T();
        pheader.receiver.Moudle_Type = (byte)recv_type;
        pheader.receiver.Moudle_Id = (byte)recv_id;

        pheader.sender = new BRIREREL_PRO_MOUDLE_T();
        // Writes the sender as module type 10, id 4, and the frame as Cmd_Type 0, Cmd_Ack 2, with
        // no encryption.
        pheader.sender.Moudle_Type = 10;
        pheader.sender.Moudle_Id = 4;

        pheader.cmd_type = new BRIREREL_PRO_CMD_TYPE_T();
        pheader.cmd_type.Cmd_Type = 0;
        pheader.cmd_type.Cmd_Ack = 2;
        pheader.cmd_type.Encrypt_Type = 0;

        pheader.cmd_set_id = new BRIREREL_PRO_CMD_T();
        pheader.cmd_set_id.Cmd_Id = cmdid;
        pheader.cmd_set_id.Cmd_Set = cmd_set;
        pheader.seqnum = seq;

        // The header CRC8 covers only the serialized sof part; the receiver checks it by
        // recomputing CRC8 over the first three bytes and comparing with the fourth.
        byte[] header_sof_data = ProtoManager.StructToBytes(pheader.sof);
        pheader.crc8 = CRCCheck_VideoSerialPort.GetCRC8(header_sof_data, header_sof_data.Length);

        // The header is serialized again after crc8 is set, so the copied bytes include it.
        Array.Copy(ProtoManager.StructToBytes(pheader), total_data, header_size);

        if (data != null && sendlen > 0)
        {
            //内存拷贝
            Array.Copy(data, 0, total_data, header_size, sendlen);
        }

        // Calculate total crc16.
        //果实际内存空间大于发送的数据，CRC 计算可能会在未定义的内存区域进行，导致结果错误，计算前，数据需要进行检查
        byte[] temp = ProtoManager.StructToBytes(CRCCheck_VideoSerialPort.GetCRC16(total_data, header_size + sendlen));

        // The CRC16 covers header and payload and is placed right after them. The receiver expects
        // its low byte first, at Length-2.
        Array.Copy(temp, 0, total_data, header_size + sendlen, temp.Length);
        SendProto(total_data);
    }

    void OnVideoSerialData(VideoSerialDataEvent ev)
    {
        // Raw bytes from the event are written as they are, without framing.
        SendProto(ev.data);
    }

    //重载
    //读取串口数据，传给RMCLIENT,然后SearchPackage（）
    public override void OnDataReceive()
    {
        try
        {
            // Reads whatever the port has, up to 10000 bytes, and forwards it unchanged to
            // RMClient. It then appends and parses under m_lockCache, so this cannot interleave
            // with the RMClient receive path.
            if (m_curPort == null)
            {
                return;
            }
            if (!m_curPort.IsOpen)
            {
                return;
            }

            var buff = new byte[10000];         //10000字节缓冲区
            int size = m_curPort.Read(buff, 0, buff.Length); //从串口中读取
            if (size == 0)
            {
                return;
            }

            Array.Resize(ref buff, size);
            RMClientAssist.App.SendData(ProcessType.SerialPort, m_threadtype, buff);        //将读到的size字节串口数据发送给rmclient   SendData <串口类型,哪个串口,数据>
            lock (m_lockCache)
            {
                AppendToCache(buff, size);       //拷贝到缓冲区，从0开始读 size长度  buff[0]==m_cache[0]  buff[size] == [m_len+size]
                SearchPackage();        //在这个缓冲区查找头开始的数据包
            }
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("{0}串口读取失败:{1}", threadName, ex));
            // Timeouts, detected by type or by a message ending in "has timed-out.", only return;
            // any other failure empties the cache and closes the port.
            if (ex.GetType() == typeof(TimeoutException))
            {
                return;
            }
            else if (ex.Message.EndsWith("has timed-out."))
            {
                return;
            }

            m_len = 0;
            ClosePort();
        }
    }


    //通过rmclient传来数据
    public override void OnDataReceive(byte[] data)
    {
        // Data from RMClient is ignored while tc_version is 0; otherwise the port check,
        // forwarding and parsing all run inside the lock.
        if (RMClientAssist.App.tc_version == 0)
        {
            return;
        }
        try
        {
            lock (m_lockCache)
            {
                if (m_curPort == null)
                {
                    return;
                }
                if (!m_curPort.IsOpen)
                {
                    return;
                }

                RMClientAssist.App.SendData(ProcessType.SerialPort, m_threadtype, data);

                AppendToCache(data, data.Length);
                SearchPackage();
            }
        }
        catch (Exception ex)
        {
            Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("{0}串口读取失败:{1}", threadName, ex));
            if (ex.GetType() == typeof(TimeoutException))
            {
                return;
            }
            else if (ex.Message.EndsWith("has timed-out."))
            {
                return;
            }

            m_len = 0;
            ClosePort();
        }
    }

    //追加数据到缓冲区，超过缓冲区容量时丢弃旧数据
    private void AppendToCache(byte[] src, int count)
    {
        // Example: with m_len 10000, appending 500 bytes would pass 10240, so the old bytes are
        // dropped and the cache holds only the new 500. A single chunk larger than 10240 clears
        // the cache and is itself discarded.
        if (count <= 0)
        {
            return;
        }
        if (count > m_cache.Length)
        {
            m_len = 0;
            return;
        }
        if (m_len + count > m_cache.Length)
        {
            m_len = 0;
        }
        Array.Copy(src, 0, m_cache, m_len, count);
        m_len += count;
    }

    private void SearchPackage()
    {
        int headSize = Marshal.SizeOf(typeof(T_V1_HEADER));

        while (true)
        {
            if (m_len < 0)
                throw new Exception("SearchPackage m_index < 0");
            if (m_len == 0)
                break;
            // Waits for more bytes until at least a full header plus the two CRC bytes are
            // present.
            if (m_len < headSize + 2) //头部长度+2字节CRC的长度
                break;

            if (m_cache[0] != 0x55)
            {
                // 搬移数据
                RelocateHeader();
                continue;
            }

            T_V1_HEADER header = new T_V1_HEADER();
            if (!SearchHeader(ref header))
            {
                RelocateHeader();
                continue;
            }

            // A Length below the header-plus-CRC size, below 13, or above the cache size cannot be
            // a frame here. The search skips to the next 0x55 instead of waiting for bytes that
            // could never fit.
            if (header.sof.v1.Length < headSize + 2 || header.sof.v1.Length < 13 || header.sof.v1.Length > m_cache.Length)
            {
                RelocateHeader();
                continue;
            }

            // A plausible header whose frame is not yet complete stops the scan until more data
            // arrives.
            if (m_len < header.sof.v1.Length)
                break;

            int packSize = header.sof.v1.Length;
            ushort crcResult = CRCCheck_VideoSerialPort.GetCRC16(m_cache, header.sof.v1.Length - 2);


            // The CRC16 over all but the last two bytes must match them, low byte first. The
            // payload is the packSize - 13 bytes that follow the header.
            if ((crcResult & 0xFF) == m_cache[header.sof.v1.Length - 2] && ((crcResult >> 8) & 0xFF) == m_cache[header.sof.v1.Length - 1])
            {
                byte[] byteArr = new byte[packSize - 13];


                //选择合适的拷贝方式，保证要拷贝的数据都在m_cache 内存分配的地方

                Array.Copy(m_cache, headSize, byteArr, 0, packSize - 13);

                int cmdid = header.cmd_set_id.Cmd_Id;

                switch (cmdid)
                {
                    case 98:     //数传包序
                        RedundancyUpLinkEvent ev = new RedundancyUpLinkEvent();
                        ev.data = byteArr;
                        ThreadPool.RedundancyLoop.PostEvent(ev);
                        break;

                    default:
                        break;
                }

            }
            // The frame is removed whether or not the CRC matched or the command was handled, so
            // parsing resumes at the byte right after it.
            Array.Copy(m_cache, packSize, m_cache, 0, m_len - packSize);
            m_len -= packSize;
        }
    }


    public void OnTimerTick(TimerTickEvent ev)
    {
        DateTime cur = DateTime.Now;
        // Runs the device check and sends a one-byte state, 1 for connected and 0 otherwise, once
        // more than 1000 ms have passed since the last report.
        if ((cur - m_lastTime).TotalMilliseconds > 1000)
        {
            m_lastTime = cur;
            OnCheckDeviceNodes();

            byte[] sendData = new byte[1];
            sendData[0] = (byte)(m_isConnected ? 1 : 0);

            RMClientAssist.App.SendData(ProcessType.SerialPort, ThreadType.VideoPort, ProtocolType.PortState, sendData);
        }
    }

    private void RelocateHeader()   //从1开始检索，查找下一个0x55头部，然后m_cache[0] = m_cache[i]，以此类推
    {
        // Example: with m_len 6 and no 0x55 after index 0, i ends at 6 and the cache empties. With
        // 0x55 at index 3, three bytes are dropped and that byte moves to index 0.
        int i = 1;
        for (; i < m_len; i++)
        {
            if (m_cache[i] == 0x55)
            {
                break;
            }
        }
        Array.Copy(m_cache, i, m_cache, 0, m_len - i);
        m_len -= i;
    }

    //查找头部，检查数据包的头部是否符合预期，并检查头部的CRC8校验码是否正确。
    private bool SearchHeader(ref T_V1_HEADER header)
    {
        // Checks the sync byte and the CRC8 over bytes 0 to 2 against byte 3 before unmarshaling
        // the header from the start of the cache.
        if (m_cache[0] != 0x55)
        {
            return false;
        }
        if (CRCCheck_VideoSerialPort.GetCRC8(m_cache, 3) != m_cache[3])        //cache[3] 是数据包头部的 CRC8 校验字节
        {
            return false;
        }
        header = (T_V1_HEADER)ProtoManager.BytesToStruct(m_cache, 0, typeof(T_V1_HEADER));
        return true;
    }

}
