/*
 * Connects the add-on base class to AutoCAD: it starts the add-on against the host process, copies
 * each downloaded file into the hatch or files folder, and raises ProcessAcad on the UI thread
 * with the files that matter for the catalogue last opened. OpenCatalogue has to run first,
 * because ProcessFilesOfDirectory reads the stored catalogue to choose between reporting a
 * sandwich XML, cadastre maps with their transforms plus VFK files, or a CAD detail drawing. The
 * list of copied files is rebuilt on every download and read back through GetExtractedFiles. Proxy
 * credentials come once from saved settings, then from a login dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Forms;

using SolveRia_Common_CS;
using acad_bimtools.Common;
using acad_bimtools.Common.Controls;
using acad_bimtools.Common.Proxy;
using acad_bimtools.Common.Generator;
using TalriTor.Catalogues.Forms;
using TalriTor.Addon;
using TalriTor.Common;

using TalriTor.Common.Project;
using TalriTor.Common.Services;

namespace acad_bimtools.Common
{
    /// <summary>
    /// Adds the AutoCAD-side file handling, proxy login and progress window to the base add-on; one
    /// instance keeps the catalogue, the copied file list and the progress window between calls.
    /// </summary>
    internal class AutoCADAddon : Addon
    {
        /// <summary>
        /// Local paths of the files copied by the last PrepareExtractedFiles call; the list is
        /// swapped as a whole, never appended to across downloads.
        /// </summary>
        private List<String> iExtractedFiles = new List<String>();
        public IEnumerable<string> AdditionalFiles { get; set; }
        /// <summary>
        /// Counts how often the saved proxy credentials were offered; once it is above zero the
        /// login dialog is shown instead.
        /// </summary>
        private int credentialsAttemptFromSettings;
        /// <summary>
        /// Set by OpenCatalogue and read later in ProcessFilesOfDirectory to pick which files to
        /// report.
        /// </summary>
        AddonCommand catalogue;
        /// <summary>
        /// Set by CreateProgressWindow and handed out by the two getters; null until the base class
        /// asks for the window.
        /// </summary>
        private ProgressWindow progressWindow;

        public AutoCADAddon(string configFile) : base(false, false, 10, new BTVersion { major = 2, minor = 6, build = 5740 }, configFile) { }

        /// <summary>
        /// Raised through RaiseEvent once per item to load, for example once per cadastre map and
        /// once per VFK file.
        /// </summary>
        public event ExtractedFileHandler ProcessAcad;

        public void OpenCatalogue(AddonCommand catalogue)
        {
            // The catalogue is stored before the command runs so that the download handled
            // afterwards is matched against it.
            this.catalogue = catalogue;
            ExecuteAddonCommand(catalogue);
        }

        public void Init(string brand)
        {
            // Takes the window handle of the running host process for InitAddon.
            IntPtr mainWindow = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
            string appType = "autocad";
            
            InitAddon(mainWindow, appType, brand, null, true);
            // The server is started only after InitAddon has set up the add-on.
            InitServer(24001, 100);
        }

        protected override SolveRia_Common_CS.Handlers.StatusHandler InitStatusHandler()
        {
            return new AddonStatusHandler();
        }

        protected override ProjectSettings CreateProjectSettings()
        {
            // Returns the shared ProjectSettingsCS instance, so every caller reads and writes the
            // same drawing-backed settings.
            return ProjectSettingsCS.Instance;
        }

        private void FileCopy(String srcPath, String destPath)
        {
            // Open the source file for read.
            using (FileStream source = File.OpenRead(srcPath))
            {
                // File.OpenWrite does not truncate, so the old target is deleted first; otherwise
                // a shorter new file would keep the trailing bytes of the old one.
                File.Delete(destPath);
                using (FileStream dest = File.OpenWrite(destPath))
                {
                    source.CopyTo(dest);
                    source.Close();
                    // Flush(true) also pushes the bytes through to disk before the stream is
                    // closed.
                    dest.Flush(true);
                }
            }
        }

        protected virtual IEnumerable<String> GetExtractedFiles()
        {
            // Returns the list built by the last PrepareExtractedFiles call, which is empty before
            // any download.
            return iExtractedFiles;
        }

        protected virtual void PrepareExtractedFiles(String downloadedFilePath)
        {
            // Cleared up front so a run never leaves the previous download's list in place; the
            // new list is published only at the end.
            iExtractedFiles = new List<String>();
            List<String> localExtractedFiles = new List<String>();

            IEnumerable<String> downloadedFiles = Directory.EnumerateFiles(downloadedFilePath, "*", SearchOption.AllDirectories);

            foreach (String downloadedFile in downloadedFiles)
            {
                // A file from a subfolder of the download is copied from where it is, under its bare name.
                String s = Path.GetFileName(downloadedFile);
                // A file that fails to copy is left out of the list, and the loop goes on with the
                // next one.
                try
                {
                    // .pat files go to the hatch folder, VFK files stay where they are, and
                    // everything else goes to the files folder; for example sub\a.pat is listed as
                    // HatchDir + "a.pat".
                    if (s.EndsWith(".pat"))
                    {
                        FileCopy(downloadedFile, Path.Combine(Settings.Instance.HatchDir, s));
                        localExtractedFiles.Add(Settings.Instance.HatchDir + s);
                    }
                    else if (s.EndsWith(".vfk"))
                    {
                        // VFK files are neither copied nor listed; ProcessFilesOfDirectory finds
                        // them again directly in the download folder.
                        continue;
                    }
                    else
                    {
                        FileCopy(downloadedFile, Path.Combine(Settings.Instance.FilesDir, s));
                        localExtractedFiles.Add(Settings.Instance.FilesDir + s);
                    }
                   
                }
                catch (Exception)
                {
                    
                }
            }

            iExtractedFiles = localExtractedFiles;
        }

        protected void RaiseEvent(ExtractedFileArg fileArgs)
        {
            try
            {
                // Handlers run on the UI thread through syncCtrl; an exception that reaches the
                // catch is shown in a message box and not rethrown, so the calling download still
                // completes with success.
                App.syncCtrl.InvokeOnUiThreadIfRequired(() =>
                {
                    // With no subscriber the event is skipped.
                    if (ProcessAcad != null)
                    {
                        ProcessAcad(this, fileArgs);
                    }
                });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message + "\n" + ex.InnerException?.Message);
            }
        }

        /// <summary>
        /// Reads an offset point from a .transform text file. With two comma-separated fields they
        /// are X and Y, e.g. "12.5,-3.25" gives X 12.5 and Y -3.25; any other count is read as a
        /// longer list whose fifth and sixth fields (indexes 4 and 5) hold X and Y.
        /// </summary>
        private Point2D ParseTransformation(String transformFile)
        {
            Point2D transform = new Point2D();
            String line = File.ReadAllText(transformFile);
            String[] parts = line.Split(',');
            if (parts.Length == 2)
            {
                transform = new Point2D();
                try
                {
                    transform.X = Double.Parse(parts[0], CultureInfo.InvariantCulture);
                    transform.Y = Double.Parse(parts[1], CultureInfo.InvariantCulture);
                } catch (Exception)
                {
                    // Fallback when invariant parsing fails: dots become commas and the current
                    // culture parses the text, for decimal-comma locales.
                    transform.X = Double.Parse(parts[0].Replace('.', ','));
                    transform.Y = Double.Parse(parts[1].Replace('.', ','));
                }                
            }
            else
            {
                Console.WriteLine("ParseTransformation - 6 parts");
                transform = new Point2D();
                transform.X = Double.Parse(parts[4], CultureInfo.InvariantCulture);
                transform.Y = Double.Parse(parts[5], CultureInfo.InvariantCulture);
            }

            return transform;
        }

        /// <summary>
        /// Called by the base class with a finished download folder; completes with -5 and the
        /// message on any exception caught here, otherwise with 0 after every event has been
        /// raised.
        /// </summary>
        protected override void ProcessFilesOfDirectory(String aPath, StringCompletedCallback callback)
        {
            try
            {
                PreprocessDirectory(aPath);
                // Must run before the GetExtractedFiles calls below, which only return the copies
                // it makes.
                PrepareExtractedFiles(aPath);

                if (catalogue == AddonCommand.Sandwiches)
                {
                    // Only the first .xml copy is reported; XmlFile is null when none was
                    // downloaded.
                    String xmlPath = GetExtractedFiles().Where(x => x.EndsWith(".xml")).FirstOrDefault();

                    RaiseEvent(new ExtractedFileArg { AppToolType = AppToolType.Sandwich, XmlFile = xmlPath });
                }
                else if (catalogue == AddonCommand.Cadastre)
                {
                    var downloadedFile = GetExtractedFiles().Where(x => x.EndsWith(".svg"));
                    // Every PNG and JPG copy is attached to each map event as AdditionalFiles.
                    var downloadedPng = GetExtractedFiles().Where(x => x.EndsWith(".png") || x.EndsWith(".jpg"));

                    // Maps of the same size are all kept, in the order they came.
                    List<KeyValuePair<long, string>> lstDownloads = new List<KeyValuePair<long, string>>();
                    foreach (var item in downloadedFile)
                    {
                        FileInfo fi = new FileInfo(item);
                        long cadastreSize = fi.Length;
                        lstDownloads.Add(new KeyValuePair<long, string>(cadastreSize, item));
                    }

                    var y = 0;
                    var updateZoom = false;

                    // Maps are raised smallest file first, and y counts them so only the last,
                    // largest one sets UpdateZoom; sizes 300, 100, 200 are sent as 100, 200, 300,
                    // and only the 300 one has UpdateZoom true.
                    foreach (var cadastrePair in lstDownloads.OrderBy(key => key.Key))
                    {
                        updateZoom = ++y == lstDownloads.Count;

                        if (cadastrePair.Value != null)
                        {
                            // Drops the four-character extension and the _cropped marker, so
                            // C:\dl\map_cropped.svg gives C:\dl\map and a cropped map matches the
                            // transform of its source.
                            string startName = cadastrePair.Value.Substring(0, cadastrePair.Value.Length - 4);
                            startName = startName.Replace("_cropped", "");
                            String filename = "";
                            // The transform file is found by containment, then its 10-character
                            // .transform suffix is cut off: C:\dl\map.transform gives C:\dl\map.
                            String transformFile = GetExtractedFiles().Where(x => x.Contains(startName) && x.Contains(".transform")).FirstOrDefault();
                            Point2D transform = new Point2D();

                            if (transformFile != null)
                            {
                                transform = ParseTransformation(transformFile);
                                filename = transformFile.Substring(0, transformFile.Length - 10);
                            }

                            // Only an exact name match uses the parsed offset; otherwise, and also
                            // when no transform file exists, the map is sent with a default
                            // Point2D.
                            if (startName == filename)
                            {
                                RaiseEvent(new ExtractedFileArg
                                {
                                    AppToolType = AppToolType.Cadastre,
                                    DownloadFile = cadastrePair.Value,
                                    AdditionalFiles = downloadedPng,
                                    TransformPoint = transform,
                                    UpdateZoom = updateZoom
                                });
                            }
                            else
                            {
                                RaiseEvent(new ExtractedFileArg
                                {
                                    AppToolType = AppToolType.Cadastre,
                                    DownloadFile = cadastrePair.Value,
                                    AdditionalFiles = downloadedPng,
                                    TransformPoint = new Point2D(),
                                    UpdateZoom = updateZoom
                                });
                            }
                        }
                    }

                    // VFK files are taken straight from the download folder, subfolders included,
                    // and each one asks for a zoom update.
                    foreach (var vfk in Directory.GetFiles(aPath, "*.vfk", SearchOption.AllDirectories))
                        RaiseEvent(new ExtractedFileArg { AppToolType = AppToolType.Vfk, DownloadFile = vfk, UpdateZoom = true });
                }
                else if (catalogue == AddonCommand.CADDetails)
                {
                    IEnumerable<String> files = GetExtractedFiles();

                    // First .dwg and first .xml copy; either is null when missing.
                    String downloadedFile = files.Where(x => x.EndsWith(".dwg")).FirstOrDefault();
                    String xmlPath = files.Where(x => x.EndsWith(".xml")).FirstOrDefault();

                    RaiseEvent(new ExtractedFileArg { AppToolType = AppToolType.Detail, DownloadFile = downloadedFile, XmlFile = xmlPath, UpdateZoom = true });
                }

            }
            catch (Exception ex)
            {
                // The error text goes back with code -5, and the return skips the success
                // completion below.
                callback.Completed(ex.Message, -5);
                return;
            }

            callback.Completed(0);
        }

        protected override void GetCredentialsForRealm(string aResourceURI, bool aIsProxy, string aRealm, int aLastError, StringsCompletedCallback callback)
        {
            String url = aResourceURI;
            // The saved password is kept encrypted for the current user; one that can't be decrypted
            // (e.g. saved in clear text) is asked again.
            String savedPassword = null;
            try { savedPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Properties.Settings.Default.ProxyPassword), null, DataProtectionScope.CurrentUser)); } catch (Exception) { }
            // The saved credentials are offered only on the first request for the exact saved
            // address during this instance's life; the counter is never reset by this class, so
            // any later request, for example after a rejected password, opens the dialog.
            if (url == Properties.Settings.Default.ProxyAddress && !string.IsNullOrEmpty(Properties.Settings.Default.ProxyUsername) && !string.IsNullOrEmpty(savedPassword) && credentialsAttemptFromSettings == 0)
            {
                credentialsAttemptFromSettings++;
                callback.Completed(Properties.Settings.Default.ProxyUsername, savedPassword, 0);
            }
            else
            {
                ProxyLoginForm form = new ProxyLoginForm(url);
                if (form.ShowDialog() == DialogResult.OK)
                {
                    // When form.Rememeber is set, the address, user name and DPAPI-protected
                    // Base64 password replace the saved ones and are written out by Save.
                    if (form.Rememeber)
                    {
                        Properties.Settings.Default.ProxyAddress = url;
                        Properties.Settings.Default.ProxyUsername = form.Username;
                        Properties.Settings.Default.ProxyPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(form.Password), null, DataProtectionScope.CurrentUser));
                        Properties.Settings.Default.Save();
                    }
                    callback.Completed(form.Username, form.Password, 0);
                }
                else
                {
                    // Cancelling the dialog completes with -1 and no credentials.
                    callback.Completed(-1);
                }
            }

            
        }

        protected override ProgressWindow CreateProgressWindow(IntPtr mainWindow)
        {
            // Kept so GetProgressWindow and GetProgressForm can return it later.
            progressWindow = new ProgressWindow();
            return progressWindow;
        }

        public ProgressWindow GetProgressWindow()
        {
            return progressWindow;
        }

        protected override bool OnDoEvents()
        {
            // Pumps the Windows Forms message queue so the UI keeps responding while the base
            // class works.
            System.Windows.Forms.Application.DoEvents();

            return true;
        }



        public ProgressForm GetProgressForm()
        {
            // Only usable after CreateProgressWindow has run; before that progressWindow is null.
            return progressWindow.ProgressForm;
        }
    }
}
