/*
 * Writes timestamped, category-tagged lines to the console and gives the managed thread ID for log
 * text. Log and Warning differ only by the added WARNING tag.
 */
using System;
using System.Threading;

public enum DebugLogEnum
{
    GAMESERVICE,
}

//日志，输出到控制台
public static class Debuger
{
    public static void Log(DebugLogEnum type, string msg)
    {
        // The format gives local time to the millisecond, e.g. "[14:03:07.125][GAMESERVICE] msg".
        Console.WriteLine(string.Format("[{0:HH:mm:ss.fff}][{1}] {2}", DateTime.Now, type, msg));
    }

    public static void Warning(DebugLogEnum type, string msg)
    {
        Console.WriteLine(string.Format("[{0:HH:mm:ss.fff}][{1}][WARNING] {2}", DateTime.Now, type, msg));
    }
}

public static class Common
{
    //当前线程ID，用于日志
    public static int GetCurrentThreadId()
    {
        return Thread.CurrentThread.ManagedThreadId;
    }
}
