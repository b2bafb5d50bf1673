// Stand-in for the CAD host program itself: a console runner. It loads the add-in DLL (acad_bimtools.dll beside
// it, or the path given as the first argument), creates its IExtensionApplication and calls Initialize, opens one
// empty drawing, finds the [CommandMethod] commands and runs each one typed at the "Command:" prompt, by its name
// or by its acad.pgp alias. Of the host's own commands it offers PLINE, LIST (what the drawing holds), MENUS (the
// loaded partial menus' buttons and macros), ZOOM (reports the extents) and QUIT (calls Terminate).
// Every answer is read from Editor.Input, so typed input can also be piped in from a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

public static class Runner
{
    static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Command class instances: as in the host, one per document and class.</summary>
    static readonly Dictionary<(Document, Type), object> instances = new Dictionary<(Document, Type), object>();
    static Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    static IExtensionApplication app;

    [STAThread]
    public static int Main(string[] args)
    {
        string dll = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad_bimtools.dll");
        Start(Assembly.LoadFrom(dll));
        Loop();
        Stop();
        return 0;
    }

    /// <summary>The Command: prompt, until QUIT or the end of input.</summary>
    public static void Loop()
    {
        while (true)
        {
            string line = Editor.Read("\nCommand:");
            if (line == null || !Execute(line)) break;
            RunPending();
        }
    }

