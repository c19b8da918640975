/*
 * Adds tests for the DisplaySettings form to the test program's partial Program class. Each test
 * opens a new form through WithForm, changes a control as a user would, and checks both the form's
 * controls and the value that the program's own PeldaliaDxva2_X64 type reports for a feature code.
 * Monitor reads those values, Scroll moves a track bar and raises its scroll handling, and Drive
 * opens the form. The form and Monitor share that type's state, so a value set on one form is seen
 * by the next.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Fixer.Tests
{
    internal static partial class Program
    {
        static void RunDisplaySettingsTests()
        {
            // The monitor is the stand-in that DisplaySettings.exe.config maps the DLL names to. It is
            // read back through the program's own wrapper, so the same mapping applies.
            var wrapper = typeof(global::DisplaySettings.DisplaySettings).Assembly.GetType("DisplaySettings.PeldaliaDxva2_X64");
            // Reflection copies by-ref arguments back into the array, so after the call values[1]
            // holds the value reported for the code.
            uint Monitor(byte code)
            {
                var values = new object[] { code, 0u, 0u };
                wrapper.GetMethod("PeldaliaGetVCPFeatureAndVCPFeatureReply").Invoke(null, values);
                return (uint)values[1];
            }
            // Every call builds a new form, which is what lets a test check what a freshly opened
            // form shows.
            void Drive(Action<Form> body) => WithForm(new global::DisplaySettings.DisplaySettings(), body);
            // Setting TrackBar.Value does not raise Scroll, so OnScroll is invoked to run the
            // form's scroll handlers as a drag would.
            void Scroll(Control bar, int value)
            {
                ((TrackBar)bar).Value = value;
                typeof(TrackBar).GetMethod("OnScroll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bar, new object[] { EventArgs.Empty });
            }

            Test("display settings opens the monitor and shows its values", delegate
            {
                Drive(form =>
                {
                    // The combo box must show the screen name that selectPeldaliaScreen returns as
                    // an ANSI string.
                    Equal(Marshal.PtrToStringAnsi((IntPtr)wrapper.GetMethod("selectPeldaliaScreen").Invoke(null, null)), form.Controls["comboBoxScreen"].Text);
                    Equal(Monitor(0x10).ToString(), form.Controls["labBrightnessValue"].Text);
                    Equal(Monitor(0x12), (uint)((TrackBar)form.Controls["takBarContrast"]).Value);
                    True(form.Controls["btnFactorySettings"].Enabled);
                });
            });

            Test("display settings scenario list sends and shows the mode it names", delegate
            {
                Drive(form =>
                {
                    var box = (ComboBox)form.Controls["comboBoxScenarioMode"];
                    box.SelectedIndex = box.Items.IndexOf("运动模式");
                    // Choosing the named mode must send 6 for code 0xEC, and the brightness bar
                    // must then be disabled.
                    Equal(6u, Monitor(0xEC));
                    True(!form.Controls["takBarBrightness"].Enabled);
                });
                // A second form must show the same mode, so the selection is read back from the
                // shared state rather than kept on the form.
                Drive(form => Equal("运动模式", form.Controls["comboBoxScenarioMode"].Text));
            });

            Test("display settings brightness and contrast bars set the monitor", delegate
            {
                Drive(form =>
                {
                    Scroll(form.Controls["takBarBrightness"], 70);
                    Scroll(form.Controls["takBarContrast"], 30);
                    Equal(70u, Monitor(0x10));
                    Equal(30u, Monitor(0x12));
                    Equal("70", form.Controls["labBrightnessValue"].Text);
                });
            });

            Test("display settings user colour unlocks the RGB gains that set the monitor", delegate
            {
                Drive(form =>
                {
                    ((ComboBox)form.Controls["comboBoxColor"]).SelectedIndex = 2;
                    // Index 2 of the colour list must send 11 for code 0x14 and enable the gain
                    // bars that follow.
                    Equal(11u, Monitor(0x14));
                    True(form.Controls["takBarR"].Enabled);
                    Scroll(form.Controls["takBarR"], 20);
                    Scroll(form.Controls["takBarG"], 21);
                    Scroll(form.Controls["takBarB"], 22);
                    // Each gain bar writes its own code, so three distinct values show that no bar
                    // writes another's code.
                    Equal(20u, Monitor(0x16));
                    Equal(21u, Monitor(0x18));
                    Equal(22u, Monitor(0x1A));
                });
            });

            Test("display settings blue light box sets the monitor", delegate
            {
                Drive(form =>
                {
                    var box = (CheckBox)form.Controls["checkBoxBule"];
                    box.Checked = true;
                    // Checking and unchecking must send two different values for the same code, 5
                    // and then 8.
                    Equal(5u, Monitor(0xEB));
                    box.Checked = false;
                    Equal(8u, Monitor(0xEB));
                });
            });

            Test("display settings factory reset restores the monitor defaults on the form", delegate
            {
                Drive(form =>
                {
                    // Non-default brightness, colour and check box states are set first so the
                    // reset has something to undo.
                    Scroll(form.Controls["takBarBrightness"], 90);
                    ((ComboBox)form.Controls["comboBoxColor"]).SelectedIndex = 2;
                    ((CheckBox)form.Controls["checkBoxBule"]).Checked = true;
                    ((Button)form.Controls["btnFactorySettings"]).PerformClick();
                    // After the reset both the shared state and the form's label, mode and colour
                    // texts must show the defaults.
                    Equal(50u, Monitor(0x10));
                    Equal("50", form.Controls["labBrightnessValue"].Text);
                    Equal("标准模式", form.Controls["comboBoxScenarioMode"].Text);
                    Equal("6500K", form.Controls["comboBoxColor"].Text);
                    Equal(5u, Monitor(0x14));
                    True(!((CheckBox)form.Controls["checkBoxBule"]).Checked);
                    Equal(8u, Monitor(0xEB));
                });
            });
        }
    }
}
