namespace RendaRo
{
    // 全局变量
    public static class SGlobalVariable
    {
        // 程序唯一的 USB HID 通讯
        public static HidUsbCommunication mUsbCommunication = new HidUsbCommunication();

        // 工具版本, 写参数时或上 0x80
        public const byte ToolsVersion = 0x01;

        // 命令码
        public const byte CI_SetSysPram1 = 0x01;   // 读写参数, 及板子的应答
        public const byte CI_SetSysPram2 = 0x02;   // 板子主动上传的参数
        public const byte CI_UpdataMC = 0x03;      // 固件数据包, 及板子的回显

        // 板子的 512 字节参数区
        public static int[] SysEEPRom = new int[128];

        // 俯仰, 横滚, 航向 P 参数
        public static int EP_ARPidX_P
        {
            get { return SysEEPRom[0]; }
            set { SysEEPRom[0] = value; }
        }

        public static int EP_ARPidY_P
        {
            get { return SysEEPRom[1]; }
            set { SysEEPRom[1] = value; }
        }

        public static int EP_ARPidZ_P
        {
            get { return SysEEPRom[2]; }
            set { SysEEPRom[2] = value; }
        }
    }
}
