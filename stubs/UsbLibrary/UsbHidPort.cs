// 替身 (stand-in): USB HID 端口及其后的 X4 板, 是设备的替身, 不是 Windows HID 驱动.
// 板子在内存中, 收发 64 字节的报告, 帧格式同 RendaRo.HidUsbCommunication, 校验错的帧丢弃.
// 参数区 512 字节, 起始全零. 0x01: data[0] 第 7 位置位时存 data[1..512], 总以 0x01 回送参数区;
// 0x03: 固件块写入闪存映像, 回送该块 (数据从闪存读回), 四个 0xFF 结束升级, 不应答;
// Open 时以 0x02 上传参数区. 应答在自己的线程上按序发出, 晚请求几毫秒.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UsbLibrary
{
    public class UsbHidPort
    {
        public event DataRecievedEventHandler OnDataRecieved;

        public Int32 ReportLength
        {
            get { return 64; }
        }

        private List<byte> RecFrame = new List<byte>();
        private byte[] SysPram = new byte[512];
        private byte[] Flash = new byte[0];
        private BlockingCollection<byte[]> Answers = new BlockingCollection<byte[]>();

        public void Open()
        {
            Thread answerThread = new Thread(SendAnswers);
            answerThread.IsBackground = true;
            answerThread.Start();
            Answer(0x02, SysPram);
        }

        public void SendData(byte[] report)
        {
            Int32 i;
            Int32 datalen;
            byte sum = 0;
            byte[] frame;
            byte[] data;

            if (RecFrame.Count == 0 && report[0] != 0xAA) return;
            RecFrame.AddRange(report);
            datalen = RecFrame[2] | (RecFrame[3] << 8);
            if (RecFrame.Count < datalen + 5) return;

            frame = RecFrame.ToArray();
            RecFrame.Clear();
            for (i = 1; i < datalen + 4; i++)
                sum += frame[i];
            if (sum != frame[datalen + 4]) return;
            data = new byte[datalen];
            Array.Copy(frame, 4, data, 0, datalen);

            if (frame[1] == 0x01)
            {
                if ((data[0] & 0x80) != 0)
                    Array.Copy(data, 1, SysPram, 0, SysPram.Length);
                Answer(0x01, SysPram);
            }
            else if (frame[1] == 0x03 && BitConverter.ToUInt32(data, 0) != 0xFFFFFFFF)
            {
                // [地址 0-15 位][长度][数据][地址 16-31 位]
                Int32 len = data[2] | (data[3] << 8);
                Int32 addr = data[0] | (data[1] << 8) | (data[len + 4] << 16) | (data[len + 5] << 24);
                if (Flash.Length < addr + len)
                    Array.Resize(ref Flash, addr + len);
                Array.Copy(data, 4, Flash, addr, len);
                Array.Copy(Flash, addr, data, 4, len);
                Answer(0x03, data);
            }
        }

        // 打包成整数个报告, 交给应答线程
        private void Answer(byte cmd, byte[] data)
        {
            Int32 i;
            byte[] frame = new byte[(data.Length + 5 + ReportLength - 1) / ReportLength * ReportLength];
            frame[0] = 0xAA;
            frame[1] = cmd;
            frame[2] = (byte)(data.Length & 0xff);
            frame[3] = (byte)((data.Length >> 8) & 0xff);
            Array.Copy(data, 0, frame, 4, data.Length);
            for (i = 1; i < data.Length + 4; i++)
                frame[data.Length + 4] += frame[i];
            Answers.Add(frame);
        }

        private void SendAnswers()
        {
            Int32 i;
            foreach (byte[] frame in Answers.GetConsumingEnumerable())
            {
                Thread.Sleep(5);   // 板子经 USART 应答要几毫秒
                for (i = 0; i < frame.Length; i += ReportLength)
                {
                    byte[] report = new byte[ReportLength];
                    Array.Copy(frame, i, report, 0, ReportLength);
                    if (OnDataRecieved != null)
                        OnDataRecieved(this, new DataRecievedEventArgs(report));
                }
            }
        }
    }
}
