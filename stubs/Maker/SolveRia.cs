// Stand-in for the maker's shared library SolveRia_Common_CS (also called BIMTech_Common_CS by some files):
// settings folders, config.ini, localization from key=value files, Point2D, layer manager. Written from its callers.
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace SolveRia_Common_CS
{
    public struct Point2D
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>Folders of the add-on. Resources ship beside the binaries; user files live in the user's data folder.</summary>
    public class Settings
    {
        public static Settings Instance { get; } = new Settings();
        static string Dir(string path) { Directory.CreateDirectory(path); return path + Path.DirectorySeparatorChar; }
        public string ResourcesDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources") + Path.DirectorySeparatorChar;
        public string BlocksDir => ResourcesDir + "blocks" + Path.DirectorySeparatorChar;
        public string DataDir => Dir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolveRia"));
        public string FilesDir => Dir(DataDir + "files");
        public string HatchDir => Dir(DataDir + "hatch");
    }

    /// <summary>config.ini: one key=value per line. The file is the one the add-on was created with.</summary>
    public class Config
    {
        internal static string FilePath;
        public string GetProperty(string key)
        {
            if (FilePath == null || !File.Exists(FilePath)) return "";
            foreach (var line in File.ReadAllLines(FilePath))
            {
                int i = line.IndexOf('=');
                if (i > 0 && line.Substring(0, i).Trim() == key) return line.Substring(i + 1).Trim();
            }
            return "";
        }
    }

    public class Language
    {
        public string iShortCode;
    }

    /// <summary>Strings from resources/lang/&lt;lang&gt;.txt (key=value, \n for a line break).</summary>
    public static class LocalizationManager
    {
        static Language lang;
        static Dictionary<string, string> strings;

        public static Language GetLang()
        {
            if (lang == null)
            {
                string code = new Config().GetProperty("lang");
                lang = new Language { iShortCode = code == "" ? "cs" : code };
            }
            return lang;
        }

        public static string GetString(string key) => GetString(key, '\n');

        public static string GetString(string key, char newLine)
        {
            if (strings == null)
            {
                strings = new Dictionary<string, string>();
                string file = Settings.Instance.ResourcesDir + "lang" + Path.DirectorySeparatorChar + GetLang().iShortCode + ".txt";
                if (File.Exists(file))
                    foreach (var line in File.ReadAllLines(file))
                    {
                        int i = line.IndexOf('=');
                        if (i > 0) strings[line.Substring(0, i)] = line.Substring(i + 1);
                    }
            }
            return strings.TryGetValue(key, out var s) ? s.Replace("\\n", newLine.ToString()) : key;
        }

        internal static void Reset() { lang = null; strings = null; }
    }

    /// <summary>Base of the add-on's local server: here only its lifetime.</summary>
    public class HTTPServer : IDisposable
    {
        public int Port { get; protected set; }
        public bool Disposed { get; private set; }
        public void Dispose() { Disposed = true; Port = 0; }
    }
}

namespace SolveRia_Common_CS.Handlers
{
    public class StatusHandler
    {
        public virtual void SetStatus(string status) => Console.WriteLine(status);
    }
}

namespace SolveRia_Common_CS.Addon
{
    public enum AddonCommand { Cadastre, CADDetails, Sandwiches, Settings, SigningToolApp }

    public static class Settings
    {
        public static SolveRia_Common_CS.Settings Instance => SolveRia_Common_CS.Settings.Instance;
    }
}

namespace BIMTech_Common_CS
{
    public static class LocalizationManager
    {
        public static string GetString(string key) => SolveRia_Common_CS.LocalizationManager.GetString(key);
        public static string GetString(string key, char newLine) => SolveRia_Common_CS.LocalizationManager.GetString(key, newLine);
    }

    public class LayerManager
    {
        public ObjectId CreateLayer(Document doc, string name, Color color, LineWeight lineWeight, bool isOff = false, bool isFrozen = false)
        {
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var lt = (LayerTable)tr.GetObject(doc.Database.LayerTableId, OpenMode.ForRead);
                ObjectId id;
                if (lt.Has(name)) id = lt[name];
                else
                {
                    var layer = new LayerTableRecord { Name = name, Color = color, LineWeight = lineWeight, IsOff = isOff, IsFrozen = isFrozen };
                    lt.UpgradeOpen();
                    id = lt.Add(layer);
                    tr.AddNewlyCreatedDBObject(layer, true);
                }
                tr.Commit();
                return id;
            }
        }
    }
}
