using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Interop;
using SolveRia_Common_CS;
using System.Windows;
using MessageBox = System.Windows.Forms.MessageBox;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using System.Data;
using System.Text;

namespace acad_bimtools
{
    // The initialization interface members
    public class App : IExtensionApplication
    {
        public static string pluginName = "SolveRia Tools";
        public static string roomLevel = "1";
        public static string UpdateZipFile { get; set; }

        private String kEndTag = "; END OF SolveRia localized aliases -- DO NOT EDIT";

        private String kStartTag = "\n; SolveRia localized aliases  -- DO NOT EDIT";
        public static App mainApp;
        public static string lang;
        public static string autoCADVersion;
        public static string autoCADBuild;
        public static string autoCADRelease;
        private string _supportPath = "";

        public static string userHash;
        public static System.Windows.Forms.Control syncCtrl;
        internal static acad_bimtools.Common.AutoCADAddon addon;

        private void SetLanguageBrand()
        {
            Config config = new Config();
            lang = config.GetProperty("lang");

            if (lang == "")
                lang = "cs";
        }

        private string RemoveStringDiacritics(string str)
        {
            string sRes = "";
            foreach (char ch in str)
            {
                if (ch == ' ' || (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'z'))
                {
                    sRes += ch.ToString();
                    continue;
                }
                sRes += "U";
                sRes += "x";
                int nCh = (int)(ch);
                sRes += nCh.ToString();
            }

            return sRes;
        }

        private string GetAsciiUserName()
        {
            string user = RemoveStringDiacritics(System.Environment.UserName);
            return user;
        }

        void IExtensionApplication.Initialize()
        {
            mainApp = this;
            autoCADVersion = Application.Version.Major + "." + Application.Version.Minor;
            autoCADBuild = Application.Version.Build + "";
            autoCADRelease = Application.Version + "";
            AcadApplication acad = (AcadApplication)Application.AcadApplication;
            _supportPath = acad.Preferences.Files.SupportPath;


            string program = "AutoCAD";
            string path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "/" + @"SolveRia" + "/" + program + "/" + GetAsciiUserName() + "/" + "config.ini";

            addon = new acad_bimtools.Common.AutoCADAddon(path);


            SetLanguageBrand();



            addon.Init("");

            syncCtrl = new System.Windows.Forms.Control();
            syncCtrl.CreateControl();

            LoadLocalizedCommands(_supportPath);
            userHash = GetUserHash();

            DeleteUpdateFiles();

            LoadAcadIcons();

            

            Application.DocumentManager.DocumentActivated += (s, e) =>
            {
                addon.ProjectOpened();
            };
        }

        private void DeleteUpdateFiles()
        {
            string dllDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            string updateDirToDelete = dllDirectory + Path.AltDirectorySeparatorChar + "update";

            if (Directory.Exists(updateDirToDelete))
            {
                Directory.Delete(updateDirToDelete, true);
            }
        }

        private void LoadLocalizedCommands(string supportPath)
        {
            WriteAliasesInPGPFile(supportPath);
        }

        internal void ReloadLocalization()
        {
            WriteAliasesInPGPFile(_supportPath);
        }

        private void WriteAliasesInPGPFile(string supportPath)
        {
            //Fixes MDI AutoCAD not loading PGP Aliases correctly
            //Since PGP files both reside in ACAD.EXE.PATH and the Support File Search Path. 
            //Ref: https://forums.autodesk.com/t5/customization-and-developers-forum/pgp-not-loading-completely/td-p/4123921

            String[] paths = supportPath.Split(new Char[] { ';' });

            foreach (String directory in paths)
            {
                var fileName = GetPGPAliasesFileName();
                var filePath = directory + System.IO.Path.DirectorySeparatorChar + fileName;

                if (File.Exists(filePath))
                {
                    ChangeAliasesInPGPFile(filePath);
                    break;
                }
            }
        }

