/*
 * Event-argument types and their delegates that carry one raw report as a byte array, one for
 * received reports and one for sent reports.
 */
namespace UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);
    public delegate void DataSendEventHandler(object sender, DataSendEventArgs args);

    // 收到的报告数据
    public class DataRecievedEventArgs : System.EventArgs
    {
        public byte[] data;

        /// <summary>
        /// Stores the passed array itself, without copying it.
        /// </summary>
        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    // 发送的报告数据
    public class DataSendEventArgs : System.EventArgs
    {
        public byte[] data;

        public DataSendEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

}
