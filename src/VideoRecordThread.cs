/*
 * Runs screen recording on its own worker thread: loop events start and stop an ffmpeg-based
 * native recorder, and a timer tick drives heartbeats, recorder health checks and a client
 * timeout. isRecording is the shared state. StartRecord moves it from 0 to 1 only when idle,
 * StopRecord goes through 2 back to 0 only from 1, and the tick clears it when the native writer
 * stops on its own. Output goes to D:/video/ when drive D exists, otherwise to a video folder four
 * directories above the working directory. Heartbeat replies keep videoclientonline true, and more
 * than 4000 ms without one stops any recording.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

public partial class VideoRecordThread : WorkerThread   //录屏进程线程
{
    float timer = 0f;                                     //定时器
    const float FPS30DELTATIME = 0.03333333f;             //30FPS更新

    static byte[] pixelBuffer;      //发送给底层程序的缓冲区
    static string curRecordVideoFile;

    string currentDirectory;               //当前目录 ../video
    string targetDirectory;                //目标文件夹路径

    string graphicsDeviceVendor;           //GPU厂商，用于创建合适的录屏器

    /// <summary>
    /// Read by StartRecord, StopRecord and the tick, and sent as a byte in every recorder
    /// heartbeat, so these codes are part of the reported status.
    /// </summary>
    int isRecording = 0;        //录屏状态  0空闲  1正在录屏 2结束录屏状态  3解码状态
    /// <summary>
    /// Counts timer ticks, not milliseconds: the tick skips the native IsRunning check while this
    /// is above zero.
    /// </summary>
    int recordingStartDelay = 0; //录屏启动延迟帧数，给ffmpeg初始化留出缓冲时间

    float heartbeat_timer = 0;                        //定时发送心跳包
    /// <summary>
    /// Milliseconds elapsed while recording, summed from each tick's deltatime; the heartbeat
    /// reports it divided by 1000.
    /// </summary>
    int timecount;                       //倒计时计数
    bool isNvidia;                       //是否为英伟达显卡

    string filename;                           //文件名
    string final_filename;                     //最终文件名
    /// <summary>
    /// Milliseconds since the last heartbeat reply while the client is marked online;
    /// OnHeartBeatRsp resets it.
    /// </summary>
    float timer_count;                              //计时器

    public bool videoclientonline;                  //录屏线程客户端初始化

    /// <summary>
    /// The base constructor already starts the thread that calls WorkerProc, so all setup happens
    /// in Start on that thread rather than here.
    /// </summary>
    public VideoRecordThread(EventLoop loop) : base(loop)       //构造函数
    {

    }


    /// <summary>
    /// Runs for the thread's whole life: it resets state, picks the encoder by GPU, registers
    /// handlers and native callbacks, then blocks on the loop until a QuitAllThread event arrives.
    /// </summary>
    public void Start()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏进程主线程ID：" + Common.GetCurrentThreadId().ToString());
        pixelBuffer = new byte[1920 * 1080 * 4];     //初始化像素点缓冲区

        Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏初始化");
        // Seeds m_last_tick so the first tick's deltatime measures from startup; left at zero, it
        // would equal the whole Unix time in milliseconds.
        m_last_tick = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        videoclientonline = false;
        timer_count = 0;
        isRecording = 0;
        graphicsDeviceVendor = "";
        isNvidia = CheckNvidia();

        if (isNvidia)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "检测到英伟达显卡存在并且启动");
        }
        else
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "检测到其他类型显卡");
        }

        m_loop.AddEvent((int)ProtocalEventID.TimerTick, OnTimerTick);
        m_loop.AddEvent((int)ProtocalEventID.VideoRecordHeartBeatRsp, OnHeartBeatRsp);
        m_loop.AddEvent((int)ProtocalEventID.StartVideoRecord, OnStartRecordReq);
        m_loop.AddEvent((int)ProtocalEventID.StopVideoRecord, OnStopRecordReq);

        RecorderDll.ffmpeg_writer_SetLogCallback(new RecorderDll.LogCallback(RecorderDll.LogFromCpp));
        RecorderDll.ffmpeg_writer_SetStopCallback(new RecorderDll.StopCallback(OnDllStopCallback));

        BaseEvent ev = null;
        bool run = true;

        // Each wake of messageEvent drains every queued event until GetEvent returns null.
        // QuitAllThread stops recording and ends the loop without being dispatched, and any other
        // event goes to SendEvent. An exception is only logged, so one failing handler does not
        // end the thread.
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
                Debuger.Warning(DebugLogEnum.GAMESERVICE, "录屏线程事件处理异常:" + ex);
            }
        }

        Debuger.Log(DebugLogEnum.GAMESERVICE, "Video Record Exit");
    }

    //类似线程的主函数
    override protected void WorkerProc()
    {
        Start();
    }



    //定时器,用于定时发送心跳包 ，检测DLL录屏线程状态，检测超时LIVEVIEW客户端是否在线
    void OnTimerTick(TimerTickEvent ev)
    {
        RMClientAssist.App.SendHeartBeat = 255;
        // deltatime must be refreshed first, because the heartbeat timer and both counters below
        // add it as elapsed milliseconds.
        CheckDeltaTime();
        SendHeartBeatTimer();

        // While recording, the first 5 ticks after StartRecord only count down
        // recordingStartDelay. After that, a native writer that is no longer running resets the
        // state to idle without calling StopRecord.
        if (isRecording == 1)
        {
            timecount = timecount + (int)deltatime;

            if (recordingStartDelay > 0)
            {
                recordingStartDelay--;
            }
            else
            {
                if (!RecorderDll.ffmpeg_writer_IsRunning())
                {
                    Debuger.Log(DebugLogEnum.GAMESERVICE, "检测到录屏采集线程异常停止，标记录屏结束");
                    isRecording = 0;
                    timecount = 0;
                    recordingStartDelay = 0;
                }
            }
        }

        if (videoclientonline)
        {
            // Example: with ticks about 100 ms apart and no heartbeat replies, timer_count passes
            // 4000 on the 41st tick (4100), which marks the client offline and stops any
            // recording.
            timer_count = timer_count + deltatime;

            if (timer_count > 4000)
            {
                videoclientonline = false;
                timer_count = 0;
                Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏客户端离线");
                final_filename = "X";
                StopRecord();
            }
        }
    }

    /// <summary>
    /// Only logs; the recording state is cleared by the IsRunning check in OnTimerTick.
    /// </summary>
    private void OnDllStopCallback()
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "收到DLL异常停止回调，标记录屏结束");
    }

    private long deltatime;
    long m_last_tick;

    //记录间隔时间，用于计算定时器类
    void CheckDeltaTime()
    {
        long currentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        deltatime = currentTime - m_last_tick;
        m_last_tick = currentTime;
    }

    //获取当前录屏目标文件路径
    public bool GetCurRecordVideoFile()
    {
        // 检查D盘是否存在
        if (Directory.Exists(@"D:"))
        {
            // Sets both currentDirectory and curRecordVideoFile from the filename field, which
            // must already hold the new name. It returns false only when the fallback path cannot
            // climb four levels.
            Debuger.Log(DebugLogEnum.GAMESERVICE, "D盘存在");
            currentDirectory = "D:/video/";
            //创建指定文件夹
            if (!Directory.Exists(currentDirectory))
            {
                Directory.CreateDirectory(currentDirectory);
            }

            curRecordVideoFile = currentDirectory + filename + ".mkv";
            Debuger.Log(DebugLogEnum.GAMESERVICE, "文件名为: " + curRecordVideoFile);
            return true;
        }


        Debuger.Log(DebugLogEnum.GAMESERVICE, "D盘不存在");

        // D盘不存在，取当前目录
        currentDirectory = Directory.GetCurrentDirectory();
        Debuger.Log(DebugLogEnum.GAMESERVICE, "当前路径: " + currentDirectory);

        // 取无人机MO上四级目录
        string fourLevelAbove = currentDirectory;
        // Example: from C:\a\b\c\d\e the loop yields C:\a, so the folder is C:\a/video/. From
        // C:\a\b it runs out of parents on the third step and fails.
        for (int i = 0; i < 4; i++)
        {
            DirectoryInfo parentDirectory = Directory.GetParent(fourLevelAbove);
            if (parentDirectory == null)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "无法获取上四级路径");
                return false;
            }
            fourLevelAbove = parentDirectory.FullName;
        }

        Debuger.Log(DebugLogEnum.GAMESERVICE, "上四级路径: " + fourLevelAbove);
        currentDirectory = fourLevelAbove + "/video/";

        //创建指定文件夹
        if (!Directory.Exists(currentDirectory))
        {
            Directory.CreateDirectory(currentDirectory);
        }

        curRecordVideoFile = currentDirectory + filename + ".mkv";
        Debuger.Log(DebugLogEnum.GAMESERVICE, "文件名为: " + curRecordVideoFile);
        return true;
    }

    /// <summary>
    /// Applies the same folder rule as GetCurRecordVideoFile but only returns the path, giving null
    /// when the working directory has fewer than four ancestors.
    /// </summary>
    public String GetTargetFolder()
    {
        string targetFolder;
        // 检查D盘是否存在
        if (Directory.Exists(@"D:"))
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "D盘存在");
            targetFolder = "D:/video/";
            //创建指定文件夹
            if (!Directory.Exists(currentDirectory))
            {
                Directory.CreateDirectory(currentDirectory);
            }

            return targetFolder;
        }


        Debuger.Log(DebugLogEnum.GAMESERVICE, "D盘不存在");

        // D盘不存在，取当前目录
        targetFolder = Directory.GetCurrentDirectory();
        Debuger.Log(DebugLogEnum.GAMESERVICE, "当前路径: " + targetFolder);

        // 取无人机MO上四级目录
        string fourLevelAbove = targetFolder;
        for (int i = 0; i < 4; i++)
        {
            DirectoryInfo parentDirectory = Directory.GetParent(fourLevelAbove);
            if (parentDirectory == null)
            {
                Debuger.Log(DebugLogEnum.GAMESERVICE, "无法获取上四级路径");
                return null;
            }
            fourLevelAbove = parentDirectory.FullName;
        }

        Debuger.Log(DebugLogEnum.GAMESERVICE, "上四级路径: " + fourLevelAbove);
        targetFolder = fourLevelAbove + "/video/";

        //创建指定文件夹
        if (!Directory.Exists(targetFolder))
        {
            Directory.CreateDirectory(targetFolder);
        }


        return targetFolder;
    }


    /// <summary>
    /// The filename parameter shadows the field, but GetCurRecordVideoFile builds its path from the
    /// field, so callers set the field first, as OnStartRecordReq does.
    /// </summary>
    public void StartRecord(String filename)      //开启录屏
    {
        if (isRecording != 0)
        {
            return;
        }

        // Marking state 1 before any slow step makes a second start request return at once. Every
        // failure path below puts the state back to 0 and clears the delay.
        isRecording = 1;    //标志开启录屏
        recordingStartDelay = 5;  //设置录屏启动延迟，初始化ffmpeg
        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("开始录制视频，文件名为{0}", filename));       //录制主任务开始
        if (!GetCurRecordVideoFile())
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "获取录屏路径失败，取消录屏");
            isRecording = 0;
            recordingStartDelay = 0;
            return;
        }

        bool res;
        string filefullname = currentDirectory + filename + ".mkv";

        // The encoder gets the primary screen size in pixels and 30 frames per second; the GPU
        // check from Start picks h264_nvenc or libx264.
        var (width, height) = ScreenResolution.GetPrimaryScreenPixelSize();

        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("filefullname，文件名为{0}", filefullname));
        if (isNvidia)
        {
            res = RecorderDll.ffmpeg_writer_InitW(width, height, filefullname, 30, RecordEncoderType.h264_nvenc); //如果检测到英伟达显卡本身存在则使用GPU录屏
        }
        else
        {
            res = RecorderDll.ffmpeg_writer_InitW(width, height, filefullname, 30, RecordEncoderType.libx264); //其他情况则CPU录制
        }

        if (!res)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "ffmpeg_writer_InitW 失败，取消录屏");
            isRecording = 0;
            recordingStartDelay = 0;
            return;
        }

        res = RecorderDll.ffmpeg_writer_Start();
        if (!res)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "ffmpeg_writer_Start 失败，取消录屏");
            isRecording = 0;
            recordingStartDelay = 0;
            return;
        }

        timecount = 0;
    }

    /// <summary>
    /// Acts only from state 1, so a stop while idle or already stopping returns at once. State 2
    /// covers the native stop; an exception there is logged and cleanup still runs, leaving the
    /// state at 0.
    /// </summary>
    public bool StopRecord()
    {
        if (isRecording != 1)
        {
            return false;
        }
        isRecording = 2; //结束录制中
        try
        {
            RecorderDll.ffmpeg_writer_Stop();
        }
        catch (Exception ex)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, ex.Message);
            Debuger.Log(DebugLogEnum.GAMESERVICE, ex.StackTrace);
        }
        MoveFile();         //检查录屏文件并准备目标文件夹
        isRecording = 0;    //标志结束录屏
        timecount = 0;
        recordingStartDelay = 0;
        Debuger.Log(DebugLogEnum.GAMESERVICE, "结束录屏");

        return false;
    }

    //检查录屏文件并准备目标文件夹
    private void MoveFile()
    {
        // Returns early when no recording path was ever set or the file is missing; otherwise it
        // resolves the target folder and makes sure it exists.
        if (curRecordVideoFile == null || !File.Exists(curRecordVideoFile))
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏文件不存在,无法更新命名");
            return;
        }

        targetDirectory = GetTargetFolder();
        //创建输出文件夹
        if (!Directory.Exists(targetDirectory))
        {
            Directory.CreateDirectory(targetDirectory);
        }

        Debuger.Log(DebugLogEnum.GAMESERVICE, string.Format("文件名：{0}", curRecordVideoFile));
    }

    //移动操作
    private void MoveToVideo(string oldPath, string newPath)
    {
        // I/O and other exceptions from File.Move are both logged and swallowed, so a failed move
        // leaves the file at oldPath.
        try
        {
            File.Move(oldPath, newPath);
            Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏文件已更新命名并转移至VIDEO文件夹");
        }
        catch (IOException e)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏文件访问异常：" + e.Message);
        }
        catch (Exception e)
        {
            Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏文件重命名操作异常：" + e.Message);
        }
    }

    //退出线程
    public void OnQuitThread()
    {
        // Stops an active recording, including the native writer, before the thread leaves its
        // loop.
        final_filename = "X";
        StopRecord();
        Debuger.Log(DebugLogEnum.GAMESERVICE, "marker thread exit");
    }

    //开启录屏请求
    void OnStartRecordReq(StartVideoRecordEvent ev)
    {
        // Stores the requested name in the field before StartRecord, because GetCurRecordVideoFile
        // reads the field.
        filename = ev.filename;
        StartRecord(filename);
    }

    //结束录屏请求
    void OnStopRecordReq(StopVideoRecordEvent ev)
    {
        final_filename = ev.filename;
        StopRecord();
    }

    //录屏线程心跳请求响应
    void OnHeartBeatRsp(VideoRecordHeartBeatRspEvent ev)
    {
        // Any reply resets the 4000 ms offline countdown; only the first reply after being offline
        // logs the login.
        timer_count = 0;
        if (!videoclientonline)
        {
            videoclientonline = true;
            Debuger.Log(DebugLogEnum.GAMESERVICE, "录屏客户端登录成功");
        }
    }

    //发送心跳包
    void SendHeartBeatTimer()
    {
        // Example: with 50 ms ticks, heartbeat_timer reaches 250 on the fifth tick, exceeds 200
        // and resets to 0, so both heartbeats go out about every 250 ms.
        heartbeat_timer += deltatime;
        if (heartbeat_timer > 200)
        {
            heartbeat_timer = 0;
            SendCommonHeartBeat();
            SendHeartBeat();
        }
    }

    //向OSD1通知存活
    public void SendCommonHeartBeat()
    {
        // Wraps this process's id and type in a HeartbeatProtocol and sends it as TTLV type 0.
        HeartbeatProtocol proto = new HeartbeatProtocol(Process.GetCurrentProcess().Id, ProcessType.VideoRecord, ThreadType.NoUse);
        byte[] protodata = proto.ToByteArray();
        TTLVMessage ttlv = new TTLVMessage()
        {
            Type = 0,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Length = protodata.Length,
            Value = protodata
        };
        RMClientAssist.App.SendData(ttlv.ToByteArray());

    }

    void SendHeartBeat()
    {
        // Reports the state code and the whole seconds recorded as TTLV type 5; for example, a
        // timecount of 65400 ms is sent as 65.
        S1_VideoRecordHeartBeatReq proto = new S1_VideoRecordHeartBeatReq((Byte)isRecording, timecount / 1000);
        byte[] protodata = proto.ToByteArray();
        TTLVMessage ttlv = new TTLVMessage()
        {
            Type = 5,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Length = protodata.Length,
            Value = protodata
        };
        RMClientAssist.App.SendData(ttlv.ToByteArray());
    }
}
