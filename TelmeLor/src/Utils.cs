using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

using HNCommon;

namespace TelmeLor.utils
{
    public class Utils
    {
        public static bool isWin10 = Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10;

        public static bool isAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The title of the driver's main window.
        /// </summary>
        public static string FormTitle()
        {
            return "TabletDriver";
        }
    }

    /// <summary>
    /// The driver's settings, kept as name=0/1 lines in settings.ini in the program's folder.
    /// </summary>
    public class SettingsUtil
    {
        private static string file = Path.Combine(Application.StartupPath, "settings.ini");

        private static bool read(string name)
        {
            return File.Exists(file) && Array.IndexOf(File.ReadAllLines(file), name + "=1") >= 0;
        }

        private static void write(string name, bool value)
        {
            List<string> lines = new List<string>(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
            lines.RemoveAll(line => line.StartsWith(name + "="));
            lines.Add(name + "=" + (value ? 1 : 0));
            File.WriteAllLines(file, lines);
        }

        public static bool isCommonStartup
        {
            get { return read("CommonStartup"); }
            set { write("CommonStartup", value); }
        }

        public static bool isAutorun()
        {
            return read("Autorun");
        }

        /// <summary>
        /// Returns false when the setting could not be written.
        /// </summary>
        public static bool setAutorun(bool autorun)
        {
            try
            {
                write("Autorun", autorun);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool ShowSettingsItmsAllApp
        {
            get { return read("ShowSettingsItmsAllApp"); }
            set { write("ShowSettingsItmsAllApp", value); }
        }

        public static bool ShowSettingsItmsOSD
        {
            get { return read("ShowSettingsItmsOSD"); }
            set { write("ShowSettingsItmsOSD", value); }
        }
    }
}

namespace TelmeLor
{
    public class ResourceCulture
    {
        private static Dictionary<string, string> strings = new Dictionary<string, string>
        {
            { "SettingsAutorun", "Start with the system" },
            { "selectProgram", "Select a program" },
            { "allProgram", "All programs" },
            { "AddMaxPro", "At most 7 programs can be added." },
            { "OSDChange", "OSD adjustment" },
            { "OSDStart", "Start OSD" },
            { "StartEdit", "Edit" },
        };

        public static string GetString(string name)
        {
            return strings[name];
        }
    }

    public class Fixer4Main
    {
        /// <summary>
        /// The main window's Apply: the tablet takes the profile it runs from the profiles again.
        /// </summary>
        public static void applayClick(object sender, EventArgs e)
        {
            new TabletConfigUtils().SetConfig(TabletConfigUtils.config, TabletConfigUtils.applied);
        }
    }
}

namespace ViewLibrary.hotkey
{
    public class FormHotKey
    {
        /// <summary>
        /// Flipped when the keys change; the hot-key form redraws its list on a flip.
        /// </summary>
        public static bool IsRefresh = false;
    }
}
