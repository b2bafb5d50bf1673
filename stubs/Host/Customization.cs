// Stand-in for the CAD host's menu customization API (Autodesk.AutoCAD.Customization). A menu file is, for this
// stand-in, JSON of its menu group: macro groups with macros, toolbars with buttons, ribbon tabs and panels.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Autodesk.AutoCAD.Customization
{
    public class CustomizationElement
    {
        [JsonIgnore] public bool IsModified { get; private set; }
        public void SetIsModified() { IsModified = true; }
    }

    public class ToolTip { public string BasicContent { get; set; } }

    public class MacroItem
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public ToolTip ToolTip { get; set; } = new ToolTip();
        public string SmallImage { get; set; }
        public string LargeImage { get; set; }
    }

    public class MenuMacro : CustomizationElement
    {
        public string ElementID { get; set; }
        public List<MacroItem> Macros { get; set; } = new List<MacroItem>();
    }

    public class MacroGroup
    {
        public string Name { get; set; }
        public List<MenuMacro> MenuMacros { get; set; } = new List<MenuMacro>();
    }

    public class ToolbarItemBase { }
    public class ToolbarButton : ToolbarItemBase
    {
        public string Name { get; set; }
        public string MacroID { get; set; }
    }

    public class Toolbar
    {
        public string Name { get; set; }
        public List<ToolbarButton> ToolbarItems { get; set; } = new List<ToolbarButton>();
    }

    public class RibbonItem { public string Text { get; set; } }
    public class MenuMacroReference { public string ElementID { get; set; } }
    public class RibbonCommandButton : RibbonItem
    {
        public string TooltipTitle { get; set; }
        public MenuMacroReference MenuMacroReference { get; set; } = new MenuMacroReference();
    }

    public class RibbonItemCollection : List<RibbonCommandButton>
    {
        /// <summary>
        /// This stub's collection holds only command buttons, so removing a row or any other kind
        /// of ribbon item finds nothing and returns false; the host's collection holds ribbon items
        /// of every kind.
        /// </summary>
        public bool Remove(RibbonItem item) => base.Remove(item as RibbonCommandButton);
    }

    public class RibbonRow : RibbonItem { public RibbonItemCollection Items { get; set; } = new RibbonItemCollection(); }
    public class RibbonPanelSource : RibbonItem { public List<RibbonRow> Items { get; set; } = new List<RibbonRow>(); }
    public class RibbonTabSource : RibbonItem
    {
        public string Name { get; set; }
        public List<string> Aliases { get; set; } = new List<string>();
    }

    public class RibbonRoot
    {
        public List<RibbonTabSource> RibbonTabSources { get; set; } = new List<RibbonTabSource>();
        public List<RibbonPanelSource> RibbonPanelSources { get; set; } = new List<RibbonPanelSource>();
    }

    public class MenuGroup : CustomizationElement
    {
        public enum ItemsCollection { ButtonMacro, Workspaces, MacroGroup, Toolbars, PartialMenu, IsLockedExpert, RibbonRoot, QuickAccessToolbar, PartialCuiFile }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public List<MacroGroup> MacroGroups { get; set; } = new List<MacroGroup>();
        public List<Toolbar> Toolbars { get; set; } = new List<Toolbar>();
        public RibbonRoot RibbonRoot { get; set; } = new RibbonRoot();
        public void SetModifiedItems(ItemsCollection items) => SetIsModified();
    }

    public class CustomizationSection
    {
        readonly string path;
        public MenuGroup MenuGroup { get; private set; }
        public CustomizationSection(string path)
        {
            this.path = path;
            MenuGroup = JsonConvert.DeserializeObject<MenuGroup>(File.ReadAllText(path));
        }
        public bool IsModified => MenuGroup.IsModified;
        /// <summary>
        /// Save here always writes the menu group as indented JSON and returns true; the host's
        /// section writes its own customization file format instead.
        /// </summary>
        public bool Save() { File.WriteAllText(path, JsonConvert.SerializeObject(MenuGroup, Formatting.Indented)); return true; }
        internal static CustomizationSection Read(string path) { try { return new CustomizationSection(path); } catch { return null; } }
    }
}
