using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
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
            HNStruct.globalInfo.bOpenedTablet = true;
            File.WriteAllText(Path.Combine(Application.StartupPath, "res", "config_user.xml"), "");
            T Part<T>(Form form, string name) => (T)typeof(FormCommonSettings).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            void Drive(Action<FormCommonSettings> body) => WithForm(new FormCommonSettings(), body);

            Test("tablet settings start-up box flips the start-up setting", delegate
            {
                Drive(form =>
                {
                    CheckBox box = Part<CheckBox>(form, "checkAutorun");
                    bool was = box.Checked;
                    typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
                    Equal(!was, box.Checked);
                    Equal(!was, Utils.isWin10 ? SettingsUtil.isCommonStartup : SettingsUtil.isAutorun());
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
                    check.Checked = now = !check.Checked;
                    Equal(now, Part<Control>(form, governed).Enabled);
                });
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
                    Equal("tablet-tool.exe", list.Text);
                    // A dialog lists a saved program only when its saved path exists.
                    Drive(again => Equal(3, Part<ComboBox>(again, "cboxProgram").Items.Count));
                    // The list closes with the pointer on the selected program's delete mark.
                    Cursor.Position = list.PointToScreen(new Point(list.Width - list.Width / 40 - 5, 50));
                    list.DroppedDown = true;
                    list.DroppedDown = false;
                    Equal(2, list.Items.Count);
                });
                Drive(form => Equal(2, Part<ComboBox>(form, "cboxProgram").Items.Count));
            });

            Test("tablet settings edit button brings the driver's window forward", delegate
            {
                var main = new Form { Text = Utils.FormTitle() };
                main.Show();
                Drive(form =>
                {
                    form.Activate();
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
