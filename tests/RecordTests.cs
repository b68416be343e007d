/*
 * Drives a real VideoRecordThread through start, wait, stop and exit in a chosen working
 * directory, then checks the result. One test uses ffprobe to check that the video is H.264 at the
 * primary screen size and lasts one to two seconds. The other checks that from a shallow directory
 * no recording runs and nothing is written.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

//需要X显示($DISPLAY，如Xvfb)和ffmpeg
public class RecordTests
{
    //在cwd下运行录屏线程：开始、等待、结束，然后退出线程
    static void RecordIn(string cwd, int milliseconds)
    {
        string old = Directory.GetCurrentDirectory();
        Directory.CreateDirectory(cwd);
        // The output location follows from the working directory: the first test expects it at
        // root/video/match1.mkv, four folders above cwd a/b/c/d.
        Directory.SetCurrentDirectory(cwd);
        try
        {
            TestClient.EnsureApp();
            EventLoop loop = new EventLoop();
            VideoRecordThread thread = new VideoRecordThread(loop);
            loop.PostEvent(new StartVideoRecordEvent() { filename = "match1" });
            System.Threading.Thread.Sleep(milliseconds);
            loop.PostEvent(new StopVideoRecordEvent() { filename = "match1" });
            // Exit is requested after stop, so the stop event is queued before the thread is asked
            // to leave.
            thread.ExitThreadAsync();
            thread.Join();
        }
        finally
        {
            // Restored in finally so a failure does not leave later tests in the wrong directory.
            Directory.SetCurrentDirectory(old);
        }
    }

    [Fact]
    public void StartThenStopLeavesPlayableVideoOfScreenSize()
    {
        string root = Path.Combine(Path.GetTempPath(), "rmca-record");
        // Earlier output is removed so a stale file cannot pass the test.
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }
        RecordIn(Path.Combine(root, "a", "b", "c", "d"), 2000);

        ProcessStartInfo info = new ProcessStartInfo("ffprobe", "-v error -select_streams v:0 -show_entries stream=codec_name,width,height -show_entries format=duration -of default=nw=1 " + Path.Combine(root, "video", "match1.mkv"));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        Process probe = Process.Start(info);
        string output = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        var (width, height) = ScreenResolution.GetPrimaryScreenPixelSize();
        Assert.Contains("codec_name=h264", output);
        Assert.Contains("width=" + width, output);
        Assert.Contains("height=" + height, output);
        // After a 2000 ms wait the duration must begin with 1 or 2 seconds, e.g. "duration=1.96".
        Assert.Matches("duration=[12]\\.", output);
    }

    [Fact]
    public void RecordingIsRefusedWithoutFourFoldersAbove()
    {
        // Only two folders sit above this directory, so there is no folder four levels up to write
        // into.
        string cwd = Path.Combine("/tmp", "rmca-shallow");
        RecordIn(cwd, 500);
        Assert.False(RecorderDll.ffmpeg_writer_IsRunning());
        // Checks the root-level path where a video would land if the missing levels were ignored.
        Assert.False(File.Exists("/video/match1.mkv"));
        // The working directory itself must also stay empty.
        Assert.Empty(Directory.GetFileSystemEntries(cwd));
    }
}
