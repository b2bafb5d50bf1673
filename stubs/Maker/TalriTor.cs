// Stand-in for the maker's TalriTor libraries: the add-on base class (its online catalogue is stood in by a
// folder that config.ini names), project settings and callbacks, progress and proxy-login forms. Written from its callers.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SolveRia_Common_CS;
using SolveRia_Common_CS.Addon;
using TalriTor.Catalogues.Forms;
using TalriTor.Common;
using TalriTor.Common.Project;
using TalriTor.Common.Services;

namespace TalriTor.Common.Project
{
    public class BTVersion
    {
        public int major, minor, build;
        public override string ToString() => major + "." + minor + "." + build;
    }
}

namespace TalriTor.Common.Services
{
    public struct TPoint3D
    {
        public double X, Y, Z;
    }

    public class IntCompletedCallback
    {
        readonly Action<int> done;
        public IntCompletedCallback(Action<int> done) { this.done = done; }
        public void Completed(int error) => done(error);
    }

    public class StringCompletedCallback
    {
        readonly Action<string, int> done;
        public StringCompletedCallback(Action<string, int> done) { this.done = done; }
        public void Completed(string value, int error) => done(value, error);
        public void Completed(int error) => done(null, error);
    }

    public class StringsCompletedCallback
    {
        readonly Action<string, string, int> done;
        public StringsCompletedCallback(Action<string, string, int> done) { this.done = done; }
        public void Completed(string first, string second, int error) => done(first, second, error);
        public void Completed(int error) => done(null, null, error);
    }

    public class JsonCompletedCallback
    {
        readonly Action<JObject, int> done;
        public JsonCompletedCallback(Action<JObject, int> done) { this.done = done; }
        public void Completed(JObject value, int error) => done(value, error);
        public void Completed(int error) => done(null, error);
    }

    public abstract class ProjectSettings
    {
        public abstract bool GetCoordinateSystemOffset(out TPoint3D offset);
        public abstract void ReadSystemProperties(JsonCompletedCallback callback);
        public abstract void WriteSystemProperties(JObject properties, IntCompletedCallback callback);
    }
}

namespace TalriTor.Common
{
    public class ProgressForm : Form
    {
        public ProgressForm() { Text = "Progress"; }
    }

    public class ProgressWindow
    {
        public ProgressForm ProgressForm { get; } = new ProgressForm();
        public void Close() => ProgressForm.Close();
    }
}

namespace TalriTor.Catalogues.Forms
{
    /// <summary>Asks the user name and password for a proxy.</summary>
    public class ProxyLoginForm : Form
    {
        readonly TextBox user = new TextBox { Left = 110, Top = 40, Width = 200, Name = "Username" };
        readonly TextBox password = new TextBox { Left = 110, Top = 70, Width = 200, UseSystemPasswordChar = true, Name = "Password" };
        readonly CheckBox remember = new CheckBox { Left = 110, Top = 100, Width = 200, Text = "Remember", Name = "Remember" };

        public ProxyLoginForm(string url)
        {
            Text = "Proxy login";
            Width = 340; Height = 210;
            var ok = new Button { Text = "OK", Left = 110, Top = 130, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", Left = 200, Top = 130, DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { new Label { Text = url, Left = 10, Top = 10, Width = 300 },
                new Label { Text = "User", Left = 10, Top = 40 }, user, new Label { Text = "Password", Left = 10, Top = 70 }, password,
                remember, ok, cancel });
            AcceptButton = ok; CancelButton = cancel;
        }

        public string Username => user.Text;
        public string Password => password.Text;
        public bool Rememeber => remember.Checked;
    }
}

namespace TalriTor.Addon
{
    public class AddonStatusHandler : SolveRia_Common_CS.Handlers.StatusHandler { }

    /// <summary>
    /// The add-on base. The online catalogue is a folder: config.ini's "catalogue" (default: resources/catalogue),
    /// with one subfolder per command (cadastre, details, sandwiches, settings). Opening a catalogue copies that
    /// folder's files to a download folder and hands it to ProcessFilesOfDirectory, as a download would.
    /// A "proxy" entry in config.ini makes the download ask GetCredentialsForRealm first.
    /// </summary>
    public abstract class Addon : HTTPServer
    {
        protected SolveRia_Common_CS.Handlers.StatusHandler statusHandler;
        protected ProjectSettings projectSettings;
        protected ProgressWindow progress;
        public BTVersion Version { get; }
        public JObject ProjectProperties { get; private set; }

