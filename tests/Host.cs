using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

/// <summary>The started program: the add-in initialized once in the host stand-in; each test types into a new drawing.</summary>
static class Host
{
    static bool started;

    /// <summary>Opens a new drawing, types the lines at the Command: prompt and returns what the program printed.</summary>
    public static string Type(params string[] lines) => Type(true, lines);

    /// <summary>Types the lines into the drawing that is open now.</summary>
    public static string TypeMore(params string[] lines) => Type(false, lines);

    static string Type(bool newDrawing, string[] lines)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            if (!started) { Runner.Start(typeof(acad_bimtools.App).Assembly); started = true; }
            else if (newDrawing) Application.DocumentManager.Add();
            Editor.Input = new StringReader(string.Join("\n", lines) + "\n");
            Runner.Loop();
        }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>The add-on's config.ini, where App.Initialize looks for it.</summary>
    public static string ConfigFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SolveRia", "AutoCAD", Environment.UserName, "config.ini");

    public static void WriteConfig(string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        File.WriteAllText(ConfigFile, text);
    }

    /// <summary>The add-in's saved user settings (Properties.Settings.Default).</summary>
    public static System.Configuration.ApplicationSettingsBase Settings => (System.Configuration.ApplicationSettingsBase)typeof(acad_bimtools.App)
        .Assembly.GetType("acad_bimtools.Properties.Settings").GetProperty("Default").GetValue(null);

    public static Autodesk.AutoCAD.DatabaseServices.Database Drawing => Application.DocumentManager.MdiActiveDocument.Database;
}
