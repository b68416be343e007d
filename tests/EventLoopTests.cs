/*
 * Runs an EventLoop on its own thread and checks that a posted start event reaches its own handler
 * only and that the quit event posted next ends Run.
 */
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class EventLoopTests
{
    [Fact]
    public void PostedEventReachesItsOwnHandlerAndRunEndsOnQuit()
    {
        EventLoop loop = new EventLoop();
        string got = null;
        loop.AddEvent((int)ProtocalEventID.StartVideoRecord, (StartVideoRecordEvent ev) => got = ev.filename);
        loop.AddEvent((int)ProtocalEventID.StopVideoRecord, (StopVideoRecordEvent ev) => got = "stop");
        Thread thread = new Thread(loop.Run);
        thread.Start();

        loop.PostEvent(new StartVideoRecordEvent() { filename = "match1" });
        loop.PostEvent(new QuitAllThreadEvent());

        // The 5-second timeout makes a Run that never quits fail the test instead of hanging it.
        Assert.True(thread.Join(5000));
        // The stop handler would have set "stop", so this also shows that no other handler ran.
        Assert.Equal("match1", got);
    }
}
