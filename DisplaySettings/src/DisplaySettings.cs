/*
 * Adjusts the connected display's picture settings through a native helper DLL. The constructor
 * picks the 32- or 64-bit wrapper class, and on a single-screen system switches Windows to extend
 * topology, which closing switches to clone. On load the helper names a screen; if it finds none
 * every control is disabled, otherwise the combo boxes are filled and InitializeControl reads the
 * current VCP values into the controls before openFlag is set. After that, each slider, combo box,
 * checkbox and the reset button writes its VCP code straight to the display, and mode changes
 * re-read the sliders' current and maximum values.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;

namespace DisplaySettings
{
    public partial class DisplaySettings : Form
    {
        /// <summary>
        /// Set once in the constructor; every call to the helper DLL branches on it to pick the
        /// matching wrapper class.
        /// </summary>
        private static bool isX64;
        /// <summary>
        /// Maximum values the display reports, written by ref in GetCurrentBrightnessContrast and
        /// GetCurrentRGB and used as the sliders' MaxValue.
        /// </summary>
        private static uint brightnessMax, contrastMax, rMax, gMax, bMax;
        /// <summary>
        /// Screen count taken at construction, before any topology change; the closing handler
        /// compares it with 1 to undo the switch made in the constructor.
        /// </summary>
        private int screenNum;
        /// <summary>
        /// Stays false until InitializeControl has finished, so the scenario handler does not write
        /// back the mode it was just given by the display; it is never set when no screen is found.
        /// </summary>
        private bool openFlag;

        const uint SDC_APPLY = 0x80; //Applies the specified display configuration
        const uint SDC_TOPOLOGY_INTERNAL = 0x00000001; //Uses the internal topology
        const uint SDC_TOPOLOGY_CLONE = 0x00000002; //Uses the clone topology
        const uint SDC_TOPOLOGY_EXTEND = 0x00000004; //Uses the extend topology

        /// <summary>
        /// Feature codes passed as bVCPCode to the helper DLL's get and set calls.
        /// </summary>
        const byte VCP_RESET_DISPLAY = 0x04;
        const byte VCP_BRIGHTNESS = 0x10;
        const byte VCP_CONTRAST = 0x12;
        const byte VCP_COLORMODE = 0x14;
        const byte VCP_R = 0x16;
        const byte VCP_G = 0x18;
        const byte VCP_B = 0x1A;
        const byte VCP_GREEN = 0xEB;
        const byte VCP_SCENARIOMODE = 0xEC;

        /// <summary>
        /// Value written with VCP_RESET_DISPLAY by the reset button.
        /// </summary>
        const uint VCP_RESET = 1;

        /// <summary>
        /// Values of VCP_SCENARIOMODE; InitializeControl and the scenario handler map them to combo
        /// indices 0 to 3, in the order addScenarioMode adds the items.
        /// </summary>
        const uint SCENARIOMODE_STANDARD = 8;
        const uint SCENARIOMODE_MOVIE = 5;
        const uint SCENARIOMODE_GAMING = 4;
        const uint SCENARIOMODE_MOTION = 6;

        /// <summary>
        /// Values of VCP_COLORMODE, mapped to comboBoxColor indices 0, 1 and 2 in the order of
        /// addColorMode's items; only COLORMODE_RGB enables the R, G and B sliders.
        /// </summary>
        const uint COLORMODE_T6500 = 5;
        const uint COLORMODE_T9300 = 8;
        const uint COLORMODE_RGB = 11;

        /// <summary>
        /// Values of VCP_GREEN, written and read through checkBoxBule.
        /// </summary>
        const uint COLORGREENMODE_ON = 5;
        const uint COLORGREENMODE_OFF = 8;

        /// <summary>
        /// Called with null path and mode arrays, so only the topology flags choose the
        /// configuration; neither caller checks the return code.
        /// </summary>
        [DllImport("user32.dll", SetLastError=false, CharSet = CharSet.Unicode)]
        static extern Int32 SetDisplayConfig(UInt32 numPathArrayElements, IntPtr pathArray, UInt32 numModeArrayElements, IntPtr modeArray, UInt32 flags);

        public DisplaySettings()
        {
            InitializeComponent();

            StartPosition = FormStartPosition.CenterScreen;
            // IntPtr.Size is 8 in a 64-bit process (8 * 8 = 64) and 4 in a 32-bit one, so this
            // picks PeldaliaDxva2_X64 or PeldaliaDxva2_X86 for every later call.
            isX64 = ((IntPtr.Size * 8) == 64);   
            screenNum = Screen.AllScreens.Count();
            // With one screen, the system is switched to extend topology while the form is open;
            // DisplaySettings_FormClosing applies clone topology under the same condition.
            if(screenNum == 1)
            {
                uint flags = SDC_TOPOLOGY_EXTEND | SDC_APPLY;
                SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, flags);
            }            
        }

        private void DisplaySettings_Load(object sender, EventArgs e)
        {
            SetFormWords();
            IntPtr temp;
            String name;
            if(isX64)
            {
                // The helper returns a pointer to an ANSI screen name; Marshal.PtrToStringAnsi
                // turns a null pointer into a null string, which the check below treats as no
                // screen found.
                temp = PeldaliaDxva2_X64.selectPeldaliaScreen();
            }
            else
            {
                temp = PeldaliaDxva2_X86.selectPeldaliaScreen();
            }
            name = Marshal.PtrToStringAnsi(temp);
            // With no screen, every control is disabled and the message becomes the only item;
            // returning here leaves both mode lists empty and openFlag false.
            if (name == null)
            {
                name = "Not Found Peldalia Screen";
                DisableControl();
                comboBoxScreen.Items.Add(name);
                comboBoxScreen.SelectedIndex = 0;
                return;
            }
            
            comboBoxScreen.Items.Add(name);
            comboBoxScreen.SelectedIndex = 0;

            // The items must exist before InitializeControl sets SelectedIndex on these combo
            // boxes, since an index past the item count throws.
            addScenarioMode();
            addColorMode();
            InitializeControl();
            // Set last so that selections made during initialization do not write the scenario
            // mode back to the display.
            openFlag = true;
        }     

        /// <summary>
        /// Disables every interactive control when no screen is found; the sliders go through
        /// MyDisenable rather than Enabled.
        /// </summary>
        private void DisableControl()
        {
            comboBoxScreen.Enabled = false;
            comboBoxScenarioMode.Enabled = false;
            takBarBrightness.MyDisenable();
            labBrightnessValue.Enabled = false;
            takBarContrast.MyDisenable();
            labContrastValue.Enabled = false;
            comboBoxColor.Enabled = false;
            takBarR.MyDisenable();
            labRValue.Enabled = false;
            takBarG.MyDisenable();
            labGValue.Enabled = false;
            takBarB.MyDisenable();
            labBValue.Enabled = false;
            btnFactorySettings.Enabled = false;
            checkBoxBule.Enabled = false;
        }

        /// <summary>
        /// Replaces the designer's fixed captions with strings looked up by key through
        /// ResourceCulture.
        /// </summary>
        private void SetFormWords()
        {
            this.Text = ResourceCulture.GetString("displaySetting");
            labelScreen.Text = ResourceCulture.GetString("currentDisplay");
            labScenarioMode.Text = ResourceCulture.GetString("sceneMode");
            labBrightness.Text = ResourceCulture.GetString("brightness");
            labContrast.Text = ResourceCulture.GetString("contrastRatio");
            labelColor.Text = ResourceCulture.GetString("colorTemperature");
            checkBoxBule.Text = ResourceCulture.GetString("eyeComfortMode");
            btnFactorySettings.Text = ResourceCulture.GetString("defaultSetting");
        }

        //Initialize all the controls, called by DisplaySettings_Load().
        private void InitializeControl()
        {
            // dwTemp receives the maximum for the three mode codes and is ignored; the current
            // values start at 0, which matches no case below, so a value the switches do not list
            // leaves that control's selection unchanged.
            uint dwTemp = 0;
            uint dwScreenCurrentScenarioMode = 0;
            uint dwScreenCurrentColorMode = 0;
            uint dwScreenCurrentGreenMode = 0;

            // Sliders are read first; the color selection below can then re-read RGB again through
            // comboBoxColor_SelectedIndexChanged.
            GetCurrentBrightnessContrast();
            GetCurrentRGB();

            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_SCENARIOMODE, ref dwScreenCurrentScenarioMode, ref dwTemp);
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_COLORMODE, ref dwScreenCurrentColorMode, ref dwTemp);
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_GREEN, ref dwScreenCurrentGreenMode, ref dwTemp);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_SCENARIOMODE, ref dwScreenCurrentScenarioMode, ref dwTemp);
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_COLORMODE, ref dwScreenCurrentColorMode, ref dwTemp);
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_GREEN, ref dwScreenCurrentGreenMode, ref dwTemp);

            }
            // Changing SelectedIndex raises comboBoxScenarioMode_SelectedIndexChanged, which sets
            // the brightness and contrast sliders' enabled state and re-reads them; on first load
            // openFlag is still false so nothing is written, but after a factory reset it is true
            // and the mode is written back.
            switch (dwScreenCurrentScenarioMode)
            {
                case SCENARIOMODE_STANDARD:
                    comboBoxScenarioMode.SelectedIndex = 0;                   
                    break;
                case SCENARIOMODE_MOVIE:
                    comboBoxScenarioMode.SelectedIndex = 1;                    
                    break;
                case SCENARIOMODE_GAMING:
                    comboBoxScenarioMode.SelectedIndex = 2;                   
                    break;
                case SCENARIOMODE_MOTION:
                    comboBoxScenarioMode.SelectedIndex = 3;
                    break;
            }
            // Setting SelectedIndex raises comboBoxColor_SelectedIndexChanged when the index
            // changes; that handler is not guarded by openFlag, so it writes VCP_COLORMODE back
            // and re-reads RGB. The enabling here also updates the value labels, which the handler
            // leaves alone.
            switch (dwScreenCurrentColorMode)
            {
                case COLORMODE_T6500:
                    comboBoxColor.SelectedIndex = 0;
                    takBarR.MyDisenable();
                    takBarG.MyDisenable();
                    takBarB.MyDisenable();
                    labRValue.Enabled = false;
                    labGValue.Enabled = false;
                    labBValue.Enabled = false;
                    break;
                case COLORMODE_T9300:
                    comboBoxColor.SelectedIndex = 1;
                    takBarR.MyDisenable();
                    takBarG.MyDisenable();
                    takBarB.MyDisenable();
                    labRValue.Enabled = false;
                    labGValue.Enabled = false;
                    labBValue.Enabled = false;
                    break;
                case COLORMODE_RGB:
                    comboBoxColor.SelectedIndex = 2;
                    takBarR.MyEnable();
                    takBarG.MyEnable();
                    takBarB.MyEnable();
                    labRValue.Enabled = true;
                    labGValue.Enabled = true;
                    labBValue.Enabled = true;
                    break;
                default:
                    break;
            }

            // Changing Checked raises checkBoxBule_CheckedChanged, which writes the same VCP_GREEN
            // value back; any other value leaves the box as it is.
            switch (dwScreenCurrentGreenMode)
            {
                case COLORGREENMODE_ON:
                    checkBoxBule.Checked = true;
                    break;
                case COLORGREENMODE_OFF:
                    checkBoxBule.Checked = false;
                    break;
            }
        }

        //Set strings to scenario mode.
        private void addScenarioMode()
        {
            // Item order must match the combo indices used in InitializeControl and
            // comboBoxScenarioMode_SelectedIndexChanged.
            comboBoxScenarioMode.Items.Add(ResourceCulture.GetString("standardMode"));
            comboBoxScenarioMode.Items.Add(ResourceCulture.GetString("movieMode"));
            comboBoxScenarioMode.Items.Add(ResourceCulture.GetString("gamingMode"));
            comboBoxScenarioMode.Items.Add(ResourceCulture.GetString("motionMode"));
        }
        
        //Set strings to color mode.
        private void addColorMode()
        {
            // Index 0 is 6500K, 1 is 9300K and 2 is USER, the only mode with adjustable RGB
            // sliders.
            comboBoxColor.Items.Add("6500K");
            comboBoxColor.Items.Add("9300K");
            comboBoxColor.Items.Add("USER");
        }
        
        private void comboBoxScenarioMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only the standard mode at index 0 leaves brightness and contrast adjustable; the
            // other modes disable both sliders. An index of -1 matches no case and only re-reads
            // the sliders.
            switch (comboBoxScenarioMode.SelectedIndex)
            {
                case 0:
                    takBarBrightness.MyEnable();
                    takBarContrast.MyEnable();
                    if (openFlag)
                    {
                        if (isX64)
                        {
                            PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_STANDARD);
                        }
                        else
                        {
                            PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_STANDARD);
                        }
                    }
                    break;
                case 1:
                    takBarBrightness.MyDisenable();
                    takBarContrast.MyDisenable();
                    if (openFlag)
                    {
                        if (isX64)
                        {
                            PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_MOVIE);
                        }
                        else
                        {
                            PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_MOVIE);
                        }
                    }
                    break;
                case 2:
                    takBarBrightness.MyDisenable();
                    takBarContrast.MyDisenable();
                    if (openFlag)
                    {
                        if (isX64)
                        {
                            PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_GAMING);
                        }
                        else
                        {
                            PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_GAMING);
                        }
                    }
                    break;
                case 3:
                    takBarBrightness.MyDisenable();
                    takBarContrast.MyDisenable();
                    if (openFlag)
                    {
                        if (isX64)
                        {
                            PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_MOTION);
                        }
                        else
                        {
                            PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_SCENARIOMODE, SCENARIOMODE_MOTION);
                        }
                    }
                    break;
            }

            // Re-read after every change, so the sliders and labels show what the display reports
            // under the newly selected mode.
            GetCurrentBrightnessContrast();
        }

        private void takBarBrightness_Scroll(object sender, EventArgs e)
        {
            // The slider position is shown and written unscaled; e.g. a position of 40 writes 40
            // to VCP_BRIGHTNESS and sets the label to "40".
            uint tmp = (uint)takBarBrightness.Value;
            labBrightnessValue.Text = tmp.ToString();
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_BRIGHTNESS, tmp);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_BRIGHTNESS, tmp);
            }
        }

        private void takBarContrast_Scroll(object sender, EventArgs e)
        {
            // Same pattern as brightness: the position is shown and written unscaled to
            // VCP_CONTRAST.
            uint tmp = (uint)takBarContrast.Value;
            labContrastValue.Text = tmp.ToString();
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_CONTRAST, tmp);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_CONTRAST, tmp);
            }
        }

        private void takBarR_Scroll(object sender, EventArgs e)
        {
            // The R, G and B handlers share one pattern: show the position, then write it unscaled
            // to the channel's VCP code.
            uint tmp = (uint)takBarR.Value;
            labRValue.Text = tmp.ToString();
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_R, tmp);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_R, tmp);
            }
        }

        private void takBarG_Scroll(object sender, EventArgs e)
        {
            uint tmp = (uint)takBarG.Value;
            labGValue.Text = tmp.ToString();
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_G, tmp);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_G, tmp);
            }
        }

        private void takBarB_Scroll(object sender, EventArgs e)
        {
            uint tmp = (uint)takBarB.Value;
            labBValue.Text = tmp.ToString();
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_B, tmp);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_B, tmp);
            }
        }

        private void comboBoxScreen_SelectedIndexChanged(object sender, EventArgs e)
        {
            
        }

        private void comboBoxColor_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The chosen mode is written first, then the RGB sliders' enabled state follows it;
            // the value labels' enabled state is left as it was.
            switch (comboBoxColor.SelectedIndex)
            {
                case 0: {
                        if (isX64)
                        {
                            PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_COLORMODE, COLORMODE_T6500);
                        }
                        else
                        {
                            PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_COLORMODE, COLORMODE_T6500);
                        }
                        
                        takBarR.MyDisenable();
                        takBarG.MyDisenable();
                        takBarB.MyDisenable();
                    }
                    break;
                case 1: {
                        if (isX64)
                        {
                            PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_COLORMODE, COLORMODE_T9300);
                        }
                        else
                        {
                            PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_COLORMODE, COLORMODE_T9300);
                        }

                        takBarR.MyDisenable();
                        takBarG.MyDisenable();
                        takBarB.MyDisenable();
                    }
                    break;
                case 2:{
                        if (isX64)
                        {
                            PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_COLORMODE, COLORMODE_RGB);
                        }
                        else
                        {
                            PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_COLORMODE, COLORMODE_RGB);
                        }
                        
                        takBarR.MyEnable();
                        takBarG.MyEnable();
                        takBarB.MyEnable();                        
                    }
                    break;
            }
            // Re-read after any change so the RGB sliders show the display's values and maxima for
            // the new mode.
            GetCurrentRGB();
        }

        private void btnFactorySettings_Click(object sender, EventArgs e)
        {
            // Writes VCP_RESET to VCP_RESET_DISPLAY, then blocks the UI thread for one second
            // before reading every value back into the controls.
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_RESET_DISPLAY, VCP_RESET);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_RESET_DISPLAY, VCP_RESET);
            }
            Thread.Sleep(1000);
            InitializeControl();
        }

        private void checkBoxBule_CheckedChanged(object sender, EventArgs e)
        {
            // Checked maps to COLORGREENMODE_ON and unchecked to COLORGREENMODE_OFF; the call's
            // result is not checked.
            if (checkBoxBule.Checked)
            {
                if(isX64)
                {
                    PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_GREEN, COLORGREENMODE_ON); 
                }
                else
                {
                    PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_GREEN, COLORGREENMODE_ON);
                }               
            }
            else
            {
                if (isX64)
                {
                    PeldaliaDxva2_X64.PeldaliaSetVCPFeature(VCP_GREEN, COLORGREENMODE_OFF);
                }
                else
                {
                    PeldaliaDxva2_X86.PeldaliaSetVCPFeature(VCP_GREEN, COLORGREENMODE_OFF);
                }
            }
        }

        //Gets current brightness and contrast,
        private void GetCurrentBrightnessContrast()
        {
            // The current values are locals, while the maxima go by ref into the static fields;
            // the DLL's bool result is ignored.
            uint brightness = 0, contrast = 0;
            
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_BRIGHTNESS, ref brightness, ref brightnessMax);
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_CONTRAST, ref contrast, ref contrastMax);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_BRIGHTNESS, ref brightness, ref brightnessMax);
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_CONTRAST, ref contrast, ref contrastMax);
            }

            //Set as required.
            takBarBrightness.MaxValue = (int)brightnessMax;
            // The maximum is applied before the position and the uint values are cast to int; e.g.
            // a reported brightness of 75 with maximum 100 gives MaxValue 100, Value 75 and the
            // label "75".
            takBarBrightness.Value = (int)brightness;
            labBrightnessValue.Text = ((int)brightness).ToString();

            takBarContrast.MaxValue = (int)contrastMax;
            takBarContrast.Value = (int)contrast;
            labContrastValue.Text = ((int)contrast).ToString();
        }

        //Gets current RGB,the procedure is same as GetCurrentBrightnessContrast().
        private void GetCurrentRGB()
        {
            // Same order as GetCurrentBrightnessContrast, with rMax, gMax and bMax as the shared
            // maxima; e.g. r = 30 with rMax = 100 puts the R slider at 30 and its label at "30".
            uint r=0, g=0, b=0;
            
            if (isX64)
            {
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_R, ref r, ref rMax);
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_G, ref g, ref gMax);
                PeldaliaDxva2_X64.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_B, ref b, ref bMax);
            }
            else
            {
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_R, ref r, ref rMax);
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_G, ref g, ref gMax);
                PeldaliaDxva2_X86.PeldaliaGetVCPFeatureAndVCPFeatureReply(VCP_B, ref b, ref bMax);
            }

            takBarR.MaxValue = (int)rMax;
            takBarR.Value = (int)r;
            labRValue.Text = ((int)r).ToString();

            takBarG.MaxValue = (int)gMax;
            takBarG.Value = (int)g;
            labGValue.Text = ((int)g).ToString();

            takBarB.MaxValue = (int)bMax;
            takBarB.Value = (int)b;
            labBValue.Text = ((int)b).ToString();
        }

        private void DisplaySettings_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Mirrors the constructor: if it started with one screen, clone topology is applied on
            // close; screenNum is not counted again here.
            if (screenNum == 1)
            {
                uint flags = SDC_TOPOLOGY_CLONE | SDC_APPLY;
                SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero, flags);
            }
        }
    }
}
