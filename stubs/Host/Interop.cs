// Stand-in for the CAD host's COM interop (Autodesk.AutoCAD.Interop): preferences (support path) and the
// loaded partial menus as menu groups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.AutoCAD.Interop.Common
{
    public enum AcMenuGroupType { acBaseMenuGroup = 0, acPartialMenuGroup = 1 }
}

namespace Autodesk.AutoCAD.Interop
{
    public class AcadPreferencesFiles
    {
        /// <summary>The support path; starts as the runner's support folder (see the README).</summary>
        public string SupportPath { get; set; } = Environment.GetEnvironmentVariable("ACAD_SUPPORT") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "support");
        /// <summary>The file of that name in the first support-path folder that holds one, else null.</summary>
        internal string FindFile(string fileName) => SupportPath.Split(';').Select(d => Path.Combine(d, fileName)).FirstOrDefault(File.Exists);
    }

    public class AcadPreferences
    {
        public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles();
    }

    public class AcadMenuGroup
    {
        public string MenuFileName { get; internal set; }
        public string Name => Customization.CustomizationSection.Read(MenuFileName)?.MenuGroup.Name ?? "";
        public Common.AcMenuGroupType Type => Common.AcMenuGroupType.acPartialMenuGroup;
        public void Unload() => ApplicationServices.Application.UnloadPartialMenu(MenuFileName);
    }

    public class AcadMenuGroups : IEnumerable
    {
        public int Count => ApplicationServices.Application.LoadedMenus.Count;
        public IEnumerator GetEnumerator() => ApplicationServices.Application.LoadedMenus.ToList().Select(f => new AcadMenuGroup { MenuFileName = f }).GetEnumerator();
    }

    public class AcadApplication
    {
        public AcadPreferences Preferences { get; } = new AcadPreferences();
        public AcadMenuGroups MenuGroups { get; } = new AcadMenuGroups();
        public string Version => ApplicationServices.Application.Version.ToString();
        public void ZoomExtents() { }
    }
}