        protected Addon(bool a, bool b, int c, BTVersion version, string configFile)
        {
            Version = version;
            Config.FilePath = configFile;
            LocalizationManager.Reset();
        }

        protected void InitAddon(IntPtr mainWindow, string appType, string brand, object options, bool flag)
        {
            statusHandler = InitStatusHandler();
            projectSettings = CreateProjectSettings();
            progress = CreateProgressWindow(mainWindow);
        }

        protected void InitServer(int port, int timeout) { Port = port; }

        protected abstract SolveRia_Common_CS.Handlers.StatusHandler InitStatusHandler();
        protected abstract ProjectSettings CreateProjectSettings();
        protected abstract void ProcessFilesOfDirectory(string aPath, StringCompletedCallback callback);
        protected abstract void GetCredentialsForRealm(string aResourceURI, bool aIsProxy, string aRealm, int aLastError, StringsCompletedCallback callback);
        protected abstract ProgressWindow CreateProgressWindow(IntPtr mainWindow);
        protected abstract bool OnDoEvents();

        string CatalogueDir(string name)
        {
            string root = new Config().GetProperty("catalogue");
            if (root == "") root = SolveRia_Common_CS.Settings.Instance.ResourcesDir + "catalogue";
            return Path.Combine(root, name);
        }

        /// <summary>Unpacks delivered zip files.</summary>
        protected virtual void PreprocessDirectory(string aPath)
        {
            foreach (var zip in Directory.GetFiles(aPath, "*.zip"))
            {
                ZipFile.ExtractToDirectory(zip, aPath);
                File.Delete(zip);
            }
        }

        protected void ExecuteAddonCommand(AddonCommand command)
        {
            if (command == AddonCommand.SigningToolApp)
            {
                Console.WriteLine("Opened page: " + CatalogueDir("signing"));
                return;
            }
            if (command == AddonCommand.Settings)
            {
                ShowSettingsPage();
                return;
            }
            string proxy = new Config().GetProperty("proxy");
            if (proxy != "")
            {
                int error = 0;
                GetCredentialsForRealm(proxy, true, "proxy", 0, new StringsCompletedCallback((u, p, e) => error = e));
                if (error != 0) { statusHandler.SetStatus("Download stopped: proxy login failed (" + error + ")"); return; }
            }
            string source = CatalogueDir(command == AddonCommand.Cadastre ? "cadastre" : command == AddonCommand.CADDetails ? "details" : "sandwiches");
            string download = Path.Combine(Path.GetTempPath(), "solveria_download_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(download);
            try
            {
                if (Directory.Exists(source))
                    foreach (var file in Directory.GetFiles(source))
                        File.Copy(file, Path.Combine(download, Path.GetFileName(file)));
                OnDoEvents();
                ProcessFilesOfDirectory(download, new StringCompletedCallback((msg, e) =>
                {
                    if (e != 0) statusHandler.SetStatus("Error " + e + ": " + msg);
                }));
            }
            finally
            {
                Directory.Delete(download, true);
            }
        }

        void ShowSettingsPage()
        {
            ReadProjectProperties();
            Console.WriteLine("Project settings: " + (ProjectProperties?.ToString() ?? "(none)"));
            string dir = CatalogueDir("settings");
            var delivered = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.json").FirstOrDefault() : null;
            if (delivered == null) return;
            var json = JObject.Parse(File.ReadAllText(delivered));
            projectSettings.WriteSystemProperties(json, new IntCompletedCallback(e =>
                Console.WriteLine(e == 0 ? "Project settings saved: " + json.ToString() : "Project settings not saved: " + e)));
        }

        void ReadProjectProperties()
        {
            ProjectProperties = null;
            projectSettings.ReadSystemProperties(new JsonCompletedCallback((json, e) => ProjectProperties = json));
        }

        public void ProjectOpened() => ReadProjectProperties();

        public void CloseCefWindow() => progress?.Close();
    }
}
