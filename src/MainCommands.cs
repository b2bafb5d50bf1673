/*
 * Opens add-on catalogue tools from drawing commands and turns the files the catalogue later hands
 * back into drawing content. The catalogue commands first subscribe the static GeneratorHandler to
 * the add-on's ProcessAcad event. When a download arrives, the handler picks a generator from the
 * tool type and runs it under a document lock. For cadastre maps it also adds terrain, and it then
 * deletes the downloaded files. Other commands work directly on the active drawing: reading a
 * parcel id stored on an entity, tagging rooms and tabulating them, and showing a local settings
 * dialog.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using SolveRia_Common_CS.Addon;
using acad_bimtools.Common;

namespace acad_bimtools
{
    public class MainCommands
    {
        #region COMMANDS_REGION
        #region ELECTRONICSIGNATURE
        /// <summary>
        /// Session commands run in application context, so this only opens the catalogue; whatever
        /// the user later downloads from it is built by GeneratorHandler, which is why the handler
        /// is registered first.
        /// </summary>
        [CommandMethod("BTELECTRONICSIGNATURE", CommandFlags.Session)]
        public void ElectronicSignature()
        {
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.SigningToolApp);
        }
        #endregion
        #region CADASTRE
        [CommandMethod("BTCADASTRE", CommandFlags.Session)]

        public void Cadastre()
        {
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.Cadastre);
        }
        #endregion
        #region CADDETAILS
        [CommandMethod("BTDETAILS", CommandFlags.Session)]
        public void  CadDetail()
        {
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.CADDetails);
        }
        #endregion

        /// <summary>
        /// ExecuteInCommandContextAsync moves the call into the active document's command context,
        /// where Editor.CommandAsync can run even when the caller is an application-context
        /// (Session) command; the null is the delegate's unused state argument.
        /// </summary>
        public static async Task CallCommandAsync(string cmd)
        {
            await Application.DocumentManager.ExecuteInCommandContextAsync(async obj =>
            {
                var ed = Application.DocumentManager.MdiActiveDocument.Editor;
                await ed.CommandAsync(cmd);
            }, null);
        }

        #region Sandwich
        /// <summary>
        /// The support path is extended before the catalogue opens, so the hatch directory is
        /// already searchable when sandwich content is generated.
        /// </summary>
        [CommandMethod("BTSANDWICHES", CommandFlags.Session)]
        public void Sandwich()
        {
            SandwichCommon();
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.Sandwiches);
        }
        private void SandwichCommon()
        {
            string hatch_dir = Settings.Instance.HatchDir;

            var acadApp = Application.AcadApplication;
            // Late-bound reflection walks the COM application object through Preferences, then
            // Files, to read SupportPath without a compile-time reference to the COM type library.
            var app_Preferences = acadApp.GetType().InvokeMember("Preferences", System.Reflection.BindingFlags.GetProperty, null, acadApp, null);
            var obj_prefFiles = app_Preferences.GetType().InvokeMember("Files", System.Reflection.BindingFlags.GetProperty, null, app_Preferences, null);
            string support_path = (string)obj_prefFiles.GetType().InvokeMember("SupportPath", System.Reflection.BindingFlags.GetProperty, null, obj_prefFiles, null);
            // Appends the hatch directory only once, comparing whole entries without regard to case.
            if (!support_path.Split(';').Contains(hatch_dir, StringComparer.OrdinalIgnoreCase))
            {
                // Trailing separators are trimmed first so no empty entry appears, e.g. "A;B;"
                // with hatch dir "H" becomes "A;B;H"; writing the property back changes the
                // application's support path.
                support_path = support_path.TrimEnd(';') + ";" + hatch_dir;
                obj_prefFiles.GetType().InvokeMember("SupportPath", System.Reflection.BindingFlags.SetProperty, null, obj_prefFiles, new object[] { support_path });
            }
        }
        #endregion

        #region COMMON
        /// <summary>
        /// Removing before adding keeps exactly one subscription, so repeated commands do not run
        /// the generator several times per download; the handler is static, as the host makes an
        /// instance of this class for each document.
        /// </summary>
        private void RegisterHandler()
        {
            App.addon.ProcessAcad -= GeneratorHandler;
            App.addon.ProcessAcad += GeneratorHandler;
        }

        /// <summary>
        /// Builds content into whichever drawing is active when the add-on raises the event,
        /// choosing a generator from the downloaded file's tool type; any failure, including an
        /// unknown tool type, is written to the command line instead of escaping to the add-on.
        /// </summary>
        public static void GeneratorHandler(object sender, ExtractedFileArg e)
        {
            // The meter is handed to the generator for progress and is stopped in finally even
            // when generation fails.
            ProgressMeter meter = new ProgressMeter();
            var doc = Application.DocumentManager.MdiActiveDocument;
            Common.Generator.IGenerator generator = null;
            Cadastre.TextureImageInfo textureInfo = null;
            try
            {
                switch (e.AppToolType)
                {
                    case AppToolType.Cadastre:
                        generator = new Cadastre.MapGenerator(e);
                        break;

                    case AppToolType.Vfk:
                        var vp = new Cadastre.VfkParser();
                        bool res = vp.CreateSvg(e);
                        // A false result from the parser means no SVG was produced, so generation
                        // is abandoned before a generator exists; the finally block still removes
                        // the download.
                        if (!res) throw new FileNotFoundException("\n" + SolveRia_Common_CS.LocalizationManager.GetString("ErrCadastreDataNotGenerated", '\n'));
                        // The map reads the SVG the parser wrote beside the download, e.g. "x.vfk"
                        // becomes "x.svg"; terrain is added only for the Cadastre type, not for
                        // VFK input.
                        generator = new Cadastre.MapGenerator(e) { SvgFromVfkFile = e.DownloadFile.Replace(".vfk", ".svg") };
                        break;

                    case AppToolType.Detail:
                        generator = new Detail.DetailGenerator(e);
                        break;

                    case AppToolType.Sandwich:
                        generator = new Sandwich.SandwichGenerator(e);
                        break;

                    default:
                        throw new NotSupportedException();
                }
                // The event is raised outside any command, so the drawing must be locked before
                // generators and terrain write to it.
                using (doc.LockDocument())
                {
                    generator.Generate(doc, meter, e.TransformPoint);

                    if (e.AppToolType == AppToolType.Cadastre)
                    {
                        var gen = (Cadastre.MapGenerator)generator;
                        // Only the first output texture is passed on; with no textures, terrain is
                        // generated with a null texture.
                        if (gen.aOutTextures != null && gen.aOutTextures.Count > 0)
                        {
                            textureInfo = gen.aOutTextures[0];
                        }

                        GenerateTerrain(e, doc, textureInfo);
                    }

                    // The generator's closing message is shown only when the download asks for a
                    // zoom update.
                    if (e.UpdateZoom) generator.ShowMessage(doc);
                }
            }
            catch (System.Exception exception)
            {
                // The full exception text and stack trace are printed, since this is the only
                // place handler errors are reported.
                doc.Editor.WriteMessage(SolveRia_Common_CS.LocalizationManager.GetString("ErrDuringGen", '\n') + ":\n" + exception.Message + "\nStack:" + exception.StackTrace + "\nToString:" + exception.ToString() + "\n");
            }
            finally
            {
                if (meter != null) meter.Stop();
                try
                {
                    // Download and XML files are deleted whether generation succeeded or not;
                    // deletion errors are swallowed so cleanup never masks the generation result.
                    if (e.DownloadFile != null && File.Exists(e.DownloadFile)) File.Delete(e.DownloadFile);
                    if (e.XmlFile != null && File.Exists(e.XmlFile)) File.Delete(e.XmlFile);
                }
                catch { }
            }
        }
        private static void GenerateTerrain(ExtractedFileArg e, Document curDoc, Cadastre.TextureImageInfo textureInfo)
        {
            var gen = new Cadastre.TerrainGenerator(curDoc);

            // Both paths are built by plain concatenation, so FilesDir is expected to end with a
            // directory separator.
            string jsonPath = Settings.Instance.FilesDir + "4a3fa9f53a7a8da7afe9f4ffa5b94620.txt";
            string pngPath = Settings.Instance.FilesDir + "ortho_4a3fa9f53a7a8da7afe9f4ffa5b94620.png";

            // Terrain is generated only when the catalogue delivered this file; otherwise the step
            // is skipped silently.
            if (File.Exists(jsonPath))
            {
                bool isSuccess = gen.Generate(jsonPath, pngPath, textureInfo);
                // The exception propagates to GeneratorHandler's catch, which reports it; the
                // downloaded files are still deleted there.
                if (!isSuccess) throw new InvalidOperationException("Terrain generation failed");
            }
        }

        /// <summary>
        /// Without the Session flag this runs in document context, so the entity prompt and
        /// extension dictionary read need no explicit lock.
        /// </summary>
        [CommandMethod("BTPARCEL")]
        public void CadastralInfo()
        {
            SetLocaleCulture();
            Document curDoc = Application.DocumentManager.MdiActiveDocument;
            Editor ed = curDoc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + SolveRia_Common_CS.LocalizationManager.GetString("PromptSelectCadastreEntity", '\n'));
            peo.AllowNone = false;
            PromptEntityResult pr = ed.GetEntity(peo);

            if (pr.Status == PromptStatus.OK)
            {
                var map = new Cadastre.MapGenerator(null);
                // The parcel id stored on the entity under "parcel" is read as a 64-bit integer; a
                // zero result means the entity carries no parcel, and nothing is opened.
                long parcelId = Convert.ToInt64(map.GetExtensionDict(curDoc, "parcel", pr.ObjectId, DxfCode.Int64));
                // Process.Start with a web address hands it to the shell, which opens the parcel
                // page in the default browser.
                if (parcelId != 0) Process.Start($"http://nahlizenidokn.cuzk.cz/ZobrazObjekt.aspx?&typ=parcela&id={parcelId}");
            }
        }
        #endregion COMMON
        #endregion COMMANDS_REGION
        #region SETTINGS
        [CommandMethod("BTSETTINGS", CommandFlags.Session)]
        public void Setting()
        {
            // Unlike the tool commands, settings do not subscribe GeneratorHandler, as no content
            // is generated from them.
            App.addon.OpenCatalogue(AddonCommand.Settings);
        }

        [CommandMethod("BTSETTINGS_LOCAL")]
        public void SettingLocal()
        {
            SetLocaleCulture();
            // The dialog is modal and owned by the main window; the using block disposes it after
            // it closes.
            using (var dlg = new Setting.SettingForm())
                Application.ShowModalDialog(Application.MainWindow.Handle, dlg);
        }
        #endregion
        #region ROOMS
        /// <summary>
        /// Tag insertion and the room table both use this block name, so tables find the tags
        /// inserted by BTROOMTAG.
        /// </summary>
        string roomBlockName = "BT_mistnost_popisek";

        [CommandMethod("BTROOMTAG")]
        public void Room()
        {
            RoomInternal();
        }
        [CommandMethod("BTTABROOM")]
        public void RoomTable()
        {
            RoomTableInternal();
        }
        public void RoomInternal()
        {
            SetLocaleCulture();
            Document curDoc = Application.DocumentManager.MdiActiveDocument;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + SolveRia_Common_CS.LocalizationManager.GetString("PromptRoomCurve", '\n'));
            peo.SetRejectMessage("\n" + SolveRia_Common_CS.LocalizationManager.GetString("ErrRoomCurveNotSelected", '\n'));
            peo.AddAllowedClass(typeof(Polyline), true);
            var per = curDoc.Editor.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            // Only closed or open polylines can be picked, as AddAllowedClass restricts the
            // prompt; the manager loads the tag block from the blocks directory file.
            var rm = new Room.RoomManager(Settings.Instance.BlocksDir + "popiska_mistnosti.dwg");
            try
            {
                rm.InsertRoomTag(curDoc, per.ObjectId, roomBlockName);
            }
            catch (System.Exception ex)
            {
                // Insertion errors end the command with only the message printed, not the stack
                // trace.
                curDoc.Editor.WriteMessage(ex.Message);
                return;
            }
        }
        public void RoomTableInternal()
        {
            SetLocaleCulture();
            var rm = new Room.RoomManager(Settings.Instance.BlocksDir + "popiska_mistnosti.dwg");
            // No document is passed here; the table is built from tags matching roomBlockName.
            rm.CreateRoomTable(roomBlockName);
        }
        #endregion

        #region LOCALIZATION
        private void SetLocaleCulture()
        {
            // CurrentCulture accepts the language code as given, while the UI culture is made
            // specific, e.g. a neutral "cs" becomes "cs-CZ", which the echoed name then shows.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(App.lang);
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(App.lang);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nCurrent UI culture is {0}.", System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
        }
        #endregion
    }

}
