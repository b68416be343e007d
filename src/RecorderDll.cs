/*
 * Declares the native ffmpeg_writer entry points used for screen recording through cdecl P/Invoke.
 * Init takes frame size, output file, frame rate and encoder, and Start, Stop and IsRunning
 * control the native writer. The two callback setters are wrapped so each delegate handed to
 * native code is also held in a static field.
 */
using System.Runtime.InteropServices;

public enum RecordEncoderType
{
    libx264,        //CPU编码
    /// <summary>
    /// Passed to native code as the enum's integer value, 0 or 1.
    /// </summary>
    h264_nvenc,     //英伟达GPU编码
}

//底层录屏库
public static class RecorderDll
{
    const string DLL = "ffmpeg_writer";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(string msg);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void StopCallback();

    //交给底层的回调需一直保持引用，防止被回收
    static LogCallback s_logCallback;
    static StopCallback s_stopCallback;

    [DllImport(DLL, EntryPoint = "ffmpeg_writer_SetLogCallback", CallingConvention = CallingConvention.Cdecl)]
    static extern void SetLogCallback(LogCallback callback);
    [DllImport(DLL, EntryPoint = "ffmpeg_writer_SetStopCallback", CallingConvention = CallingConvention.Cdecl)]
    static extern void SetStopCallback(StopCallback callback);

    /// <summary>
    /// CharSet.Unicode passes filename as a UTF-16 wide string, which the W-suffixed entry point
    /// takes.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    public static extern bool ffmpeg_writer_InitW(int width, int height, string filename, int fps, RecordEncoderType encoder);
    /// <summary>
    /// With no MarshalAs, each bool return is marshalled as a 4-byte Win32 BOOL.
    /// </summary>
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool ffmpeg_writer_Start();
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ffmpeg_writer_Stop();
    [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
    public static extern bool ffmpeg_writer_IsRunning();

    public static void ffmpeg_writer_SetLogCallback(LogCallback callback)
    {
        // Stored before being handed over, so the delegate is already rooted when native code can
        // first call it; a later call replaces and releases the previous one.
        s_logCallback = callback;
        SetLogCallback(callback);
    }

    public static void ffmpeg_writer_SetStopCallback(StopCallback callback)
    {
        s_stopCallback = callback;
        SetStopCallback(callback);
    }

    //底层日志
    public static void LogFromCpp(string msg)
    {
        Debuger.Log(DebugLogEnum.GAMESERVICE, "[ffmpeg_writer] " + msg);
    }
}
