/*
 * Packs a command and its data into a frame for the board, splits it into HID reports, and
 * reassembles incoming reports into frames on the port's thread. A received frame with a good
 * checksum is copied out and stored in UpdateRecData when it carries CI_UpdataMC. It then releases
 * a sender waiting for that command through AckCmd and AckEvent, and finally raises ComIsComplete.
 * Init attaches the receive handler, so reports that arrive before it is called are not seen.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UsbLibrary;

namespace RendaRo
{
    // 通过 USB HID 与板子的 USART 通讯
    // 帧格式: 0xAA, 命令, 长度低字节, 长度高字节, 数据, 校验(命令, 长度和数据之和的低字节)
    public class HidUsbCommunication
    {
        // 数据传送成功 校验成功后 将调用此事件
        public delegate void Event_ComComplete(byte cmd, byte[] databuf, int datalen);
        public event Event_ComComplete ComIsComplete;

        // 最后一次 CI_UpdataMC 应答的数据
        public byte[] UpdateRecData;

        private UsbHidPort mUsbHidPort = new UsbHidPort();
        private List<byte> RecFrame = new List<byte>();   // 正在接收的帧
        private Int32 AckCmd = -1;                          // 正在等待的应答命令, -1 为不等待
        private ManualResetEvent AckEvent = new ManualResetEvent(false);

        public void Init(object owner)
        {
            mUsbHidPort.OnDataRecieved += new DataRecievedEventHandler(UsbHidPort_OnDataRecieved);
        }

        public void Open()
        {
            mUsbHidPort.Open();
        }

        // 打包发送, 最后一个报告补零
        public void SenderPackToUsart(ref byte[] databuf, byte cmd, int datalen)
        {
            Int32 i;
            Int32 reportLen = mUsbHidPort.ReportLength;
            // The 4 header bytes, the data and the checksum are rounded up to whole reports, with
            // zero padding. For example, with 64-byte reports and datalen 513, the frame has 518
            // bytes, (518+63)/64 = 9 reports, so it is allocated as 576 bytes.
            byte[] frame = new byte[(datalen + 5 + reportLen - 1) / reportLen * reportLen];
            frame[0] = 0xAA;
            frame[1] = cmd;
            frame[2] = (byte)(datalen & 0xff);
            frame[3] = (byte)((datalen >> 8) & 0xff);
            Array.Copy(databuf, 0, frame, 4, datalen);
            // The checksum byte starts at zero in the new array and wraps modulo 256 while adding
            // cmd, both length bytes and the data.
            for (i = 1; i < datalen + 4; i++)
                frame[datalen + 4] += frame[i];

            for (i = 0; i < frame.Length; i += reportLen)
            {
                byte[] report = new byte[reportLen];
                Array.Copy(frame, i, report, 0, reportLen);
                mUsbHidPort.SendData(report);
            }
        }

        // 发送后等待 ackcmd 应答, 超时 (ms) 返回 false
        public Boolean SenderPackToUsart(ref byte[] databuf, byte cmd, int datalen, byte ackcmd, int timeout)
        {
            Boolean ack;
            // Reset and AckCmd are set before sending, because the answer can arrive on the port
            // thread before SendData returns. A Set left over from an earlier answer would
            // otherwise count at once.
            AckEvent.Reset();
            AckCmd = ackcmd;
            SenderPackToUsart(ref databuf, cmd, datalen);
            ack = AckEvent.WaitOne(timeout);
            // Later frames with the same command no longer set the event.
            AckCmd = -1;
            return ack;
        }

        // 端口收到报告 (端口线程)
        private void UsbHidPort_OnDataRecieved(object sender, DataRecievedEventArgs args)
        {
            Int32 i;
            Int32 datalen;
            byte sum = 0;
            byte[] frame;
            byte[] databuf;

            // While no frame is in progress, a report not starting with 0xAA is dropped, so resync
            // happens only at a report boundary.
            if (RecFrame.Count == 0 && args.data[0] != 0xAA) return;
            RecFrame.AddRange(args.data);
            // The length comes from bytes 2 and 3 of the first report. Padding after the checksum
            // in the last report is ignored.
            datalen = RecFrame[2] | (RecFrame[3] << 8);
            if (RecFrame.Count < datalen + 5) return;

            frame = RecFrame.ToArray();
            // The buffer is cleared before the checksum is checked, so a bad frame is discarded
            // whole and the next report starts fresh.
            RecFrame.Clear();
            for (i = 1; i < datalen + 4; i++)
                sum += frame[i];
            if (sum != frame[datalen + 4]) return;   // 校验错误, 丢弃

            databuf = new byte[datalen];
            Array.Copy(frame, 4, databuf, 0, datalen);
            if (frame[1] == SGlobalVariable.CI_UpdataMC)
                UpdateRecData = databuf;
            // 先放开等待者, 否则界面线程上的等待会卡住 Dispatcher.Invoke
            if (frame[1] == AckCmd)
                AckEvent.Set();
            // Raised on the port thread, after any waiting sender has been released.
            if (ComIsComplete != null)
                ComIsComplete(frame[1], databuf, datalen);
        }
    }
}
