/*
 * Runs a WPF window that talks to a device over a HID link to read and write a block of Int32
 * parameters held in SGlobalVariable.SysEEPRom, and to upload firmware. When the window loads it
 * opens the link and subscribes Event_IsComComplete, which decodes parameter replies into three
 * sliders. A firmware upload runs on a BackgroundWorker. The file is decrypted and split into a
 * header, a parameter block and an image, and the image is sent in chunks of up to 512 bytes, each
 * retried until the device echoes it back unchanged. The worker and the UI thread share
 * IsUpdateErr, StopUpgrade and ParData, which the completion handler reads only after the worker
 * ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using UsbLibrary;
using RendaRo;
using System.Security.Cryptography;


namespace SharkX4_Tools
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private System.ComponentModel.BackgroundWorker bw_UpdateFirmware;
        private String FwFilePath;
        /// <summary>
        /// Set by the worker on any failure and read by bw_UpdateFirmware_Completed to choose the
        /// result message.
        /// </summary>
        private Boolean IsUpdateErr;
        /// <summary>
        /// Checked after each send attempt; when it is true, MCUpgrade_SendData returns false and
        /// the chunk loop stops.
        /// </summary>
        private Boolean StopUpgrade;
        /// <summary>
        /// Parameter block from the last decrypted firmware file; it stays null until the header
        /// and image copy succeed, and is used after the upload to refresh the sliders.
        /// </summary>
        private byte[] ParData;

        /// <summary>
        /// Looks for another process with the same process name and the same executable path,
        /// skipping this one, and returns the first match or null.
        /// </summary>
        public static System.Diagnostics.Process GetRunningInstance()//检测软件是否已经启动
        {
            System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
            string currentFilePath = current.MainModule.FileName;
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(current.ProcessName))
            {
                if (process.MainModule.FileName == currentFilePath)
                    if (process.Id != current.Id)
                        return process;
            }
            return null;
        }

        public MainWindow()
        {
            // A second copy closes itself before InitializeComponent, so the Loaded handler that
            // opens the USB link is never attached.
            if (GetRunningInstance() != null)
            {
                Close();
                return;
            }
            InitializeComponent();

            bw_UpdateFirmware = new System.ComponentModel.BackgroundWorker();
            bw_UpdateFirmware.WorkerSupportsCancellation = true;
            bw_UpdateFirmware.WorkerReportsProgress = true;
            bw_UpdateFirmware.DoWork += new System.ComponentModel.DoWorkEventHandler(bw_UpdateFw_DoWork);
            bw_UpdateFirmware.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bw_UpdateFirmware_Completed);
            bw_UpdateFirmware.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(bw_UpdateFirmware_ProgressChanged);
            
            // The USB link is opened in Loaded, after the constructor has built the controls.
            Loaded += MainWindow_Loaded;

        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SGlobalVariable.mUsbCommunication.Init(this);
            SGlobalVariable.mUsbCommunication.Open();
            // Replies raised by the link are routed to Event_IsComComplete, which handles both
            // parameter commands.
            SGlobalVariable.mUsbCommunication.ComIsComplete += new HidUsbCommunication.Event_ComComplete(Event_IsComComplete);
        }

        /// <summary>
        /// Read request: a single byte holding ToolsVersion, sent as CI_SetSysPram1; the reply is
        /// decoded by Event_IsComComplete.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            byte[] sendRevDatacache = new byte[1];
            sendRevDatacache[0] = SGlobalVariable.ToolsVersion;
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref sendRevDatacache, SGlobalVariable.CI_SetSysPram1, 1);
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            int i;
            // Sliders hold values relative to an offset: 125 for pitch and roll, 175 for yaw.
            // EEPRomRead subtracts the same offsets, so a pitch slider at 10 is stored as 135.
            SGlobalVariable.EP_ARPidX_P = (int)s_pitch.Value + 125;
            SGlobalVariable.EP_ARPidY_P = (int)s_roll.Value + 125;
            SGlobalVariable.EP_ARPidZ_P = (int)s_yaw.Value + 175;

            // Byte 0 is ToolsVersion with its high bit set, which is the only difference from the
            // read request's first byte. Each SysEEPRom entry follows as 4 BitConverter bytes from
            // offset 1, so 128 entries give 513 bytes.
            byte[] sendRevDatacache = new byte[SGlobalVariable.SysEEPRom.Length * 4 + 1];
            sendRevDatacache[0] = (byte)(SGlobalVariable.ToolsVersion | 0x80);
            for (i = 0; i < SGlobalVariable.SysEEPRom.Length; i++)
                Array.Copy(BitConverter.GetBytes(SGlobalVariable.SysEEPRom[i]), 0, sendRevDatacache, i * 4 + 1, 4);
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref sendRevDatacache, SGlobalVariable.CI_SetSysPram1, sendRevDatacache.Length, SGlobalVariable.CI_SetSysPram1, 1000);
        }

        private void fwpath_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            // The chosen path is kept as the button's text, and Button_Click_1 reads it back from
            // fwpath.Content.
            if (openFileDialog.ShowDialog() == true)
            {
                ((Button)sender).Content  = openFileDialog.FileName;
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            FwFilePath = fwpath.Content.ToString();
            // Only existence is checked here; a file that cannot be read or decrypted fails later
            // on the worker and shows the failure message.
            if(!File.Exists(FwFilePath))
            {
                MessageBox.Show("File not exist");return;
            }
            bw_UpdateFirmware.RunWorkerAsync();
            // The start button stays disabled until bw_UpdateFirmware_Completed, so RunWorkerAsync
            // is not called while the worker is busy.
            B_MC_Update_Start.IsEnabled = false;
        }

        // 数据传送成功 校验成功后 将调用此函数
        public void Event_IsComComplete(byte cmd, byte[] databuf, int datalen)
        {

            // Replies can arrive on a non-UI thread, so the call is re-issued synchronously on the
            // dispatcher thread and the code below can touch controls.
            if (this.Dispatcher.Thread != System.Threading.Thread.CurrentThread)
            {
                this.Dispatcher.Invoke(new HidUsbCommunication.Event_ComComplete(Event_IsComComplete),cmd,databuf,datalen);
                return;
            }


            // A CI_SetSysPram1 reply answers both the read and the write requests; it refreshes
            // the sliders, enables writing and turns the link indicator green. CI_SetSysPram2 only
            // refreshes the sliders, and other commands are ignored.
            if (cmd == SGlobalVariable.CI_SetSysPram1)
            {
                EEPRomRead(databuf, datalen);
                b_write.IsEnabled = true;
                MessageBox.Show("operation complete!");
                i_linkflag.Fill = System.Windows.Media.Brushes.Green;
            }
            else if (cmd == SGlobalVariable.CI_SetSysPram2)
            {
                EEPRomRead(databuf, datalen);
            }
        }

        public void EEPRomRead(byte[] databuf, int datalen)
        {
            // Entries are read from the start of databuf, 4 bytes each, so databuf must hold
            // SysEEPRom.Length*4 bytes or BitConverter throws.
            for (int i = 0; i < SGlobalVariable.SysEEPRom.Length; i++)
                SGlobalVariable.SysEEPRom[i] = BitConverter.ToInt32(databuf, i * 4);
            // Removes the slider offsets, so a stored 135 shows pitch at 10.
            s_pitch.Value = (uint)(SGlobalVariable.EP_ARPidX_P - 125);
            s_roll.Value =  (uint)(SGlobalVariable.EP_ARPidY_P - 125);
            s_yaw.Value =  (uint)(SGlobalVariable.EP_ARPidZ_P - 175);
        }

        public byte[] DecryptFile(byte[] inputByteArray, string keyStr)
        {
            byte[] rgbKey = Encoding.ASCII.GetBytes("KEY_HERE");

            // Uses DES in ECB mode with a fixed key taken from the ASCII bytes of the literal;
            // keyStr does not affect the result.
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            des.Mode = CipherMode.ECB;
            des.Key = rgbKey;

            System.IO.MemoryStream ms = new System.IO.MemoryStream();

            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            try
            {
                //write the byte array into the crypto stream
                //(it will end up in the memory stream)
                cs.Write(inputByteArray, 0, inputByteArray.Length);
                // FlushFinalBlock decrypts the last block and strips the padding. Input whose
                // length is not a multiple of 8, or whose padding is invalid, throws here and the
                // method returns null.
                cs.FlushFinalBlock();

                //get the data back from the memory stream
                byte[] outData = ms.ToArray();

                cs.Close();
                return outData;
            }
            catch
            {
                // A null result makes the header read in UpdateFw_HID throw, which that method
                // turns into IsUpdateErr.
                return null;
            }
            finally
            {
                ms.Close();
            }
        }

        public Boolean MCUpgrade_SendData(ref byte[] fData, Int32 fLoc, Int32 wLoc, Int32 sLen, ref byte[] filestream_rec)
        {
            // The packet is sLen+6 bytes: wLoc bits 0-15 at 0-1, sLen at 2-3, the data from 4,
            // then wLoc bits 16-31 after the data. For wLoc 0x12200 and sLen 512 the bytes are 00
            // 22 00 02, the data, then 01 00 at 516-517.
            byte[] sendRevDatacache = new byte[sLen + 1 + 4 + 1];

            sendRevDatacache[0] = (byte)(wLoc & 0xff);
            sendRevDatacache[1] = (byte)((wLoc >> 8) & 0xff);

            sendRevDatacache[sLen + 4] = (byte)((wLoc >> 16) & 0xff);
            sendRevDatacache[sLen + 5] = (byte)((wLoc >> 24) & 0xff);

            sendRevDatacache[2] = (byte)(sLen & 0xff);
            sendRevDatacache[3] = (byte)((sLen >> 8) & 0xff);

            Array.Copy(fData, fLoc, sendRevDatacache, 4, sLen);

            Int32 tryNum = 0;
            Int32 i;
            Boolean cmpSuccess = false;
            Int32 retry=30;
            do
            {
                // UpdateRecData is cleared before each send so that a stale reply is not taken as
                // the echo; the link is expected to fill it when the device answers.
                SGlobalVariable.mUsbCommunication.UpdateRecData = null;
                SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref sendRevDatacache, SGlobalVariable.CI_UpdataMC, sendRevDatacache.Length);

                for (i = 0; i < 10; i++)   // 0.1S 为一个单位设定超时时间（最大等待时间 = 0.1*10 = 1S ） 
                {
                    if (SGlobalVariable.mUsbCommunication.UpdateRecData != null) break;
                    Thread.Sleep(100);
                }

                // A reply passes only if every echoed payload byte from offset 4 matches what was
                // sent. The echo is copied into filestream_rec either way, so filestream_rec must
                // hold at least sLen bytes.
                cmpSuccess = false;
                if (SGlobalVariable.mUsbCommunication.UpdateRecData != null)
                {
                    cmpSuccess = true;
                    for (i = 0; i < sLen; i++)
                    {
                        if (sendRevDatacache[i+4] != SGlobalVariable.mUsbCommunication.UpdateRecData[i+4]) cmpSuccess = false;
                        filestream_rec[i] = SGlobalVariable.mUsbCommunication.UpdateRecData[i +4];
                    }
                }

                // Allows up to 30 attempts of about 1 s each before the chunk is reported as
                // failed.
                tryNum++;
                
                if (StopUpgrade) return false;

            } while ((tryNum < retry) && (!cmpSuccess));

            return cmpSuccess;
        }

        public void UpdateFw_HID(byte[] fwdata_Dec)
        {
            int i;
            byte[] filestream_rec = new byte[1024];

            byte[] Fdata;
            byte[] fwdata;
            double W_Pos;
            int MaxBytesWriteVal = 512;

            StopUpgrade = false;

            UInt32 fw_beginaddr = 0;
            UInt32 fw_size = 0;
            UInt32 fw_endaddr = 0;

            UInt16 par_size = 0;
            UInt16 par_beginaddr = 0;

            ParData = null;
            try
            {
                // The 16-byte header holds UInt32 values at 0, 4 and 8 and UInt16 values at 12 and
                // 14, with the image size at 4 and the parameter block size at 14. The parameter
                // block starts at offset 16 and the image at 2064, so a 40000-byte image spans
                // bytes 2064 to 42063. Any read past the end throws into the catch below.
                fwdata_Dec = DecryptFile(fwdata_Dec, "");
                fw_beginaddr = BitConverter.ToUInt32(fwdata_Dec, 0);
                fw_size = BitConverter.ToUInt32(fwdata_Dec, 4);
                fw_endaddr = BitConverter.ToUInt32(fwdata_Dec, 8);
                par_beginaddr = BitConverter.ToUInt16(fwdata_Dec, 12);
                par_size = BitConverter.ToUInt16(fwdata_Dec, 14);

                fwdata = new byte[fw_size];
                Array.Copy(fwdata_Dec, 2048 + 16, fwdata, 0, fw_size);

                ParData = new byte[par_size];
                Array.Copy(fwdata_Dec, 16, ParData, 0, par_size);



                // Throws into the catch if par_size is smaller than SysEEPRom.Length*4 bytes.
                Buffer.BlockCopy(ParData, 0, SGlobalVariable.SysEEPRom, 0, SGlobalVariable.SysEEPRom.Length*4);
            }
            catch (Exception)
            {
                IsUpdateErr = true; return;
            }

            Fdata = new byte[fwdata.Length];
            // The chunk offset in the image also serves as the device address passed to
            // MCUpgrade_SendData. For a 1300-byte image the chunks are 512, 512 and 276 bytes, and
            // progress reports 39, 78 and 100.
            for (int writeLocation = 0; writeLocation < fwdata.Length && StopUpgrade == false; )
            {
                //实际写的大小//
                int writelong;
                writelong = fwdata.Length - writeLocation;
                if (writelong > MaxBytesWriteVal)
                    writelong = MaxBytesWriteVal;
                if (MCUpgrade_SendData(ref fwdata, writeLocation, writeLocation, writelong, ref filestream_rec) == false)                //发送数据给HL              
                {
                    IsUpdateErr = true;
                    return;
                }

                // Echoed chunks are collected so the full image can be compared again after all
                // chunks are sent.
                Array.Copy(filestream_rec, 0, Fdata, writeLocation, writelong);

                writeLocation += writelong;
                W_Pos = (double)writeLocation / fwdata.Length;
                W_Pos *= 100;
                bw_UpdateFirmware.ReportProgress((int)W_Pos);
            }

            for (i = 0; i < Fdata.Length; i++)
            {
                if (Fdata[i] != fwdata[i])
                {
                    IsUpdateErr = true;
                    return;
                }
            }

            // After a verified upload, a final 4-byte CI_UpdataMC packet of 0xFF bytes is sent
            // once, without waiting for a reply. An image shorter than 4 bytes throws here, and
            // DoWork records the failure.
            Fdata[0] = 0xFF; Fdata[1] = 0xFF; Fdata[2] = 0xFF; Fdata[3] = 0xFF;
            SGlobalVariable.mUsbCommunication.SenderPackToUsart(ref Fdata, SGlobalVariable.CI_UpdataMC, 4);
        }

        private void bw_UpdateFw_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            try
            {
                byte[] FW_FileData;
                // Runs on a pool thread. IsUpdateErr is reset before each attempt, and any
                // exception from reading or uploading sets it.
                FW_FileData = File.ReadAllBytes(FwFilePath);
                IsUpdateErr = false;
                UpdateFw_HID(FW_FileData);
                return;
            }
            catch (Exception)
            {
                IsUpdateErr = true;
            }



        }

        private void bw_UpdateFirmware_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Runs on the UI thread; the bar becomes visible with the first report.
            PB_UpdateFw.Visibility = System.Windows.Visibility.Visible;
            PB_UpdateFw.Value = e.ProgressPercentage;
        }

        private void bw_UpdateFirmware_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (IsUpdateErr)
            {
                MessageBox.Show("Update fail,please try again.");
            }
            else
            {
                MessageBox.Show("Update complete");
            }
            B_MC_Update_Start.IsEnabled = true;

            b_write.IsEnabled = true;
            // ParData is filled before any chunk is sent, so the sliders are refreshed from the
            // file's parameter block even when the image upload failed.
            if (ParData != null)
                EEPRomRead(ParData, 512);

        }
    }
}
