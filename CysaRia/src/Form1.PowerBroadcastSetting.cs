using System;
using System.Windows.Forms;

namespace CysaRia
{
    public partial class Form1 : Form
    {
        private struct POWERBROADCAST_SETTING
        {
            public Guid PowerSetting;
            public uint DataLength;
            public uint Data;
        }
    }
}