    /// <summary>Initializes the add-in, opens a drawing and collects its commands and the aliases of acad.pgp.</summary>
    public static void Start(Assembly addin)
    {
        UrlOpener.Install();
        foreach (var type in addin.GetTypes())
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static))
                foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                    commands[a.GlobalName] = m;
        var appType = addin.GetTypes().First(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract);
        app = (IExtensionApplication)Activator.CreateInstance(appType);
        app.Initialize();
        Application.DocumentManager.Add();
        aliases = ReadAliases();
    }

    public static void Stop() => app?.Terminate();

    /// <summary>The aliases of the first acad.pgp on the support path ("ALIAS, *COMMAND").</summary>
    static Dictionary<string, string> ReadAliases()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var acad = (Autodesk.AutoCAD.Interop.AcadApplication)Application.AcadApplication;
        var pgp = acad.Preferences.Files.FindFile("acad.pgp");
        if (pgp == null) return result;
        foreach (var l in File.ReadAllLines(pgp))
        {
            var m = Regex.Match(l, @"^\s*([^;,\s]+)\s*,\s*\*(\S+)");
            if (m.Success) result[m.Groups[1].Value] = m.Groups[2].Value;
        }
        return result;
    }

    /// <summary>Runs one typed command; false when it is QUIT.</summary>
    public static bool Execute(string line)
    {
        string name = line.Trim().Split(' ')[0].Replace("^C", "").TrimStart('_', '.', '\'').ToUpperInvariant();
        if (name == "") return true;
        if (aliases.TryGetValue(name, out var target)) name = target.ToUpperInvariant();
        var doc = Application.DocumentManager.MdiActiveDocument;
        switch (name)
        {
            case "QUIT": case "EXIT": return false;
            case "PLINE": Pline(doc); return true;
            case "LIST": Console.Write(Listing(doc.Database)); return true;
            case "MENUS": Console.Write(Menus()); return true;
            case "ZOOM": Console.WriteLine($"Zoom extents: {doc.Database.Extmin} - {doc.Database.Extmax}"); return true;
        }
        if (!commands.TryGetValue(name, out var method)) { Console.WriteLine($"Unknown command \"{name}\".  Press F1 for help."); return true; }
        try
        {
            object target2 = null;
            if (!method.IsStatic && !instances.TryGetValue((doc, method.DeclaringType), out target2))
                instances[(doc, method.DeclaringType)] = target2 = Activator.CreateInstance(method.DeclaringType, true);
            method.Invoke(target2, null);
        }
        catch (TargetInvocationException e)
        {
            Console.WriteLine($"\nUnhandled exception in {name}: {e.InnerException}");
        }
        return true;
    }

    /// <summary>Runs what the commands sent with SendStringToExecute/CommandAsync.</summary>
    public static void RunPending()
    {
        while (Application.PendingCommands.Count > 0)
        {
            var s = Application.PendingCommands.Dequeue();
            Console.WriteLine("Command: " + s.Trim());
            Execute(s);
        }
    }

    /// <summary>The host's PLINE: points typed one a line; C closes, Enter ends.</summary>
    static void Pline(Document doc)
    {
        var ed = doc.Editor;
        var first = ed.GetPoint("\nSpecify start point");
        if (first.Status != PromptStatus.OK) return;
        var pts = new List<Point3d> { first.Value };
        bool closed = false;
        while (true)
        {
            string s = Editor.Read("\nSpecify next point or [Close/Undo]:");
            if (string.IsNullOrEmpty(s)) break;
            if (s.Equals("C", StringComparison.OrdinalIgnoreCase)) { closed = true; break; }
            if (s.Equals("U", StringComparison.OrdinalIgnoreCase)) { if (pts.Count > 1) pts.RemoveAt(pts.Count - 1); continue; }
            if (Editor.TryParsePoint(s, out var p)) pts.Add(p); else Console.WriteLine("Point or option keyword required.");
        }
        if (pts.Count < 2) return;
        var db = doc.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var pl = new Polyline { Closed = closed };
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            pl.LayerId = db.Clayer;
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            ms.AppendEntity(pl);
            tr.AddNewlyCreatedDBObject(pl, true);
            tr.Commit();
        }
    }

    /// <summary>The drawing's layers, then each model space entity: handle, type, layer and what it holds.</summary>
    public static string Listing(Database db)
    {
        var w = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        w.WriteLine("Layers: " + string.Join(", ", db.AllObjects.OfType<LayerTableRecord>().Select(l => l.Name)));
        foreach (var e in db.ModelSpaceEntities()) Describe(w, e, "");
        System.Threading.Thread.CurrentThread.CurrentCulture = culture;
        return w.ToString();
    }

    static void Describe(TextWriter w, Entity e, string indent)
    {
        w.WriteLine($"{indent}[{e.Handle}] {e.GetType().Name} layer \"{e.Layer}\" {e.Describe()}");
        if (e is BlockReference br)
        {
            foreach (var id in br.AttributeCollection) w.WriteLine($"{indent}    attribute {((Entity)id.db.objects[id.handle]).Describe()}");
            if (br.BlockTableRecord.IsNull) return;
            var btr = (BlockTableRecord)br.BlockTableRecord.db.objects[br.BlockTableRecord.handle];
            foreach (var id in btr) if (id.db.objects[id.handle] is Entity child) Describe(w, child, indent + "    ");
        }
    }

    /// <summary>The loaded partial menus: toolbar buttons with their macros' commands, ribbon buttons.</summary>
    public static string Menus()
    {
        var w = new StringWriter();
        foreach (var file in Application.LoadedMenus)
        {
            var cs = new CustomizationSection(file);
            w.WriteLine($"Menu group {cs.MenuGroup.Name} ({file})");
            var macros = cs.MenuGroup.MacroGroups.SelectMany(g => g.MenuMacros).ToList();
            foreach (var b in cs.MenuGroup.Toolbars.SelectMany(t => t.ToolbarItems))
                w.WriteLine($"  toolbar button \"{b.Name.Replace("\n", " ")}\"");
            foreach (var m in macros) w.WriteLine($"  macro \"{m.Macros[0].Name}\" {m.Macros[0].Command} ({m.Macros[0].ToolTip.BasicContent})");
            foreach (var r in cs.MenuGroup.RibbonRoot.RibbonPanelSources.SelectMany(p => p.Items).SelectMany(r => r.Items))
                w.WriteLine($"  ribbon \"{r.Text.Replace("\r", " ").Replace("\n", " ")}\" -> {macros.FirstOrDefault(m => m.ElementID == r.MenuMacroReference.ElementID)?.Macros[0].Command}");
        }
        return w.ToString();
    }
}