        System.Text.Encoding GetEncoding(String pth)
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding(1252, System.Text.EncoderFallback.ReplacementFallback, System.Text.DecoderFallback.ReplacementFallback);
            using (StreamReader streamReader = new StreamReader(pth, encoding))
            {
                string line = streamReader.ReadLine();
                if (!line.Contains("cpg1252"))
                {
                    if (line.Contains("\\pca"))
                        encoding = System.Text.Encoding.GetEncoding(850, System.Text.EncoderFallback.ReplacementFallback, System.Text.DecoderFallback.ReplacementFallback);
                    else if (line.Contains("\\pc"))
                        encoding = System.Text.Encoding.GetEncoding(437, System.Text.EncoderFallback.ReplacementFallback, System.Text.DecoderFallback.ReplacementFallback);
                    else
                        encoding = System.Text.Encoding.GetEncoding("ISO-8859-1", System.Text.EncoderFallback.ReplacementFallback, System.Text.DecoderFallback.ReplacementFallback);
                }
            }
            return encoding;
        }

        private void ChangeAliasesInPGPFile(string pth)
        {
            try
            {
                if (File.Exists(pth))
                {
                    var fileBytes = File.ReadAllBytes(pth);
                    var filteredbytes = RemoveOldPartAliasesByte(fileBytes);

                    string line = kStartTag + System.Environment.NewLine;

                    line = AddNewAliases(line);

                    line = line + (kEndTag) + System.Environment.NewLine;

                    var enc = new System.Text.ASCIIEncoding();
                    var bytes = enc.GetBytes(line);

                    var firstLen = filteredbytes.Length;

                    System.Array.Resize<byte>(ref filteredbytes, filteredbytes.Length + bytes.Length - 1);

                    System.Array.Copy(bytes, 0, filteredbytes, firstLen - 1, bytes.Length);

                    File.WriteAllBytes(pth, filteredbytes);
                }
            }
            catch (System.Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + pth + ": " + ex.Message);
            }
        }

        public static IEnumerable<Int32> PatternAt(Byte[] source, Byte[] pattern)
        {
            for (int i = 0; i < source.Length; i++)
            {
                if (source.Skip(i).Take(pattern.Length).SequenceEqual(pattern))
                {
                    yield return i;
                }
            }
        }

        private byte[] RemoveOldPartAliasesByte(byte[] fileBytes)
        {
            var newArray = new byte[fileBytes.Length];

            var startBytes = System.Text.Encoding.ASCII.GetBytes(kStartTag);
            var endBytes = System.Text.Encoding.ASCII.GetBytes(kEndTag);

            var startIndexes = PatternAt(fileBytes, startBytes);
            var endIndexes = PatternAt(fileBytes, endBytes);

            if (startIndexes.Count() > 0 && endIndexes.Count() > 0)
            {
                var startIndex = startIndexes.ElementAt(0);
                var endIndex = endIndexes.ElementAt(0);

                System.Array.Copy(fileBytes, 0, newArray, 0, startIndex);

                System.Array.Copy(fileBytes, endIndex + endBytes.Length, newArray, startIndex, (fileBytes.Length - endIndex) - endBytes.Length);

                System.Array.Resize<byte>(ref newArray, startIndex + (fileBytes.Length - endIndex) - endBytes.Length);

                return newArray;

            }
            else
            {
                return fileBytes;
            }
        }

        private string AddNewAliases(string txt)
        {
            if (LocalizationManager.GetLang().iShortCode == "cs")
            {
                txt += AddAlias(true, "KATASTR", "BTCADASTRE");
                txt += AddAlias(true, "DETAILY", "BTDETAILS");
                txt += AddAlias(true, "SENDVICE", "BTSANDWICHES");
                txt += AddAlias(true, "RAZITKO", "BTELECTRONICSIGNATURE");
                txt += AddAlias(true, "PARCELA", "BTPARCEL");
                txt += AddAlias(true, "MISTNOST", "BTROOMTAG");
                txt += AddAlias(true, "TABMISTNOST", "BTTABROOM");
            }
            else
            {
                txt += AddAlias(true, "CADASTRE", "BTCADASTRE");
                txt += AddAlias(true, "DETAILS", "BTDETAILS");
                txt += AddAlias(true, "SANDWICHES", "BTSANDWICHES");
            }

            return txt;
        }

        private string RemoveOldPartAliases(string txt)
        {
            if (txt.Contains(kStartTag))
            {
                int i = txt.LastIndexOf(kStartTag);
                int j = txt.LastIndexOf(kEndTag);
                txt = txt.Remove(i, j - i + kEndTag.Length + 2);
            }
            return txt;
        }

        private string AddAlias(bool hascommand, string commandAlias, string commandOriginal)
        {
            if (hascommand)
            {
                return commandAlias + ",            *" + commandOriginal + Environment.NewLine;
            }
            else

                return "";
        }

        private string GetPGPAliasesFileName()
        {
            return "acad.pgp";
        }

        private void LoadLocalizedCommandsFromDLL()
        {
            //Localized commands


            string locccc = System.IO.Path.GetFullPath(@"c:\ProgramData\Autodesk\ApplicationPlugins\solveria-acad-tools.bundle\Contents\Appx64\locccc-bimtools-2020x64");

            string path = locccc + LocalizationManager.GetLang().iShortCode + ".dll";

            if (File.Exists(path))
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.LoadFrom(path);

                try
                {
                    System.Type type = assembly.GetType("acad_bimtools.MainCommands");

                    System.Reflection.MethodInfo method = type.GetMethod("MyMethod",
                       new System.Type[] { typeof(byte[]), typeof(int) });

                    if (method == null)
                    {

                    }

                    object obj = Activator.CreateInstance(type);

                    var v = (MainCommands)obj;
                }

                catch (System.Exception ex)
                {
                    Document acDoc = Application.DocumentManager.MdiActiveDocument;
                    acDoc.Editor.WriteMessage(ex.ToString());
                }
            }
        }

        void IExtensionApplication.Terminate()
        {
            addon.CloseCefWindow();
            ((HTTPServer)addon).Dispose();
        }

        //Get unique id for AutoCad user
        private string GetUserHash()
        {
            using (System.Management.ManagementClass mc = new System.Management.ManagementClass("win32_processor"))
            {
                System.Management.ManagementObjectCollection moc = mc.GetInstances();
                string processorId = string.Empty;
                string baseBoardSerial = string.Empty;
                try
                {
                    foreach (System.Management.ManagementObject mo in moc)
                    {
                        processorId = mo.Properties["processorID"].Value.ToString();
                    }
                }
                catch
                { }

                //pc info

                System.Management.ManagementObjectSearcher mos = new System.Management.ManagementObjectSearcher("Select * From Win32_BaseBoard");

                try
                {
                    foreach (System.Management.ManagementObject mo in mos.Get())
                    {
                        baseBoardSerial = mo["SerialNumber"].ToString();
                    }
                }
                catch
                {
                }

                string strHardwareComponentsWMI = baseBoardSerial + processorId;

                if (!string.IsNullOrEmpty(strHardwareComponentsWMI))
                {

                    using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
                    {
                        byte[] hashbytes = md5.ComputeHash(System.Text.Encoding.Unicode.GetBytes(strHardwareComponentsWMI));
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();
                        for (int n = 0; n < hashbytes.Length; n++)
                        {
                            sb.Append(hashbytes[n].ToString("x2"));
                        }
                        return sb.ToString();
                    }
                }
                else
                {
                    return string.Empty; //if CPU and PC info is not acceible
                }
            }
        }


        static Random random = new Random();

        private void LoadAcadIcons()
        {
            string btnCadasterCatalogue = LocalizationManager.GetString("BtnCatastreCatalogue");
            string btnCadasterCatalogueToolTip = LocalizationManager.GetString("BtnCatastreTooltip");
            string btnSandwichCatalogue = LocalizationManager.GetString("BtnSandwichCatalogue");
            string btnSandwichCatalogueToolTip = LocalizationManager.GetString("BtnSandwichTooltip");
            string btnDetailCatalogue = LocalizationManager.GetString("BtnDetailCatalogue");
            string btnDetailCatalogueToolTip = LocalizationManager.GetString("BtnDetailTooltip");
            string btnRoomTag = LocalizationManager.GetString("BtnRoomTag");
            string btnRoomTagToolTip = LocalizationManager.GetString("BtnRoomTagTooltip");
            string btnRoomTable = LocalizationManager.GetString("BtnRoomTable");
            string btnRoomTableToolTip = LocalizationManager.GetString("BtnRoomTableTooltip");
            string btnSettings = LocalizationManager.GetString("BtnSettings");
            string btnSettingsToolTip = LocalizationManager.GetString("BtnSettingsTooltip");
            string btnElectronicSignature = LocalizationManager.GetString("STR_MENU_SIGNING");
            string btnElectronicSignatureToolTip = LocalizationManager.GetString("STR_MENU_SIGNING_TOOLTIP");
            string btnSettingsLocal = LocalizationManager.GetString("BtnSettingsLocal");
            string btnSettingsLocalToolTip = LocalizationManager.GetString("BtnSettingsLocalTooltip");



            string panelOnlineTools = LocalizationManager.GetString("PanelOnlineTools");
            string panelLocalTools = LocalizationManager.GetString("PanelProjectTools");

            string menuFile = "SolveRia Tools_menu.cuix";


            string fileResourcesPath = Settings.Instance.ResourcesDir + menuFile;

            try
            {
                AcadApplication acApp = (AcadApplication)Application.AcadApplication;

                bool alreadyLoaded = false;
                bool forceReload = false;

                AcadMenuGroups mnuGroupsMenu;
                mnuGroupsMenu = acApp.MenuGroups;

                Application.UnloadPartialMenu(fileResourcesPath);

                foreach (AcadMenuGroup mnuGroup in mnuGroupsMenu)
                {
                    if (mnuGroup.Type == Autodesk.AutoCAD.Interop.Common.AcMenuGroupType.acPartialMenuGroup)
                    {
                        string curName = GetMenuGroupName().ToUpper();
                        if (curName.Length > 5)
                        {
                            curName = curName.Substring(0, 5);
                        }

                        if (mnuGroup.Name.StartsWith(curName) || mnuGroup.Name == "BT_TOOLS")
                        {
                            if (mnuGroup.Name != GetMenuGroupName() || !File.Exists(fileResourcesPath))
                            {
                                forceReload = true;
                                Application.UnloadPartialMenu(mnuGroup.MenuFileName);
                            }
                            if (mnuGroup.Name != GetMenuGroupName() || forceReload /*it might also be that the path changed. Force a reload.*/)
                            {
                                try
                                {
                                    mnuGroup.Unload();
                                    Application.UnloadPartialMenu(mnuGroup.MenuFileName);
                                }

                                catch
                                {
                                }
                            }
                        }
                        if (!forceReload && mnuGroup.Name == GetMenuGroupName().ToUpper())
                        {
                            alreadyLoaded = true;
                        }
                    }
                }

                if (!alreadyLoaded)
                {
                    try
                    {
                        //Simply copy it to where we're going... force is set to true.
                        File.Copy(Settings.Instance.ResourcesDir + "btmenu", fileResourcesPath, true);
                    }
                    catch (System.Exception e)
                    {
                        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + e.Message);
                    }

                    #region MENU_LANG

                    CustomizationSection cs = new CustomizationSection(fileResourcesPath);

                    string replaceDisplayNameToolbTab = cs.MenuGroup.RibbonRoot.RibbonTabSources[0].Text;
                    string replaceName = cs.MenuGroup.Name;

                    cs.MenuGroup.Name = GetMenuGroupName();
                    cs.MenuGroup.DisplayName = GetMenuGroupName();

                    cs.MenuGroup.SetIsModified();

                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.ButtonMacro);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.Workspaces);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.MacroGroup);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.Toolbars);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.PartialMenu);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.IsLockedExpert);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.RibbonRoot);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.QuickAccessToolbar);
                    cs.MenuGroup.SetModifiedItems(MenuGroup.ItemsCollection.PartialCuiFile);

                    int index_ = 0;

                    bool isCZ = lang == "cs";

                    cs.MenuGroup.MacroGroups[0].Name = GetMenuGroupName() + "_group";

                    string guid_Cadastre = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_Sandwich = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_info_o_parcele = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_detail = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_settings = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_roomtag = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_roomtable = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_settingslocal = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);
                    string guid_electronicsignature = "MMU_" + GetRandomUID(3) + "_" + GetRandomUID(5);

                    List<ToolbarButton> toolbarButtons = new List<ToolbarButton>();

                    foreach (ToolbarItemBase itemBase in cs.MenuGroup.Toolbars[0].ToolbarItems)
                    {
                        ToolbarButton button = itemBase as ToolbarButton;

                        if (button.Name == "Cadastral Maps")
                        {
                            button.Name = btnCadasterCatalogue;
                        }
                        else if (button.Name == "Building Constructions")
                        {
                            button.Name = btnSandwichCatalogue;
                        }
                        else if (button.Name == "Info o parcele")
                        {
                            if (!isCZ)
                            {
                                toolbarButtons.Add(button);
                            }
                        }
                        else if (button.Name == "Construction Details")
                        {
                            button.Name = btnDetailCatalogue;
                        }
                        else if (button.Name == "Room Tag")
                        {
                            button.Name = btnRoomTag;
                        }
                        else if (button.Name == "Room Table")
                        {
                            button.Name = btnRoomTable;
                        }
                        else if (button.Name == "Local Settings")
                        {
                            button.Name = btnSettingsLocal;
                        }

                        else if (button.Name == "Server Settings")
                        {
                            button.Name = btnSettings;
                        }
                        else if (button.Name == "Electronic signature")
                        {
                            button.Name = btnElectronicSignature;
                        }
                    }

                    foreach (ToolbarButton toolbarButton in toolbarButtons)
                    {
                        cs.MenuGroup.Toolbars[0].ToolbarItems.Remove(toolbarButton);
                    }



                    List<MenuMacro> menuToRemove = new List<MenuMacro>();

                    foreach (MenuMacro macro in cs.MenuGroup.MacroGroups[0].MenuMacros)
                    {
                        if (macro.Macros[0].Name == "Cadastral Maps")
                        {
                            macro.Macros[0].Command = "^C^C_BTCADASTRE";
                            macro.ElementID = guid_Cadastre;
                            macro.Macros[0].ToolTip.BasicContent = btnCadasterCatalogueToolTip;
                        }
                        else if (macro.Macros[0].Name == "Building Constructions")
                        {
                            macro.Macros[0].Command = "^C^C_BTSANDWICHES";
                            macro.ElementID = guid_Sandwich;
                            macro.Macros[0].ToolTip.BasicContent = btnSandwichCatalogueToolTip;
                        }
                        else if (macro.Macros[0].Name == "Parcel Info")
                        {
                            macro.Macros[0].Command = "^C^C_BTPARCEL";
                            macro.ElementID = guid_info_o_parcele;

                            //Remove parcel for now
                            if (!isCZ)
                            {
                                menuToRemove.Add(macro);
                            }
                        }
                        else if (macro.Macros[0].Name == "Construction Details")
                        {
                            macro.Macros[0].Command = "^C^C_BTDETAILS";
                            macro.ElementID = guid_detail;
                            macro.Macros[0].ToolTip.BasicContent = btnDetailCatalogueToolTip;
                        }
                        else if (macro.Macros[0].Name == "SettingsServer")
                        {
                            macro.Macros[0].Command = "^C^C_BTSETTINGS";
                            macro.ElementID = guid_settings;
                            macro.Macros[0].ToolTip.BasicContent = btnSettingsToolTip;
                        }
                        else if (macro.Macros[0].Name == "Room Tag")
                        {
                            macro.Macros[0].Command = "^C^C_BTROOMTAG";
                            macro.ElementID = guid_roomtag;
                            macro.Macros[0].ToolTip.BasicContent = btnRoomTagToolTip;
                        }
                        else if (macro.Macros[0].Name == "Room Table")
                        {
                            macro.Macros[0].Command = "^C^C_BTTABROOM";
                            macro.ElementID = guid_roomtable;
                            macro.Macros[0].ToolTip.BasicContent = btnRoomTableToolTip;
                        }
                        else if (macro.Macros[0].Name == "SettingsLocal")
                        {
                            macro.Macros[0].Command = "^C^C_BTSETTINGS_LOCAL";
                            macro.ElementID = guid_settingslocal;
                            macro.Macros[0].ToolTip.BasicContent = btnSettingsLocalToolTip;
                        }
                        else if (macro.Macros[0].Name == "Electronic Signature")
                        {
                            macro.Macros[0].Command = "^C^C_BTELECTRONICSIGNATURE";
                            macro.ElementID = guid_electronicsignature;
                            macro.Macros[0].ToolTip.BasicContent = btnElectronicSignatureToolTip;
                        }

                        macro.Macros[0].SmallImage = getBrandedImageString(macro.Macros[0].SmallImage);
                        macro.Macros[0].LargeImage = getBrandedImageString(macro.Macros[0].LargeImage);
                    }

                    foreach (MenuMacro macro in menuToRemove)
                    {
                        cs.MenuGroup.MacroGroups[0].MenuMacros.Remove(macro);
                    }

                    cs.MenuGroup.RibbonRoot.RibbonTabSources[0].Name = GetMenuGroupName();
                    cs.MenuGroup.RibbonRoot.RibbonTabSources[0].Text = "SolveRia Tools";
                    cs.MenuGroup.RibbonRoot.RibbonTabSources[0].Aliases[0] = GetMenuGroupName();

                    List<RibbonItem> ribbonsToRemove = new List<RibbonItem>();

                    foreach (RibbonPanelSource ribbon in cs.MenuGroup.RibbonRoot.RibbonPanelSources)
                    {
                        index_++;

                        foreach (RibbonItem ribItem in ribbon.Items)
                        {
                            if (ribItem is RibbonRow)
                            {
                                RibbonRow row = ribItem as RibbonRow;

                                List<RibbonItem> ribsToRemove = new List<RibbonItem>();

                                foreach (RibbonItem rib in row.Items)
                                {
                                    RibbonCommandButton commandButton = rib as RibbonCommandButton;

                                    if (rib.Text == "Cadastral\rMaps")
                                    {
                                        commandButton.MenuMacroReference.ElementID = guid_Cadastre;
                                        commandButton.TooltipTitle = btnCadasterCatalogue;

                                        rib.Text = rib.Text.Replace("Cadastral\rMaps", btnCadasterCatalogue);
                                    }
                                    else if (rib.Text == "Parcel\rinfo")
                                    {
                                        if (!isCZ)
                                            ribsToRemove.Add(rib);
                                        else
                                            commandButton.MenuMacroReference.ElementID = guid_info_o_parcele;
                                    }
                                    else if (rib.Text == "Building\rConstructions")
                                    {
                                        commandButton.MenuMacroReference.ElementID = guid_Sandwich;
                                        commandButton.TooltipTitle = btnSandwichCatalogue;

                                        rib.Text = rib.Text.Replace("Building\rConstructions", btnSandwichCatalogue);

                                    }

                                    if (rib.Text == "Construction\rDetails")
                                    {
                                        commandButton.MenuMacroReference.ElementID = guid_detail;
                                        commandButton.TooltipTitle = btnDetailCatalogue;

                                        rib.Text = rib.Text.Replace("Construction\rDetails", btnDetailCatalogue);
                                    }
                                    else if (rib.Text == "SettingsServer")
                                    {

                                        commandButton.MenuMacroReference.ElementID = guid_settings;
                                        commandButton.TooltipTitle = btnSettings;
                                        rib.Text = rib.Text.Replace("SettingsServer", btnSettings);
                                    }
                                    else if (rib.Text == "Room\rTag")
                                    {
                                        commandButton.MenuMacroReference.ElementID = guid_roomtag;
                                        commandButton.TooltipTitle = btnRoomTag;

                                        rib.Text = rib.Text.Replace("Room\rTag", btnRoomTag);
                                    }
                                    else if (rib.Text == "Room\rTable")
                                    {
                                        commandButton.MenuMacroReference.ElementID = guid_roomtable;
                                        commandButton.TooltipTitle = btnRoomTable;

                                        rib.Text = rib.Text.Replace("Room\rTable", btnRoomTable);
                                    }
                                    else if (rib.Text == "SettingsLocal")
                                    {
                                        commandButton.MenuMacroReference.ElementID = guid_settingslocal;
                                        commandButton.TooltipTitle = btnSettingsLocal;

                                        rib.Text = rib.Text.Replace("SettingsLocal", btnSettingsLocal);
                                    }
                                    else if (rib.Text == "Electronic\rSignature")
                                    {
                                        commandButton.MenuMacroReference.ElementID = guid_electronicsignature;
                                        commandButton.TooltipTitle = btnElectronicSignature;

                                        rib.Text = rib.Text.Replace("Electronic\rSignature", btnElectronicSignature);
                                    }
                                    index_++;
                                }

                                foreach (RibbonItem rib in ribsToRemove)
                                {
                                    row.Items.Remove(rib);
                                }
                            }
                        }

                        if (ribbon.Text == "Online Tools")
                        {
                            ribbon.Text = ribbon.Text.Replace("Online Tools", panelOnlineTools);

                        }
                        else if (ribbon.Text == "Room")
                        {
                            ribbon.Text = ribbon.Text.Replace("Room", panelLocalTools);
                        }

                    }

                    foreach (RibbonPanelSource rib in ribbonsToRemove)
                    {
                        cs.MenuGroup.RibbonRoot.RibbonPanelSources.Remove(rib);
                    }

                    if (cs.IsModified)
                        cs.Save();

                    Application.LoadPartialMenu(fileResourcesPath);
                    #endregion
                }
            }
            catch (System.Exception e)
            {
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + e.Message);
            }
        }

        private string getShortBrandSuffix(string brand)
        {

            while (brand.Contains(" "))
            {
                brand = brand.Replace(' ', '_');
            }

            return brand.ToLower();
        }

        private string getBrandedImageString(string strImage)
        {
            return strImage;
        }

        //little bit of magic for random string used in GUID
        private string GetRandomUID(int digits)
        {
            byte[] bytes = new byte[digits / 2];
            random.NextBytes(bytes);
            string UID = string.Concat(bytes.Select(x => x.ToString("X2")).ToArray());
            if (digits % 2 == 0)
                return UID;
            return UID + random.Next(16).ToString("X");
        }

        //menu group should not contain spaces
        private string GetMenuGroupName()
        {

            string name = "SolveRia Tools_menu";

            while (name.Contains(" "))
            {
                name = name.Replace(" ", "_");
            }

            name += string.Format("_V2_{0}", lang);
            return name.ToUpper();
        }
    }
}
