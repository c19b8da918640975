/*
 * Runs a settings page that toggles start-with-Windows, keeps up to seven per-program hotkey
 * profiles in an owner-drawn combobox, and shows OSD controls for some device types. The list
 * keeps two fixed entries at indexes 0 and 1: all programs, and pick a program. A program at list
 * index i (i ≥ 2) uses config slot TabletConfigUtils.config.ctxEkeys[i - 1], and slot 0 holds the
 * default keys that new programs copy. The static FileName, FilePath and MFile properties raise
 * static events that every subscribed form instance handles, by adding a program, changing its
 * path or selecting it by name. Changes are written to res\config_user.xml through saveConfig and
 * applied with TabletConfigUtils.SetConfig.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;

using HNCommon;
using TelmeLor;
using TelmeLor.utils;
using ViewLibrary.hotkey;
namespace TelmeLor
{
	public class FormCommonSettings : Form
	{
		/// <summary>
		/// Index last applied by selectApp. It starts at 0 to match the initial selection, so the
		/// constructor's SelectedIndex = 0 applies nothing.
		/// </summary>
		private int curSelectedIndex = 0;
	    /// <summary>
	    /// Backing fields of FileName and FilePath. readConfig writes fileName directly so that no
	    /// change event fires.
	    /// </summary>
	    public static string fileName = "";
        public static string filePath = "";
        /// <summary>
        /// Compared with FileName in creatAppConfig; a new slot is filled only when the two differ.
        /// </summary>
        private string curFileName = "";
        /// <summary>
        /// Last program path handled by addProcess or changePath. A different path makes them
        /// rebuild the item with a fresh icon.
        /// </summary>
        private string curFilePath = "";
        public static bool mFile = false;
        /// <summary>
        /// Number of fixed entries at the top of the list. Items.Count - primrayCount is the number
        /// of listed programs, which is also the slot of the last one.
        /// </summary>
        private int primrayCount = 2;
        /// <summary>
        /// Compared with the tablet's sDevType in readConfig, which reloads the list only when the
        /// two differ.
        /// </summary>
        private string curDevType = "";

        private IContainer components;
        private CheckBox checkAutorun;
        private ComboBox cboxProgram;
        private CheckBox checkProcess;
        private CheckBox checkOSD;
        private Button buttonOSD;
        private Button buttonEdit;

        public FormCommonSettings()
        {
            InitializeComponent();
            // Autorun can be changed only when Utils.isAdmin() is true; the box still shows the
            // stored state either way.
            checkAutorun.Enabled = utils.Utils.isAdmin();
            // On Windows 10 the autorun state comes from SettingsUtil.isCommonStartup; other
            // systems query SettingsUtil.isAutorun().
            if (utils.Utils.isWin10)
            {
                checkAutorun.Checked = SettingsUtil.isCommonStartup;
            }
            else
            {
                checkAutorun.Checked = SettingsUtil.isAutorun();
            }
            checkAutorun.Text = ResourceCulture.GetString("SettingsAutorun");
            checkProcess.Text = ResourceCulture.GetString("selectProgram");
            string allProgramText = ResourceCulture.GetString("allProgram");
            string selectProgramText = ResourceCulture.GetString("selectProgram");
            // The two fixed entries get no delete image, so cboxProgram_DrawItem never draws a
            // delete button on them.
            cboxProgram.Items.Add(new MyItem(allProgramText, GetIcon("allProgram.ico"), null));
            cboxProgram.Items.Add(new MyItem(selectProgramText, GetIcon("add.ico"), null));
            cboxProgram.DrawMode = DrawMode.OwnerDrawVariable;
            cboxProgram.DropDownStyle = ComboBoxStyle.DropDownList;
            // Row height scales with the form height. For example, a 347-pixel-high form gives 347
            // / 11 = 31-pixel rows.
            cboxProgram.ItemHeight = this.Height / 11;
            Console.WriteLine("cboxProgram.Height = " + cboxProgram.Height);
            Console.WriteLine("cboxProgram.ItemHeight = " + cboxProgram.ItemHeight);
            Console.WriteLine("this.heigth = " + this.Height);
            cboxProgram.DrawItem += new DrawItemEventHandler(cboxProgram_DrawItem);
            // InitializeComponent has already wired SelectedIndexChanged, but selectApp(0) does
            // nothing here because curSelectedIndex is also 0.
            cboxProgram.SelectedIndex = 0;
            // Subscribes this instance to the static change events; Dispose removes the same
            // handlers.
            whenFileNameChanged += new CheckFileName(FileNameChangedTodo);
            whenFilePathChanged += new CheckFilePath(FilePathChangedTofo);
            whenFileChanged += new CheckFile(FileChangedTofo);
            // Setting Checked fires checkProcess_CheckedChanged, which writes the same value back
            // to SettingsUtil and HNStruct.
            checkProcess.Checked = SettingsUtil.ShowSettingsItmsAllApp;
            checkOSD.Checked = SettingsUtil.ShowSettingsItmsOSD;
            cboxProgram.Enabled = checkProcess.Checked;
            buttonOSD.Enabled = checkOSD.Checked;
            checkOSD.Text = ResourceCulture.GetString("OSDChange");
            buttonOSD.Text = ResourceCulture.GetString("OSDStart");
            buttonEdit.Text = ResourceCulture.GetString("StartEdit");
            // Fills program entries from index 2 onward out of the saved config.
            readConfig();

            string devType = HNStruct.globalInfo.tabletInfo.sDevType;
            // Only these device types show the OSD checkbox and button; every other type hides
            // them.
            if (devType.Equals("PELDALIA_M183") || devType.Equals("PELDALIA_M19f") || devType.Equals("PELDALIA_M19g")
                || devType.Equals("PELDALIA_M19t") || devType.Equals("PELDALIA_M19p") || devType.Equals("PELDALIA_M202")
                || devType.Equals("PELDALIA_M19s"))
            {
                checkOSD.Visible = true;
                buttonOSD.Visible = true;
                return;
            }
            checkOSD.Visible = false;
            buttonOSD.Visible = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing || components != null)
            {
                // Removing newly built delegates works because delegates with the same target and
                // method compare equal. This stops the static events from holding this form.
                whenFileNameChanged -= new CheckFileName(FileNameChangedTodo);
                whenFilePathChanged -= new CheckFilePath(FilePathChangedTofo);
                whenFileChanged -= new CheckFile(FileChangedTofo);
            }
            base.Dispose(disposing);
        }


		/// <summary>
		/// fileName
		/// </summary>
		public static string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                // The event fires only on a real change. Assigning the current name again does
                // nothing, so the same name set twice adds nothing the second time.
                if (fileName != value)
                {
                    fileName = value;
                    isFileNameChanged();
                }
            }
        }
        /// <summary>
        /// filePath
        /// </summary>
        public static string FilePath
        {
            get
            {
                return filePath;
            }
            set
            {
                // As with FileName, only a different path raises whenFilePathChanged and so
                // reaches changePath.
                if (filePath != value)
                {
                    filePath = value;
                    isFilePathhanged();
                }
            }
        }


        public static bool MFile
        {
            get { return mFile; }
            set
            {
                // Toggling MFile either way raises whenFileChanged, which selects the entry whose
                // text equals fileName.
                if (mFile != value)
                {
                    mFile = value;
                    isFileChanged();
                }
            }
        }

        /// <summary>
        /// event FileNameChangedTodo
        /// </summary>
        private delegate void CheckFileName();
        /// <summary>
        /// Static, so one raise reaches every FormCommonSettings instance that subscribed in its
        /// constructor.
        /// </summary>
        private static event CheckFileName whenFileNameChanged;
        public static void isFileNameChanged()
        {
            // The event is null when no instance is subscribed, and the check avoids invoking a
            // null delegate.
            if (whenFileNameChanged != null)
            {
                whenFileNameChanged();
            }
        }



        /// <summary>
        /// event FilePathChangedTofo
        /// </summary>
        private delegate void CheckFilePath();
        private static event CheckFilePath whenFilePathChanged;
        public static void isFilePathhanged()
        {
            if (whenFilePathChanged != null)
            {
                whenFilePathChanged();
            }
        }

        /// <summary>
        /// event FileChangedTofo
        /// </summary>
        private delegate void CheckFile();
        private static event CheckFile whenFileChanged;
        public static void isFileChanged()
        {
            if (whenFileChanged != null)
            {
                whenFileChanged();
            }
        }

        /// <summary>
        /// 向combobox添加游戏的方法
        /// </summary>
        private void FileNameChangedTodo()
        {
            // Reads both static properties, so FilePath must already hold the new program's path
            // when FileName changes.
            addProcess(FileName, FilePath);

        }

        /// <summary>
        /// 改变游戏路径
        /// </summary>
        private void FilePathChangedTofo()
        {
            // Looks the entry up by the current FileName, so the program must already be in the
            // list.
            changePath(FileName, FilePath);
        }


        /// <summary>
        /// 根据文件名选中下拉项
        /// </summary>
        private void FileChangedTofo()
        {
            // Uses the backing field fileName, which readConfig may also have set directly.
            changeIndex(fileName);

        }

        /// <summary>
        /// 根据选择文件围改变comboBox的索引
        /// </summary>
        /// <param name="filename"></param>
        private void changeIndex(string filename)
        {

            // Linear search by display text. The first match wins; with no match the selection
            // stays as it is.
            for (int i = 0; i < cboxProgram.Items.Count; i++)
            {
                string comboboxText = cboxProgram.GetItemText(cboxProgram.Items[i]);

                if (filename.Equals(comboboxText))
                {
                    // Setting SelectedIndex raises SelectedIndexChanged, so the matched program's
                    // profile is applied through selectApp.
                    cboxProgram.SelectedIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// 向combobox添加游戏的方法
        /// </summary>
        private void addProcess(string filename, string filePath)
        {

            // An empty name adds nothing, as happens when readConfig or DropDownClosed clear
            // FileName.
            if (!String.IsNullOrEmpty(filename))
            {
                // Caps the list at seven programs. With Count = 9 (2 fixed + 7), 9 - 2 > 6 holds
                // and the add is refused. The cap is tested before the duplicate search, so with
                // seven listed, even a listed name shows the message and jumps back to index 0.
                if ((cboxProgram.Items.Count - this.primrayCount) > 6)
                {
                    MessageBox.Show(ResourceCulture.GetString("AddMaxPro"));
                    cboxProgram.SelectedIndex = 0;
                    return;
                }
                // getExeIcon returns null for a missing path, and the entry is then drawn without
                // an icon.
                Icon icon = getExeIcon(filePath);
                MyItem mi = new MyItem(filename, icon, GetImage("delete.png"));
                // A name already in the list is selected instead of added, and no new config slot
                // is made.
                for (int i = 0; i < cboxProgram.Items.Count; i++)
                {
                    string comboboxText = cboxProgram.GetItemText(cboxProgram.Items[i]);

                    if (mi.ToString().Equals(comboboxText))
                    {
                        cboxProgram.SelectedIndex = i;
                        // The item is replaced only when the path differs from the last one
                        // handled, so the drawn icon follows the new exe.
                        if (!curFilePath.Equals(filePath))
                        {
                            mi.Ico = getExeIcon(filePath);
                            cboxProgram.Items[i] = mi;
                        }
                        curFilePath = filePath;
                        return;
                    }
                }


                // Appended at index Count - 1. For example, the first program lands at index 2,
                // which maps to slot 1.
                cboxProgram.Items.Add(mi);

                // After Add, Count - primrayCount equals the new item's index minus one, which is
                // the slot creatAppConfig fills.
                creatAppConfig(cboxProgram.Items.Count - this.primrayCount);

                // Selecting the new entry raises SelectedIndexChanged, which applies the new slot
                // through selectApp.
                cboxProgram.SelectedIndex = cboxProgram.Items.Count - 1;
            }
        }

		/// <summary>
		/// Combobox entry holding the text shown and matched through ToString, an optional icon
		/// drawn at the left, and an optional image drawn at the right of the highlighted row.
		/// </summary>
		public class MyItem
	    {

	        string Text;
	        public Icon Ico;
	        public Image ImgA;

	        public MyItem(string text, Icon ico, Image imgA)
	        {
	            this.Text = text;
	            this.Ico = ico;
	            this.ImgA = imgA;
	        }

	        /// <summary>
	        /// GetItemText falls back to ToString here, so every name lookup in the form compares
	        /// against this text.
	        /// </summary>
	        public override string ToString()
	        {
	            return Text;
	        }
	    }

        /// <summary>
        /// 新添加游戏时，将默认设置的快捷键跟文件名，路径保存
        /// </summary>
        /// <param name="count"></param>
        private void creatAppConfig(int count)
        {
            // count > 0 keeps slot 0, the defaults, from being overwritten. An empty pid (first
            // char '\0') marks a free slot, so a used slot is left alone.
            if (!curFileName.Equals(FileName) && count > 0
               && TabletConfigUtils.config.ctxEkeys[count].pid[0].Equals('\0'))
            {
                // The new profile starts as a copy of slot 0, with each loop bounded by the
                // tablet's button counts.
                for (int i = 0; i < HNStruct.globalInfo.tabletInfo.hbtnNum; i++)
                {
                    TabletConfigUtils.config.ctxEkeys[count].hbtns[i].assign(TabletConfigUtils.config.ctxEkeys[0].hbtns[i]);
                }
                for (int i = 0; i < HNStruct.globalInfo.tabletInfo.sbtnNum; i++)
                {
                    TabletConfigUtils.config.ctxEkeys[count].sbtns[i].assign(TabletConfigUtils.config.ctxEkeys[0].sbtns[i]);
                }

                for (int i = 0; i < HNStruct.globalInfo.tabletInfo.pbtnNum; i++)
                {
                    TabletConfigUtils.config.ctxEkeys[count].pbtns[i].assign(TabletConfigUtils.config.ctxEkeys[0].pbtns[i]);
                }

                // mmeksNum is copied first because it bounds the following copy of ctxMek entries.
                TabletConfigUtils.config.ctxEkeys[count].mmeksNum = TabletConfigUtils.config.ctxEkeys[0].mmeksNum;
                for (int i = 0; i < TabletConfigUtils.config.ctxEkeys[count].mmeksNum; i++)
                {
                    TabletConfigUtils.config.ctxEkeys[count].ctxMek[i].assgin(TabletConfigUtils.config.ctxEkeys[0].ctxMek[i]);
                }
                // Writes the name and path char by char from index 0, so both must fit in the
                // slot's pid and path arrays.
                for (int i = 0; i < FileName.Length; i++)
                {
                    TabletConfigUtils.config.ctxEkeys[count].pid[i] = FileName[i];
                }
                for (int i = 0; i < FilePath.Length; i++)
                {
                    TabletConfigUtils.config.ctxEkeys[count].path[i] = FilePath[i];
                }
                // Persists to config_user.xml, applies the new slot with SetConfig, then calls
                // Fixer4Main.applayClick.
                saveConfig();
                TabletConfigUtils tb = new TabletConfigUtils();
                tb.SetConfig(TabletConfigUtils.config, count);
                Fixer4Main.applayClick(null, null);
            }
        }


        /// <summary>
        /// 删除之游戏快捷键配置
        /// </summary>
        /// <param name="index"></param>
        private void deleteApp(int index)
        {
            // Indexes 0 and 1 are the fixed entries and have no slot of their own to delete.
            if (index > 1)
            {
                // Must run while the item is still listed, because copyConfig reads Items.Count to
                // know how many slots follow.
                copyConfig(index);

                saveConfig();
                Fixer4Main.applayClick(null, null);
            }
        }

        /// <summary>
        /// 读取游戏快捷键
        /// </summary>
        private void readConfig()
        {
            if (!curDevType.Equals(HNStruct.globalInfo.tabletInfo.sDevType))
            {
                HNStruct.HNConfigXML hnXML = new HNStruct.HNConfigXML();
                // Removes index primrayCount once per program entry, so the fixed entries at 0 and
                // 1 stay and all others go.
                for (int i = cboxProgram.Items.Count - primrayCount; i > 0; i--)
                {
                    if (cboxProgram.Items.Count > primrayCount)
                        cboxProgram.Items.RemoveAt(primrayCount);
                }
                // With no programs left, both static values are cleared. Their empty values make
                // addProcess and changePath do nothing.
                if (cboxProgram.Items.Count == primrayCount)
                {
                    FileName = "";
                    FilePath = "";
                }

                // Profiles are read from res\config_user.xml only when the tablet is opened.
                if (HNStruct.globalInfo.bOpenedTablet)
                {
                    IntPtr pFileName = Marshal.StringToCoTaskMemAuto(Application.StartupPath + "\\res\\config_user.xml");
                    int size = Marshal.SizeOf(typeof(HNStruct.HNConfigXML));
                    Marshal.AllocHGlobal(size);


                    // PtrToStructure copies the native struct into hnXML, which is why the native
                    // block can be released right after.
                    IntPtr proc = Peldalia.dllEx.hnx_read_config(ref HNStruct.globalInfo.tabletInfo, pFileName);

                    hnXML = (HNStruct.HNConfigXML)Marshal.PtrToStructure(proc, typeof(HNStruct.HNConfigXML));

                    PeldaliaDriverDLL.hnx_free_PHNConfig(proc);
                }
                // Slots 1 to 7 hold program profiles, and the first empty pid ends the scan.
                // copyConfig keeps the used slots packed from 1 upward on delete.
                for (int i = 1; i < 8; i++)
                {
                    if (hnXML.ctxEkeys[i].pid[0].Equals('\0'))
                    {
                        break;
                    }
                    // pid and path are fixed char arrays padded with '\0', so they are trimmed to
                    // get the real strings.
                    string text = new string(hnXML.ctxEkeys[i].pid);
                    string path = new string(hnXML.ctxEkeys[i].path);
                    text = text.TrimEnd('\0');
                    path = path.TrimEnd('\0');

                    // Sets the backing field rather than FileName, so no change event fires and
                    // addProcess does not add the entry a second time.
                    fileName = text;

                    Icon icon;
					if (File.Exists(path))
					{
                        icon = getExeIcon(path);
                    }
                    else
                    {
                        icon = null;
                        PeldaliaLog.saveLog("找不到程序路径：", text);
                    }
                    // Programs whose exe is missing are logged and listed without an icon, so
                    // list index i stays slot i - 1.
                    MyItem mi = new MyItem(text, icon, GetImage("delete.png"));

                    cboxProgram.Items.Add(mi);
                }
            }
        }

        /// <summary>
        /// 删除某个游戏时，将后面的快捷 赋值给前面的
        /// </summary>
        /// <param name="index"></param>
        private void copyConfig(int index)
        {
            // Counts the slots after the deleted one while its item is still listed. Example:
            // Count = 5 (programs at indexes 2, 3, 4 in slots 1, 2, 3); deleting index 3 gives num
            // = 5 - 1 - 3 = 1, so slot 3 is copied into slot 2.
            int num = cboxProgram.Items.Count - 1 - index;
            for (int i = 0; i < num; i++)
            {
                TabletConfigUtils.config.ctxEkeys[index + i - 1].assgin(TabletConfigUtils.config.ctxEkeys[index + i]);
            }
            char[] pid = new char[260];
            char[] pah = new char[260];
            // Count - primrayCount is the last used slot (slot 3 in the example), now a duplicate.
            // Fresh 260-char arrays give it an empty pid, which marks it free.
            TabletConfigUtils.config.ctxEkeys[cboxProgram.Items.Count - primrayCount].pid = pid;
            TabletConfigUtils.config.ctxEkeys[cboxProgram.Items.Count - primrayCount].path = pah;
        }

        /// <summary>
        /// 保存游戏快捷键
        /// </summary>
        private void saveConfig()
        {
            // The managed config and tablet info are marshaled into unmanaged buffers because
            // hnx_save_config takes raw pointers.
            IntPtr pConfigXML = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(HNStruct.HNConfigXML)));
            Marshal.StructureToPtr(TabletConfigUtils.config, pConfigXML, true);

            IntPtr ptTI = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(HNStruct.HNTabletInfo)));
            Marshal.StructureToPtr(HNStruct.globalInfo.tabletInfo, ptTI, true);

            IntPtr pFileName = Marshal.StringToCoTaskMemAuto(Application.StartupPath + "\\res\\config_user.xml");

            // The same config_user.xml path is passed for both file arguments.
            PeldaliaDriverDLL.hnx_save_config(pConfigXML, ptTI, pFileName, pFileName);
        }

        /// <summary>
        /// 修改游戏路径
        /// </summary>
        /// <param name="name">文件名</param>
        /// <param name="path">文件路径</param>
        private void changePath(string name, string path)
        {
            // An empty path changes nothing, as happens when the static values are cleared.
            if (!String.IsNullOrEmpty(path))
            {
                Icon icon = getExeIcon(path);
                MyItem mi = new MyItem(name, icon, GetImage("delete.png"));
                for (int i = 0; i < cboxProgram.Items.Count; i++)
                {
                    string comboboxText = cboxProgram.GetItemText(cboxProgram.Items[i]);

                    // Matches by name, so the program must already be listed; with no match
                    // nothing is saved.
                    if (name.Equals(comboboxText))
                    {
                        // Raises SelectedIndexChanged, which applies this program's slot through
                        // selectApp when the index changes.
                        cboxProgram.SelectedIndex = i;
                        if (!curFilePath.Equals(path))
                        {
                            mi.Ico = getExeIcon(path);
                            cboxProgram.Items[i] = mi;
                        }
                        // The program's slot takes the path too: FileName, set first, added it with the old one.
                        TabletConfigUtils.config.ctxEkeys[i - 1].path = new char[260];
                        // The path must be no longer than the 260-char array. The chars after it
                        // stay '\0', which readConfig trims.
                        path.CopyTo(0, TabletConfigUtils.config.ctxEkeys[i - 1].path, 0, path.Length);
                        saveConfig();
                        curFilePath = path;
                        return;
                    }
                }
            }
        }

        #region 图标处理

        /// <summary>
        /// Win32 ExtractIconEx fills the given arrays with large and small icon handles taken from
        /// a file.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern int ExtractIconEx(string lpszFile, int niconIndex,
            IntPtr[] phiconLarge, IntPtr[] phiconSmall, int nIcons);

        /// <summary>
        /// 获取图片方法
        /// </summary>
        /// <param name="ImgName"></param>
        /// <returns></returns>
        private Image GetImage(string ImgName)
        {
            // Image.FromFile throws when the file is missing; unlike GetIcon there is no null
            // fallback.
            return Image.FromFile(Path.Combine(Application.StartupPath, "res", "icon", ImgName));
        }

        /// <summary>
        /// 获取文件的图标方法
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private Icon getExeIcon(string filename)
        {
            Icon icon = null;

            try
            {
                // A missing file leaves icon null rather than throwing.
                if (File.Exists(filename))
                {
                    IntPtr[] largeIcons = { IntPtr.Zero };
                    IntPtr[] smallIcons = { IntPtr.Zero };
                    // Takes only the first icon (index 0, count 1) and keeps its small version.
                    ExtractIconEx(filename, 0, largeIcons, smallIcons, 1);
                    icon = System.Drawing.Icon.FromHandle(smallIcons[0]);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and null is returned, which the draw code treats as no icon.
                PeldaliaLog.saveLog("获取图标异常：", e.Message);
            }
            return icon;
        }
        #endregion

        /// <summary>
        /// 是否开机启动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkAutorun_Click(object sender, EventArgs e)
        {
            //加入开机启动
            if (utils.Utils.isWin10)
            {
                // AutoCheck is off, so the click does not toggle the box by itself. The new state
                // is stored first, then the box is flipped.
                SettingsUtil.isCommonStartup = !checkAutorun.Checked;
                checkAutorun.Checked = !checkAutorun.Checked;
            }
            else
            {
                // On other systems the box flips only when setAutorun reports success.
                if (SettingsUtil.setAutorun(!checkAutorun.Checked))
                {
                    checkAutorun.Checked = !checkAutorun.Checked;
                }
            }

            try
            {
                // The Run key then follows the box's final state. Unchecked removes the
                // TabletDriver value; checked points it at TabletDriverCore.exe in the x64 or x86
                // folder, chosen by PeldaliaDriverDLL.isX64.
                if (!checkAutorun.Checked)
                {
                    RegistryKey runKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    // DeleteValue throws when the value is absent, which lands in the catch below
                    // and is only logged.
                    runKey.DeleteValue("TabletDriver");
                    runKey.Close();
                }
                else
                {
                    string appPlatPath = "";
                    if (PeldaliaDriverDLL.isX64)
                    {
                        appPlatPath = Application.StartupPath + "\\x64\\TabletDriverCore.exe";
                    }
                    else
                    {
                        appPlatPath = Application.StartupPath + "\\x86\\TabletDriverCore.exe";
                    }
                    RegistryKey lrunKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    lrunKey.SetValue("TabletDriver", appPlatPath);
                }
            }
            catch (Exception ex)
            {
                PeldaliaLog.saveLog("写TabletDriverCore.exe注册表异常", ex.Message);

            }

        }

        /// <summary>
        /// Linear scan of the key's value names with ==, an ordinal, case-sensitive match. Returns
        /// false for a key with no values.
        /// </summary>
        private bool IsRegeditKeyExist(RegistryKey RegBoot, string RegKeyName)
        {
            string[] valueNames = RegBoot.GetValueNames();
            foreach (string valueName in valueNames)
            {
                if (valueName == RegKeyName)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 获取icon
        /// </summary>
        /// <param name="IcoName"></param>
        /// <returns></returns>
        private Icon GetIcon(string IcoName)
        {
            try
            {
                // Reads the .ico from res\icon. Any failure, such as a missing file, yields null,
                // and the entry is then drawn without an icon.
                FileStream fs = new FileStream(Application.StartupPath + "\\res\\icon\\" + IcoName, FileMode.Open);
                Icon icon = new Icon(fs);
                fs.Dispose();
                return icon;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 绘制下拉控件中的item内容
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cboxProgram_DrawItem(object sender, DrawItemEventArgs e)
        {

            // Index -1 arrives when there is no item to draw.
            if (e.Index == -1)
                return;
            MyItem mi = (MyItem)cboxProgram.Items[e.Index];
            Icon icoImg = mi.Ico;
            Image deleteImg = null;
            if (mi.ImgA != null)
                deleteImg = mi.ImgA;
            //建立几个绘制位置，以便计算之用            
            int icoWideth = cboxProgram.Width / 14;      //Icon绘制尺寸
            // Sizes follow the combobox width. At the designer width of 232, the icon is 232 / 14
            // = 16 px and the delete image 232 / 20 = 11 px, placed at x = 232 - 11 - 5 = 216.
            int deleteWideth = cboxProgram.Width / 20;//删除按钮绘制尺寸
            Rectangle icoRect = new Rectangle(10, e.Bounds.Y + 3, icoWideth, icoWideth);
            // cboxProgram_DropDownClosed repeats this x range to detect a click on the delete
            // image, so both must change together.
            Rectangle delRect = new Rectangle(cboxProgram.Width - deleteWideth - 5, e.Bounds.Y + 10, deleteWideth, deleteWideth);
            // Text starts 2 px right of the icon, e.g. at x = 10 + 16 + 2 = 28.
            Rectangle r = new Rectangle(icoRect.Right + 2, icoRect.Y - 2, e.Bounds.Width - icoRect.Width, e.Bounds.Height - 2);
            string txt = cboxProgram.Items[e.Index].ToString();

            StringFormat sf = new StringFormat();
            sf.LineAlignment = StringAlignment.Near;
            // Only the highlighted row gets the translucent fill and the delete image; other rows
            // are painted white.
            if ((e.State & DrawItemState.Selected) != 0)
            {
                Brush br = new SolidBrush(Color.FromArgb(50, Color.Gainsboro));//选中颜色
                Rectangle bodyRect = new Rectangle(3, e.Bounds.Y + 1, e.Bounds.Width - 5, e.Bounds.Height - 2);
                e.Graphics.FillRectangle(br, bodyRect);
                if (deleteImg != null)
                    e.Graphics.DrawImage(deleteImg, delRect);
            }
            else
            {
                SolidBrush brush = new SolidBrush(Color.FromArgb(255, Color.White));//白色
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            if (icoImg != null)
                e.Graphics.DrawIcon(icoImg, icoRect);


            e.Graphics.DrawString(txt, new System.Drawing.Font("微软雅黑", 11), Brushes.Black, r, sf);
        }

        /// <summary>
        /// 当下拉选择app 改变时做的事情
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cboxProgram_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 1 is the pick-a-program entry. It opens the modal process picker before the
            // selection is applied.
            if (cboxProgram.SelectedIndex == 1)
            {
                try
                {
                    getProcessName();
                }
                catch (System.Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
            // SelectedIndex is read again after the dialog returns, so a reselection made while it
            // was open is the one applied.
            selectApp(sender, cboxProgram.SelectedIndex);
        }

        private void selectApp(object o, int index)
        {
            // Selecting the same index again is ignored, so the config is pushed only on a real
            // change.
            if (index != curSelectedIndex)
            {
                // Programs (index 2 and up) apply slot index - 1. Index 0, index 1 and -1 all
                // apply the default slot 0.
                if (index > 1)
                {
                    if (curSelectedIndex != index) new TabletConfigUtils().SetConfig(TabletConfigUtils.config, index - 1);
                }
                else
                {
                    new TabletConfigUtils().SetConfig(TabletConfigUtils.config, 0);
                }
                // Other views are signalled to reload: the refresh flags change, and message 1108
                // goes to the window titled Utils.FormTitle().
                FormHotKey.IsRefresh = !FormHotKey.IsRefresh;
                HNStruct.isFormTbletPenRefresh = true;
                PeldaliaDriverDLL.SendMeaasge(PeldaliaDriverDLL.FindWindow(null, TelmeLor.utils.Utils.FormTitle()), 1108, 0, IntPtr.Zero);
                // Recorded only after the config has been applied.
                curSelectedIndex = index;
            }
        }

        /// <summary>
        /// 获取游戏名
        /// </summary>
        private void getProcessName()
        {
            // ShowDialog blocks until the picker is closed.
            TelmeLor.Forms.FormProcess fp = new TelmeLor.Forms.FormProcess();
            fp.ShowDialog();
        }


        private void cboxProgram_DropDownClosed(object sender, EventArgs e)
        {
            // The mouse position is read when the list closes and made relative to the combobox,
            // so a click on a list row has Y beyond the closed box.
            Point mousePos = cboxProgram.PointToClient(System.Windows.Forms.Control.MousePosition);

            Point foColPos = new Point(220, 40);
            int deleteWideth = cboxProgram.Width / 20;//Icon绘制尺寸

            // Hit test: x must lie strictly between Width - deleteWideth - 5 and Width - 5, the
            // delete image's span (216 to 227 at width 232). y must be below 40, inside the
            // dropped list, and the entry must be a program.
            int isWideth = cboxProgram.Width - deleteWideth - 5;

            int ieWideth = cboxProgram.Width - deleteWideth - 5 + deleteWideth;

            //判断下拉选项按下的位置是否为删除键
            if ((mousePos.X > isWideth && mousePos.X < ieWideth) && mousePos.Y > foColPos.Y && cboxProgram.SelectedIndex > 1)
            {
                int index = cboxProgram.SelectedIndex;
                // deleteApp runs before RemoveAt because copyConfig counts slots from the list as
                // it was before the removal.
                deleteApp(index);
                cboxProgram.Items.RemoveAt(index);
                // Selecting index 0 applies the default slot through selectApp.
                cboxProgram.SelectedIndex = 0;

                // When the last program is gone the static values are cleared, so picking the same
                // program again counts as a change and adds it.
                if (cboxProgram.Items.Count == primrayCount)
                {
                    FileName = "";
                    FilePath = "";
                }
            }
        }


        private void checkProcess_CheckedChanged(object sender, EventArgs e)
        {

            // The list is usable only while per-program keys are on. The state is mirrored to
            // HNStruct and stored in SettingsUtil.
            if (checkProcess.Checked)
            {
                cboxProgram.Enabled = true;
            }
            else
            {
                cboxProgram.Enabled = false;
            }
            HNStruct.isProgramChecked = this.checkProcess.Checked;
            SettingsUtil.ShowSettingsItmsAllApp = checkProcess.Checked;
        }

        private void checkOSD_CheckedChanged(object sender, EventArgs e)
        {
            // Same pattern for OSD: the button follows the box, and the state is mirrored and
            // stored.
            if (checkOSD.Checked)
            {
                buttonOSD.Enabled = true;
            }
            else
            {
                buttonOSD.Enabled = false;
            }

            HNStruct.isOSDChecked = this.checkOSD.Checked;
            SettingsUtil.ShowSettingsItmsOSD = checkOSD.Checked;
        }

        private void buttonOSD_Click(object sender, EventArgs e)
        {
            // Launches DisplaySettings\DisplaySettings.exe from the application folder;
            // Process.Start throws if it cannot start it.
            Process.Start(Path.Combine(Application.StartupPath, "DisplaySettings", "DisplaySettings.exe"));
        }

		private void buttonEdit_Click(object sender, EventArgs e)
		{
			// Brings the window titled Utils.FormTitle() to the front. 1 is the Win32
			// SW_SHOWNORMAL show command.
			IntPtr hd = PeldaliaDriverDLL.FindWindow(null, utils.Utils.FormTitle());
			PeldaliaDriverDLL.ShowWindow(hd, 1);
			PeldaliaDriverDLL.SetForegroundWindow(hd);
		}
		/// <summary>
		/// Activates the first MDI child whose title matches and returns true; returns false when
		/// none does.
		/// </summary>
		private bool checkFormMtux(string titleText)
        {
            for (int i = 0; i < MdiChildren.Length; i++)
            {
                if (MdiChildren[i].Text == titleText)
                {
                    MdiChildren[i].Activate();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Designer layout. checkAutorun has AutoCheck off, so its Click handler decides the
        /// checked state.
        /// </summary>
        private void InitializeComponent()
        {
            this.checkAutorun = new System.Windows.Forms.CheckBox();
            this.cboxProgram = new System.Windows.Forms.ComboBox();
            this.checkProcess = new System.Windows.Forms.CheckBox();
            this.checkOSD = new System.Windows.Forms.CheckBox();
            this.buttonOSD = new System.Windows.Forms.Button();
            this.buttonEdit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // checkAutorun
            // 
            this.checkAutorun.AutoCheck = false;
            this.checkAutorun.AutoSize = true;
            this.checkAutorun.Location = new System.Drawing.Point(25, 22);
            this.checkAutorun.Name = "checkAutorun";
            this.checkAutorun.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkAutorun.Size = new System.Drawing.Size(99, 21);
            this.checkAutorun.TabIndex = 0;
            this.checkAutorun.Text = "开机自动运行";
            this.checkAutorun.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.checkAutorun.UseVisualStyleBackColor = true;
            this.checkAutorun.Click += new System.EventHandler(this.checkAutorun_Click);
            // 
            // cboxProgram
            // 
            this.cboxProgram.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.cboxProgram.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.cboxProgram.FormattingEnabled = true;
            this.cboxProgram.IntegralHeight = false;
            this.cboxProgram.ItemHeight = 17;
            this.cboxProgram.Location = new System.Drawing.Point(48, 88);
            this.cboxProgram.MaxDropDownItems = 20;
            this.cboxProgram.MaxLength = 20;
            this.cboxProgram.Name = "cboxProgram";
            this.cboxProgram.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.cboxProgram.Size = new System.Drawing.Size(232, 25);
            this.cboxProgram.TabIndex = 1;
            this.cboxProgram.SelectedIndexChanged += new System.EventHandler(this.cboxProgram_SelectedIndexChanged);
            this.cboxProgram.DropDownClosed += new System.EventHandler(this.cboxProgram_DropDownClosed);
            // 
            // checkProcess
            // 
            this.checkProcess.AutoSize = true;
            this.checkProcess.Location = new System.Drawing.Point(25, 61);
            this.checkProcess.Name = "checkProcess";
            this.checkProcess.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkProcess.Size = new System.Drawing.Size(147, 21);
            this.checkProcess.TabIndex = 3;
            this.checkProcess.Text = "设置指定程序的快捷键";
            this.checkProcess.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            this.checkProcess.UseVisualStyleBackColor = true;
            this.checkProcess.CheckedChanged += new System.EventHandler(this.checkProcess_CheckedChanged);
            // 
            // checkOSD
            // 
            this.checkOSD.AutoSize = true;
            this.checkOSD.Location = new System.Drawing.Point(25, 136);
            this.checkOSD.Name = "checkOSD";
            this.checkOSD.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.checkOSD.Size = new System.Drawing.Size(77, 21);
            this.checkOSD.TabIndex = 4;
            this.checkOSD.Text = "OSD调节";
            this.checkOSD.UseVisualStyleBackColor = true;
            this.checkOSD.CheckedChanged += new System.EventHandler(this.checkOSD_CheckedChanged);
            // 
            // buttonOSD
            // 
            this.buttonOSD.Location = new System.Drawing.Point(48, 163);
            this.buttonOSD.Name = "buttonOSD";
            this.buttonOSD.Size = new System.Drawing.Size(75, 23);
            this.buttonOSD.TabIndex = 5;
            this.buttonOSD.Text = "启动OSD";
            this.buttonOSD.UseVisualStyleBackColor = true;
            this.buttonOSD.Click += new System.EventHandler(this.buttonOSD_Click);
            // 
            // buttonEdit
            // 
            this.buttonEdit.Location = new System.Drawing.Point(317, 90);
            this.buttonEdit.Name = "buttonEdit";
            this.buttonEdit.Size = new System.Drawing.Size(75, 23);
            this.buttonEdit.TabIndex = 6;
            this.buttonEdit.Text = "开始编辑";
            this.buttonEdit.UseVisualStyleBackColor = true;
            this.buttonEdit.Click += new System.EventHandler(this.buttonEdit_Click);
            // 
            // FormCommonSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(400, 347);
            this.ControlBox = false;
            this.Controls.Add(this.buttonEdit);
            this.Controls.Add(this.buttonOSD);
            this.Controls.Add(this.checkOSD);
            this.Controls.Add(this.checkProcess);
            this.Controls.Add(this.cboxProgram);
            this.Controls.Add(this.checkAutorun);
            this.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormCommonSettings";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "FormCommonSettings";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
	}
}
