/*
 * Exercises the tablet settings dialog end to end. Tests build a fresh FormCommonSettings through
 * Drive, reach its private controls by reflection with Part, and raise clicks through Click.
 * Several tests open a second dialog to check what the first saved, so state passes between
 * dialogs through the user config file and settings. Other checks look outside the process: the
 * current user's Run registry key, the /proc entries of started processes, and which form is
 * active.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using HNCommon;
using TelmeLor;
using TelmeLor.Forms;
using TelmeLor.utils;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        static void RunTabletSettingsTests()
        {
            // The dialog runs on the tablet stand-in that TelmeLor.dll.config maps; it reads and
            // saves res/config_user.xml and settings.ini beside the test program.
            HNStruct.globalInfo.tabletInfo = new HNStruct.HNTabletInfo { sDevType = "PELDALIA_M19s", hbtnNum = 8, pbtnNum = 2 };
            // The tablet globals are set before any dialog is built, because every test constructs
            // its form after these assignments.
            HNStruct.globalInfo.bOpenedTablet = true;
            string config = Path.Combine(Application.StartupPath, "res", "config_user.xml");
            // Emptying the config starts the dialog with no saved programs; the later list counts
            // of 2 and 3 depend on this.
            File.WriteAllText(config, "");
            // A renamed field makes GetField return null, so the test fails with a
            // NullReferenceException rather than reading the wrong control.
            T Part<T>(Form form, string name) => (T)typeof(FormCommonSettings).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            void Drive(Action<FormCommonSettings> body) => WithForm(new FormCommonSettings(), body);
            // OnClick is protected, so it is invoked by reflection to raise Click as a user would;
            // for a CheckBox with AutoCheck on, this also toggles Checked.
            void Click(Control box) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });

            Test("tablet settings start-up box flips the start-up setting", delegate
            {
                Drive(form =>
                {
                    CheckBox box = Part<CheckBox>(form, "checkAutorun");
                    bool was = box.Checked;
                    Click(box);
                    Equal(!was, box.Checked);
                    // On Windows 10 the saved state is read from isCommonStartup, elsewhere from
                    // isAutorun(); either must match the new box state.
                    Equal(!was, Utils.isWin10 ? SettingsUtil.isCommonStartup : SettingsUtil.isAutorun());
                });
            });

            Test("tablet settings start-up box sets the TabletDriver Run value and clearing it removes it", delegate
            {
                // Windows always has the Run key; under Mono the host makes it, as the example does.
                const string run = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
                // Creating the key first lets OpenSubKey in Value return a key rather than null.
                Registry.CurrentUser.CreateSubKey(run).Close();
                object Value() { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run)) return key.GetValue("TabletDriver"); }
                // The box starts clear.
                SettingsUtil.setAutorun(false);
                Drive(form =>
                {
                    Click(Part<CheckBox>(form, "checkAutorun"));
                    // Checking the box writes a TabletDriver value whose path ends in the driver
                    // exe; the second click must delete it, so GetValue returns null.
                    True(((string)Value()).EndsWith("TabletDriverCore.exe"));
                    Click(Part<CheckBox>(form, "checkAutorun"));
                    Equal(null, Value());
                });
            });

            // Flipping the box enables or disables the control it governs, and a new dialog shows
            // the saved state.
            void Kept(string name, string box, string governed) => Test(name, delegate
            {
                bool now = false;
                Drive(form =>
                {
                    CheckBox check = Part<CheckBox>(form, box);
                    // Setting Checked directly rather than clicking still raises CheckedChanged;
                    // now is captured so the second dialog can compare against it.
                    check.Checked = now = !check.Checked;
                    Equal(now, Part<Control>(form, governed).Enabled);
                });
                // The second dialog must show the state the first one saved. For example, if the
                // box started clear, now is true and the new box must be checked.
                Drive(form => Equal(now, Part<CheckBox>(form, box).Checked));
            });
            Kept("tablet settings program box enables the program list and is kept", "checkProcess", "cboxProgram");
            Kept("tablet settings OSD box enables the OSD button and is kept", "checkOSD", "buttonOSD");

            Test("tablet settings adds a program through FormProcess and removes it from the saved profiles", delegate
            {
                string exe = Path.Combine(root, "tablet-tool.exe");
                File.WriteAllText(exe, "");
                Drive(form =>
                {
                    ComboBox list = Part<ComboBox>(form, "cboxProgram");
                    // Selecting index 1 opens FormProcess. This timer polls for it every 50 ms,
                    // types the exe path into its first control and accepts it, stopping itself so
                    // it acts once.
                    var pick = new System.Windows.Forms.Timer { Interval = 50 };
                    pick.Tick += delegate
                    {
                        foreach (Form open in Application.OpenForms)
                            if (open is FormProcess)
                            {
                                pick.Stop();
                                open.Controls[0].Text = exe;
                                open.AcceptButton.PerformClick();
                                return;
                            }
                    };
                    pick.Start();
                    list.SelectedIndex = 1;
                    // After the picker closes, the list shows the picked file's name rather than
                    // its full path.
                    Equal("tablet-tool.exe", list.Text);
                    // A new dialog lists the saved program.
                    Drive(again => Equal(3, Part<ComboBox>(again, "cboxProgram").Items.Count));
                    // The list closes with the pointer on the selected program's delete mark.
                    Cursor.Position = list.PointToScreen(new Point(list.Width - list.Width / 40 - 5, 50));
                    // Dropping and closing the list with the cursor 5 pixels left of the last
                    // fortieth of the width targets the delete mark. For example, a 400-pixel-wide
                    // list puts the cursor at x 385.
                    list.DroppedDown = true;
                    list.DroppedDown = false;
                    // Removing the program brings the list back from 3 entries to 2, and the next
                    // dialog confirms the removal was saved.
                    Equal(2, list.Items.Count);
                });
                Drive(form => Equal(2, Part<ComboBox>(form, "cboxProgram").Items.Count));
            });

            Test("tablet settings lists a saved program whose exe is gone, so later programs keep their profiles", delegate
            {
                string tool = Path.Combine(root, "tablet-tool.exe");
                File.WriteAllText(tool, "");
                // The config holds an empty ctx, a program whose folder does not exist, and
                // tablet-tool.exe; the missing program stays in the list, which puts
                // tablet-tool.exe at index 3.
                File.WriteAllText(config, "<config>\n  <ctx pid=\"\"/>\n  <ctx pid=\"gone.exe\" path=\"" + Path.Combine(root, "gone", "gone.exe")
                    + "\"/>\n  <ctx pid=\"tablet-tool.exe\" path=\"" + tool + "\"/>\n</config>\n");
                Drive(form =>
                {
                    ComboBox list = Part<ComboBox>(form, "cboxProgram");
                    Equal("tablet-tool.exe", list.GetItemText(list.Items[3]));
                    list.SelectedIndex = 3;
                    // Profile 2 is the zero-based position of tablet-tool.exe's ctx, so the
                    // selected program gets its own profile.
                    Equal(2, TabletConfigUtils.applied);
                });
                // Emptying the config again means later tests start with no saved programs.
                File.WriteAllText(config, "");
            });

            Test("tablet settings OSD button starts DisplaySettings from its folder", delegate
            {
                // Mono runs the managed exe as a mono process, known by the exe's path in its command
                // line; through its exe.config it loads the monitor stand-in beside it.
                string folder = Path.Combine(Application.StartupPath, "DisplaySettings");
                // A process that exits between listing and reading yields an empty string instead
                // of failing the whole search.
                string Read(int id, string file) { try { return File.ReadAllText("/proc/" + id + "/" + file); } catch (IOException) { return ""; } }
                int[] Running() => Process.GetProcesses().Select(p => p.Id).Where(id => Read(id, "cmdline").Contains(Path.Combine(folder, "DisplaySettings.exe"))).ToArray();
                // before records matching processes that were already running, so only new ones
                // count as started.
                int[] before = Running(), started = { };
                Drive(form =>
                {
                    Part<CheckBox>(form, "checkOSD").Checked = true;
                    Part<Button>(form, "buttonOSD").PerformClick();
                });
                // Waits up to 30 seconds for a new process whose memory maps include libmonitor.so
                // from that folder; started keeps the last set of new processes seen.
                bool loaded = SpinWait.SpinUntil(() => (started = Running().Except(before).ToArray()).Any(id => Read(id, "maps").Contains(Path.Combine(folder, "libmonitor.so"))), 30000);
                // The processes are killed before the asserts, so a failing assert leaves none
                // running.
                foreach (int id in started) Process.GetProcessById(id).Kill();
                True(loaded);
                Equal(1, started.Length);
            });

            Test("tablet settings edit button brings the driver's window forward", delegate
            {
                // This plain form carries the driver's window title, which the edit button is
                // expected to bring forward.
                var main = new Form { Text = Utils.FormTitle() };
                main.Show();
                Drive(form =>
                {
                    form.Activate();
                    // DoEvents lets activation messages be handled before and after the click, so
                    // ActiveForm reflects the result.
                    Application.DoEvents();
                    Part<Button>(form, "buttonEdit").PerformClick();
                    Application.DoEvents();
                    True(Form.ActiveForm == main);
                });
                main.Close();
            });
        }
    }
}
