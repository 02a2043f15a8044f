/*
 * In these tests the test itself plays the instrument: Stend opens a raw pseudo-terminal, the test
 * reads WorkPort's requests from it and writes replies or bad bytes back, then checks what
 * WorkPort sends next and which events it raises. Each test uses its own port name.
 */
using System;
using System.Linq;
using Xunit;

namespace dllWorkPort.Tests
{
    /// <summary>
    /// Правила разбора пакетов: тест сам пишет байты в псевдотерминал
    /// </summary>
    public class PocketRulesTests
    {
        /// <summary>
        /// These are the replies for blocks 1 and 2, each eight bytes long; command 0x2B and the
        /// block number at byte 5 match the read requests, so Stend's handler dequeues the matching
        /// request.
        /// </summary>
        static readonly byte[] reply1 = Stend.Pocket(0x00, 0x2B, 0x00, 0x00, 0x01, 0x11);
        static readonly byte[] reply2 = Stend.Pocket(0x00, 0x2B, 0x00, 0x00, 0x02, 0x22);

        [Fact]
        public void ScanSkipsTestDataAndSilentPorts()
        {
            using (var st = new Stend("/dev/ttyUSB21", true))
            {
                st.wp._verifBitCMD = 0x64;
                // The waiting bytes carry a valid checksum (0x84+0xFF+0x64 = 0x1E7, complemented
                // low byte 0x18) and command 0x64, which matches _verifBitCMD, yet WorkPort is
                // expected to keep pinging rather than connect.
                st.pty.Write(new byte[] { 0x84, 0xFF, 0x64, 0x18 });
                st.wp.StartThread();
                Assert.Equal(Stend.ping, st.pty.ReadPocket(20000));
                Assert.Equal(Stend.ping, st.pty.ReadPocket(20000));//Следующий проход поиска
                Assert.False(st.wp._isConnect);
                st.Next("PortNoPribor");
            }
        }

        [Fact]
        public void WrongCheckSummRaisesNoGetPocketAndRequestIsSentAgain()
        {
            using (var st = new Stend("/dev/ttyUSB22", true))
            {
                st.wp.AddPocketRead(1);
                st.StartRaw();
                byte[] query = st.pty.ReadPocket(20000);
                byte[] bad = (byte[])reply1.Clone();
                // Only the checksum byte changes, so the reply can be rejected only by its
                // checksum, and the same request must be sent again.
                bad[bad.Length - 1]++;
                st.pty.Write(bad);
                Assert.Equal(query, st.pty.ReadPocket(20000));
                Assert.DoesNotContain(st.events, e => e.StartsWith("GetPocket"));
            }
        }

        [Fact]
        public void GAutoAfterLostReplyPingsThenSendsRequestAgain()
        {
            using (var st = new Stend("/dev/ttyUSB25", true))
            {
                // With this device type, a lost reply makes WorkPort ping first and repeat the
                // request only after the ping is answered.
                st.wp._typePribor = "GAuto";
                st.wp.AddPocketRead(1);
                st.StartRaw();
                byte[] query = st.pty.ReadPocket(20000);//Ответ на него теряется
                Assert.Equal(Stend.ping, st.pty.ReadPocket(20000));
                st.pty.Write(Stend.ping);
                Assert.Equal(query, st.pty.ReadPocket(20000));
            }
        }

        [Fact]
        public void TwoPocketsReadAtOnceBothRaiseGetPocket()
        {
            using (var st = new Stend("/dev/ttyUSB23", true))
            {
                st.wp.AddPocketRead(1);
                st.StartRaw();
                st.pty.ReadPocket(20000);
                // Both replies arrive in one write, and each must still raise its own GetPocket,
                // in order.
                st.pty.Write(reply1.Concat(reply2).ToArray());
                st.Next("GetPocket " + BitConverter.ToString(reply1));
                st.Next("GetPocket " + BitConverter.ToString(reply2));
            }
        }

        [Fact]
        public void NoiseByteBeforeReplyDoesNotHoldBackNextReply()
        {
            using (var st = new Stend("/dev/ttyUSB24", true))
            {
                st.wp.AddPocketRead(1);
                st.wp.AddPocketRead(2);
                st.StartRaw();
                st.pty.ReadPocket(20000);
                // A stray zero byte ahead of reply 1 must not stop WorkPort from accepting it and
                // moving on to the block 2 request.
                st.pty.Write(new byte[] { 0x00 }.Concat(reply1).ToArray());
                Assert.Equal(new sendQueryPocket(2).pocket, st.pty.ReadPocket(20000));
                st.pty.Write(reply2);
                st.Next("GetPocket " + BitConverter.ToString(reply1));
                st.Next("GetPocket " + BitConverter.ToString(reply2));
            }
        }
    }
}
