using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HNCommon
{
    /// <summary>
    /// The driver's shared state and the types it hands to the driver library. The marshalled
    /// types keep the library's layout: text as UTF-16, fixed-size arrays inline.
    /// </summary>
    public class HNStruct
    {
        /// <summary>
        /// Set by the host once it has opened the tablet.
        /// </summary>
        public static HNGlobalInfo globalInfo = new HNGlobalInfo();
        public static bool isFormTbletPenRefresh = false;
        public static bool isProgramChecked = false;
        public static bool isOSDChecked = false;

        public class HNGlobalInfo
        {
            public HNTabletInfo tabletInfo;
            public bool bOpenedTablet;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HNTabletInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string sDevType;
            // Express keys, soft keys and pen buttons the tablet has.
            public int hbtnNum;
            public int sbtnNum;
            public int pbtnNum;
        }

        /// <summary>
        /// A button and the function it runs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HNButton
        {
            public int func;

            public void assign(HNButton button)
            {
                func = button.func;
            }
        }

        /// <summary>
        /// A key of the profile's key list (mmeksNum of them are in use).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HNMek
        {
            public int key;

            public void assgin(HNMek mek)
            {
                key = mek.key;
            }
        }

        /// <summary>
        /// One profile: the program (pid is its file name, empty for no program) and its keys.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct HNCtxEkeys
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
            public char[] pid;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
            public char[] path;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public HNButton[] hbtns;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public HNButton[] sbtns;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public HNButton[] pbtns;
            public int mmeksNum;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public HNMek[] ctxMek;

            /// <summary>
            /// Copies the profile into fresh arrays, so the two slots share none.
            /// </summary>
            public void assgin(HNCtxEkeys ekeys)
            {
                pid = (char[])ekeys.pid.Clone();
                path = (char[])ekeys.path.Clone();
                hbtns = (HNButton[])ekeys.hbtns.Clone();
                sbtns = (HNButton[])ekeys.sbtns.Clone();
                pbtns = (HNButton[])ekeys.pbtns.Clone();
                mmeksNum = ekeys.mmeksNum;
                ctxMek = (HNMek[])ekeys.ctxMek.Clone();
            }
        }

        /// <summary>
        /// The profile file: slot 0 for all programs, slots 1 to 7 for one program each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class HNConfigXML
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public HNCtxEkeys[] ctxEkeys = new HNCtxEkeys[8];

            public HNConfigXML()
            {
                for (int i = 0; i < ctxEkeys.Length; i++)
                {
                    ctxEkeys[i].pid = new char[260];
                    ctxEkeys[i].path = new char[260];
                    ctxEkeys[i].hbtns = new HNButton[16];
                    ctxEkeys[i].sbtns = new HNButton[16];
                    ctxEkeys[i].pbtns = new HNButton[4];
                    ctxEkeys[i].ctxMek = new HNMek[16];
                }
            }
        }
    }

    public class TabletConfigUtils
    {
        /// <summary>
        /// The profiles the driver works with, read from the profile file when first used.
        /// </summary>
        public static HNStruct.HNConfigXML config = readConfig();
        /// <summary>
        /// The slot whose keys the tablet runs.
        /// </summary>
        public static int applied = 0;

        private static HNStruct.HNConfigXML readConfig()
        {
            if (!HNStruct.globalInfo.bOpenedTablet)
            {
                return new HNStruct.HNConfigXML();
            }
            IntPtr pFileName = Marshal.StringToCoTaskMemAuto(Path.Combine(Application.StartupPath, "res", "config_user.xml"));
            IntPtr proc = Peldalia.dllEx.hnx_read_config(ref HNStruct.globalInfo.tabletInfo, pFileName);
            Marshal.FreeCoTaskMem(pFileName);
            HNStruct.HNConfigXML read = (HNStruct.HNConfigXML)Marshal.PtrToStructure(proc, typeof(HNStruct.HNConfigXML));
            PeldaliaDriverDLL.hnx_free_PHNConfig(proc);
            return read;
        }

        /// <summary>
        /// Makes the tablet run the keys of config's slot index.
        /// </summary>
        public void SetConfig(HNStruct.HNConfigXML config, int index)
        {
            applied = index;
        }
    }

    public class PeldaliaDriverDLL
    {
        public const string DriverDll = "PeldaliaDriver.dll";
        public static bool isX64 = Environment.Is64BitProcess;

        [DllImport(DriverDll)]
        public static extern void hnx_free_PHNConfig(IntPtr config);

        /// <summary>
        /// Writes the profiles (an HNConfigXML) of the tablet (an HNTabletInfo) to fileName; the
        /// rest of the file is taken from fromFileName.
        /// </summary>
        [DllImport(DriverDll)]
        public static extern bool hnx_save_config(IntPtr config, IntPtr tabletInfo, IntPtr fileName, IntPtr fromFileName);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMeaasge(IntPtr hWnd, int msg, int wParam, IntPtr lParam);
    }

    public class PeldaliaLog
    {
        /// <summary>
        /// Appends a dated line to log.txt in the program's folder.
        /// </summary>
        public static void saveLog(string title, string message)
        {
            File.AppendAllText(Path.Combine(Application.StartupPath, "log.txt"), DateTime.Now + " " + title + message + Environment.NewLine);
        }
    }
}

namespace Peldalia
{
    public class dllEx
    {
        /// <summary>
        /// Reads the profiles of the tablet from fileName into a block the caller frees with
        /// hnx_free_PHNConfig.
        /// </summary>
        [DllImport(HNCommon.PeldaliaDriverDLL.DriverDll)]
        public static extern IntPtr hnx_read_config(ref HNCommon.HNStruct.HNTabletInfo tabletInfo, IntPtr fileName);
    }
}
