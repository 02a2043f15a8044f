/*
 * These tests run WorkPort either against the stub instrument process, which answers pings, stores
 * written blocks and returns them on read, or against a raw pseudo-terminal that the test drives
 * itself. Each test checks the events Stend collects or the packets that reach the port.
 */
using Xunit;

namespace dllWorkPort.Tests
{
    /// <summary>
    /// Работа WorkPort с прибором-заглушкой
    /// </summary>
    public class WorkPortTests
    {
        [Fact]
        public void FindsInstrumentOnItsPort()
        {
            using (var st = new Stend("/dev/ttyUSB11"))
            {
                st.wp.StartThread();
                // The stub answers with the ping's first four bytes plus a checksum, so the reply
                // equals the ping: 0x05+0x23 = 0x28, whose complemented low byte is 0xD7.
                Assert.Equal("Connect /dev/ttyUSB11 05-00-23-00-D7", st.Next("Connect"));
                Assert.True(st.wp._isConnect);
            }
        }

        [Fact]
        public void ReadsQueuedBlocksInOrderThenLastPocket()
        {
            using (var st = new Stend("/dev/ttyUSB12"))
            {
                st.Start();
                st.wp.AddPocketRead(1);
                st.wp.AddPocketRead(2);
                // For block 1, 0x07+0x2B+0x01 = 0x33, which gives checksum 0xCC; the stub has
                // nothing stored for the block, so no data bytes follow.
                st.Next("GetPocket 07-00-2B-00-00-01-CC");
                st.Next("GetPocket 07-00-2B-00-00-02-CB");
                st.Next("LastPocket");
                Assert.Equal(0, st.wp._countQueue);
            }
        }

        [Fact]
        public void WritesPocketAsGivenAndEndOfSetpointsDisconnects()
        {
            using (var st = new Stend("/dev/ttyUSB13"))
            {
                st.Start();
                st.wp.AddPocketWrite(Stend.Pocket(0x00, 0x2C, 0x00, 0x00, 0x03, 0x11, 0x22));
                st.Next("GetPocket 07-00-2C-00-00-03");
                st.wp.AddPocketRead(3);
                // The stub stored bytes 0x11 and 0x22 from the write under block 3, so the read
                // reply grows to nine bytes.
                st.Next("GetPocket 09-00-2B-00-00-03-11-22");
                // Writing data 0x03 to block 0 is expected to make WorkPort raise DisConnect and
                // leave the queue empty.
                st.wp.AddPocketWrite(Stend.Pocket(0x00, 0x2C, 0x00, 0x00, 0x00, 0x03));
                st.Next("DisConnect");
                Assert.Equal(0, st.wp._countQueue);
            }
        }

        [Fact]
        public void WatchesConnectionWithPingUnlessTurnedOff()
        {
            using (var st = new Stend("/dev/ttyUSB14", true))
            {
                st.StartRaw();
                Assert.Equal(Stend.ping, st.pty.ReadPocket(20000));
                st.Next("workTest");
                st.wp.offTestPockets();
                // This answers the pending ping; with test packets turned off, nothing more may
                // reach the port for three seconds.
                st.pty.Write(Stend.ping);
                st.AssertQuiet(3000);
                st.wp.onTestPockets();
                Assert.Equal(Stend.ping, st.pty.ReadPocket(20000));
                st.Next("DisConnect");//Прибор больше не отвечает
            }
        }

        [Fact]
        public void StopThreadEndsSending()
        {
            using (var st = new Stend("/dev/ttyUSB15", true))
            {
                st.StartRaw();
                st.wp.StopThread();
                st.AssertQuiet(3000);
            }
        }

        [Fact]
        public void PauseThreadHoldsSendingUntilResumed()
        {
            using (var st = new Stend("/dev/ttyUSB16", true))
            {
                st.StartRaw();
                // While paused nothing is sent, and after resuming the connection ping must come
                // again.
                st.wp.PauseThread();
                st.AssertQuiet(3000);
                st.wp.StartAfterPauseThread();
                Assert.Equal(Stend.ping, st.pty.ReadPocket(20000));
            }
        }
    }
}
