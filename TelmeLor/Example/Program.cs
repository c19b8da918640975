using System;
using System.Windows.Forms;
using Microsoft.Win32;

using HNCommon;
using TelmeLor;

namespace TelmeLorExample
{
    /// <summary>
    /// Opens the tablet driver's settings dialog over a plain window that stands for the driver's
    /// main window (the one its edit button brings forward), for a tablet that has OSD.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            HNStruct.globalInfo.tabletInfo = new HNStruct.HNTabletInfo { sDevType = "PELDALIA_M19s", hbtnNum = 8, sbtnNum = 0, pbtnNum = 2 };
            HNStruct.globalInfo.bOpenedTablet = true;
            // Windows always has the Run key that the autorun box writes to; Mono's registry
            // starts without it, so the host makes it.
            Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run").Close();
            Form main = new Form { Text = TelmeLor.utils.Utils.FormTitle() };
            main.Shown += delegate { new FormCommonSettings().Show(main); };
            Application.Run(main);
        }
    }
}
