/*
 * Base class for worker threads that own one serial port, named and configured by the
 * SerialPortName and SerialBaudRate settings. OnCheckDeviceNodes opens the port when it is closed
 * and starts a background reader that calls the subclass's OnDataReceive until the port closes,
 * fails or is replaced. ClosePort clears m_curPort so the next check reopens it. The worker and
 * the reader share m_curPort, and each compares it with its own port to know whether that port is
 * still current.
 */
using System;
using System.Configuration;
using System.IO.Ports;
using System.Threading;

//串口线程基类，按配置打开串口，串口打开期间循环读取
public abstract class SerialPortThread : WorkerThread
{
    protected ThreadType m_threadtype;
    protected string threadName;
    protected SerialPort m_curPort;
    protected DateTime m_lastTime;
    protected bool m_isConnected;

    public SerialPortThread(EventLoop loop) : base(loop)
    {
    }

    public static int GetCurrentThreadId()
    {
        return Common.GetCurrentThreadId();
    }

    //读取串口数据
    public abstract void OnDataReceive();

    //RMClient转来的串口数据
    public abstract void OnDataReceive(byte[] data);

    //串口未打开时按配置打开，并开始读取
    protected void OnCheckDeviceNodes()
    {
        // Reading the field once keeps a concurrent ClosePort that sets it to null from breaking
        // the IsOpen check.
        SerialPort cur = m_curPort;      //读取线程可能同时关闭串口
        if (cur != null && cur.IsOpen)
        {
            return;
        }

        string portName = ConfigurationManager.AppSettings["SerialPortName"];
        try
        {
            // A failed parse or open leaves m_curPort as it was and only clears m_isConnected, so
            // a later check tries again.
            SerialPort port = new SerialPort(portName, int.Parse(ConfigurationManager.AppSettings["SerialBaudRate"]));
            port.Open();
            m_curPort = port;
            m_isConnected = true;
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("{0}串口已打开:{1}", threadName, portName));

            //Mono不触发DataReceived，由读取线程循环读取；设备断开(挂断)后查询缓冲区失败，关闭串口
            Thread reader = new Thread(() =>
            {
                try
                {
                    // The BytesToRead check exists for its exception after a hangup; m_curPort ==
                    // port ends the loop once the port is closed or replaced.
                    while (m_curPort == port && port.IsOpen && port.BytesToRead >= 0)
                    {
                        OnDataReceive();
                    }
                }
                catch (Exception)
                {
                }
                // Only the reader of the current port closes it, so an old reader cannot close a
                // newer port.
                if (m_curPort == port)
                {
                    ClosePort();
                }
            });
            // A background thread does not keep the process alive at exit.
            reader.IsBackground = true;
            reader.Start();
        }
        catch (Exception)
        {
            m_isConnected = false;
        }
    }

    //关闭串口，下次检查时重新打开
    public void ClosePort()
    {
        m_isConnected = false;
        // The field is nulled before Close so the reader's m_curPort == port test fails and its
        // loop ends.
        SerialPort port = m_curPort;
        m_curPort = null;
        if (port != null)
        {
            try
            {
                port.Close();
            }
            catch (Exception)
            {
            }
            Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("{0}串口已关闭", threadName));
        }
    }

    //写数据到串口
    public void SendProto(byte[] data)
    {
        try
        {
            if (m_curPort != null && m_curPort.IsOpen)
            {
                m_curPort.Write(data, 0, data.Length);
            }
        }
        catch (Exception ex)
        {
            // Write errors are logged, not thrown, so the calling handler keeps running.
            Debuger.Warning(DebugLogEnum.GAMESERVICE, string.Format("{0}串口写入失败:{1}", threadName, ex.Message));
        }
    }

    //退出线程
    protected void OnQuitThread()
    {
        // Closing the port also ends its reader thread.
        ClosePort();
    }
}
