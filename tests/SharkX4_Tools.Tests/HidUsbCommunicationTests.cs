/*
 * Drives the shared SGlobalVariable.mUsbCommunication against the in-memory board behind
 * UsbHidPort, opened once for all tests. Answer attaches a temporary ComIsComplete handler, runs
 * the send, and returns the data of the first frame with the wanted command, or null after 2 s.
 * The tests cover a parameter read, a gain write read back, a firmware chunk echo, and an
 * acknowledgement wait that times out.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using RendaRo;
using Xunit;

namespace SharkX4_Tools.Tests
{
    // 经 SGlobalVariable.mUsbCommunication 与替身板通讯, 同 MainWindow 的用法
    public class HidUsbCommunicationTests
    {
        static HidUsbCommunicationTests()
        {
            // Init must come first so the handler is attached before Open makes the board upload
            // its parameters.
            SGlobalVariable.mUsbCommunication.Init(null);
            SGlobalVariable.mUsbCommunication.Open();
        }

        // 读参数, 同 Button_Click_2
        private static void Read()
        {
            // The 0x80 bit is clear, so the board only answers with its parameter block and stores
            // nothing.
            byte[] sendRevDatacache = new byte[] { SGlobalVariable.ToolsVersion };
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref sendRevDatacache, SGlobalVariable.CI_SetSysPram1, 1);
        }

        // 执行 send, 返回 ComIsComplete 收到 cmd 时的数据
        // 处理函数同 MainWindow 的 Dispatcher.Invoke: 等 send 返回 (界面线程空闲) 才继续
        private static byte[] Answer(byte cmd, Action send)
        {
            byte[] answer = null;
            ManualResetEvent sent = new ManualResetEvent(false);
            ManualResetEvent got = new ManualResetEvent(false);
            HidUsbCommunication.Event_ComComplete handler = (c, databuf, datalen) =>
            {
                // Frames with other commands pass through untouched and leave the wait going.
                if (c != cmd) return;   // 板子打开时还发 CI_SetSysPram2
                // This blocks the port thread until send returns. For a waiting send this works
                // only because AckEvent is set before ComIsComplete is raised; otherwise both
                // sides would hang until the timeout.
                sent.WaitOne();
                answer = databuf;
                got.Set();
            };
            SGlobalVariable.mUsbCommunication.ComIsComplete += handler;
            send();
            sent.Set();
            // On timeout, answer stays null and the caller's Length or ToInt32 throws, failing the
            // test.
            got.WaitOne(2000);
            // The handler is removed so frames from later tests do not overwrite this answer.
            SGlobalVariable.mUsbCommunication.ComIsComplete -= handler;
            return answer;
        }

        [Fact]
        public void ReadAnswersParameterBlock()
        {
            Assert.Equal(512, Answer(SGlobalVariable.CI_SetSysPram1, Read).Length);
        }

        [Fact]
        public void WriteStoresGains()
        {
            Boolean ack = false;
            SGlobalVariable.EP_ARPidX_P = 140;
            SGlobalVariable.EP_ARPidY_P = 150;
            SGlobalVariable.EP_ARPidZ_P = 260;
            // 同 Button_Click_3
            byte[] sendRevDatacache = new byte[SGlobalVariable.SysEEPRom.Length * 4 + 1];
            sendRevDatacache[0] = (byte)(SGlobalVariable.ToolsVersion | 0x80);
            for (int i = 0; i < SGlobalVariable.SysEEPRom.Length; i++)
                Array.Copy(BitConverter.GetBytes(SGlobalVariable.SysEEPRom[i]), 0, sendRevDatacache, i * 4 + 1, 4);

            byte[] answer = Answer(SGlobalVariable.CI_SetSysPram1, () => ack = SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref sendRevDatacache, SGlobalVariable.CI_SetSysPram1, sendRevDatacache.Length, SGlobalVariable.CI_SetSysPram1, 1000));
            byte[] read = Answer(SGlobalVariable.CI_SetSysPram1, Read);

            Assert.True(ack);
            foreach (byte[] block in new[] { answer, read })
            {
                // The gains sit at offsets 0, 4 and 8. These are checked both in the write's echo
                // and in a fresh read.
                Assert.Equal(140, BitConverter.ToInt32(block, 0));
                Assert.Equal(150, BitConverter.ToInt32(block, 4));
                Assert.Equal(260, BitConverter.ToInt32(block, 8));
            }
        }

        [Fact]
        public void FirmwareChunkIsEchoedFromFlash()
        {
            // 同 MCUpgrade_SendData: 地址低 16 位, 长度, 512 字节数据, 地址高 16 位
            Int32 sLen = 512, wLoc = 0x10200;
            // The layout is 2 low address bytes, 2 length bytes, 512 data bytes, then 2 high
            // address bytes, 518 in all. For wLoc 0x10200 these are 0x00, 0x02, then 0x01, 0x00.
            byte[] sendRevDatacache = new byte[sLen + 1 + 4 + 1];
            sendRevDatacache[0] = (byte)(wLoc & 0xff);
            sendRevDatacache[1] = (byte)((wLoc >> 8) & 0xff);
            sendRevDatacache[sLen + 4] = (byte)((wLoc >> 16) & 0xff);
            sendRevDatacache[sLen + 5] = (byte)((wLoc >> 24) & 0xff);
            sendRevDatacache[2] = (byte)(sLen & 0xff);
            sendRevDatacache[3] = (byte)((sLen >> 8) & 0xff);
            for (int i = 0; i < sLen; i++)
                sendRevDatacache[i + 4] = (byte)(i * 7 + 3);

            // Cleared so the poll below sees only this chunk's echo.
            SGlobalVariable.mUsbCommunication.UpdateRecData = null;
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref sendRevDatacache, SGlobalVariable.CI_UpdataMC, sendRevDatacache.Length);
            // Polls for at most 10 × 100 ms = 1 s.
            for (int i = 0; i < 10 && SGlobalVariable.mUsbCommunication.UpdateRecData == null; i++)
                Thread.Sleep(100);

            // The first four bytes 00 02 00 02 are not all 0xFF, so the board treats this as a
            // chunk. Data and high address bytes must come back unchanged from flash.
            Assert.Equal(sendRevDatacache.Skip(4), SGlobalVariable.mUsbCommunication.UpdateRecData.Skip(4));
        }

        [Fact]
        public void WaitForAnswerThatNeverComesTimesOut()
        {
            byte[] sendRevDatacache = new byte[] { SGlobalVariable.ToolsVersion };
            Stopwatch watch = Stopwatch.StartNew();
            // No frame with 0x7F arrives; the board's 0x01 answer does not match, so the wait
            // returns false after 300 ms.
            Assert.False(SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref sendRevDatacache, SGlobalVariable.CI_SetSysPram1, 1, 0x7F, 300));
            Assert.True(watch.ElapsedMilliseconds >= 300);
        }
    }
}
