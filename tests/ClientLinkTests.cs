/*
 * Checks the client path through the real UDP socket. A start message sent by TestClient is
 * received by RMClientAssist.App, becomes a StartVideoRecordEvent on VideoRecordLoop and reaches a
 * registered handler, and a quit message makes OnClientMessage return false.
 */
using System.Text;
using Xunit;

public class ClientLinkTests
{
    [Fact]
    public void ClientStartMessageReachesRecordHandlerAsStartEvent()
    {
        using (TestClient client = new TestClient())
        {
            client.Send(TTLVMessage.StartVideoRecord, Encoding.UTF8.GetBytes("match1"));
            // null for the port thread is enough because only RelayData uses it.
            Assert.True(Program.OnClientMessage(RMClientAssist.App.Receive(), null));

            string got = null;
            ThreadPool.VideoRecordLoop.AddEvent((int)ProtocalEventID.StartVideoRecord, (StartVideoRecordEvent ev) => got = ev.filename);
            // Dispatching by hand lets the handler be added after posting, with no loop thread
            // running.
            ThreadPool.VideoRecordLoop.SendEvent(ThreadPool.VideoRecordLoop.GetEvent());
            Assert.Equal("match1", got);

            client.Send(TTLVMessage.QuitAllThread, new byte[0]);
            Assert.False(Program.OnClientMessage(RMClientAssist.App.Receive(), null));
        }
    }
}
