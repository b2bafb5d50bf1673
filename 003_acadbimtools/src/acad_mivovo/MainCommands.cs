/*
 * Registers the add-in's commands. Most of them open a catalogue page through App.addon, which
 * later hands back downloaded files through the ProcessAcad event, and GeneratorHandler turns
 * those files into drawing content. Each catalogue command calls RegisterHandler before
 * OpenCatalogue, so the handler is attached by the time files arrive. GeneratorHandler picks a
 * generator by tool type, draws under a document lock, adds terrain for cadastre maps, and then
 * deletes the temporary files whatever the outcome. The other commands show a parcel stored on a
 * picked entity in the browser, open the settings, or place room tags and room tables, setting the
 * thread culture from App.lang first.
 */
using acad_mivovo.Cadastre;
using acad_mivovo.Common;
using acad_mivovo.Common.Generator;
using acad_mivovo.Detail;
using acad_mivovo.Room;
using acad_mivovo.Setting;
using acad_mivovo.Sandwich;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using BIMTech_Common_CS;
using BIMTech_Common_CS.Addon;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace acad_mivovo
{
    public class MainCommands
    {
        /// <summary>
        /// Shared by RoomInternal and RoomTableInternal, so both commands work with the same block
        /// name.
        /// </summary>
        private string roomBlockName = "BT_mistnost_popisek";

        [CommandMethod("BTELECTRONICSIGNATURE", CommandFlags.Session)]
        public void ElectronicSignature()
        {
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.SigningTool);
        }
        [CommandMethod("BTCADASTRE", CommandFlags.Session)]
        public void Cadastre()
        {
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.Cadastre);
        }

        [CommandMethod("BTDETAILS", CommandFlags.Session)]
        public void CadDetail()
        {
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.CADDetails);
        }
        public static async Task CallCommandAsync(string cmd)
        {
        }

        [CommandMethod("BTSANDWICHES", CommandFlags.Session)]
        public void Sandwich()
        {
            // The hatch folder is put on the support path before the catalogue opens.
            SandwichCommon();
            RegisterHandler();
            App.addon.OpenCatalogue(AddonCommand.Sandwiches);
        }
        /// <summary>
        /// Reads Preferences.Files.SupportPath through late-bound reflection calls on the AutoCAD
        /// application object, and appends HatchDir when it is not already there.
        /// </summary>
        private void SandwichCommon()
        {
            string hatchDir = Settings.Instance.HatchDir;
            object acApp = Application.AcadApplication;

            object preferences = acApp.GetType().InvokeMember(
                "Preferences",
                BindingFlags.GetProperty,
                null,
                acApp,
                null
            );
            object files = preferences.GetType().InvokeMember(
                "Files",
                BindingFlags.GetProperty,
                null,
                preferences,
                null
            );
            string oldPath = (string)files.GetType().InvokeMember(
                    "SupportPath",
                    BindingFlags.GetProperty,
                    null,
                    files,
                    null
                );               
                // Whole entries are compared without regard to case, so repeated runs add the
                // directory only once; e.g. "A;B;" with HatchDir "H" becomes "A;B;H".
                if (!oldPath.Split(';').Contains(hatchDir, StringComparer.OrdinalIgnoreCase))
                {
                    oldPath = oldPath.TrimEnd(';') + ";" + hatchDir;
                    files.GetType().InvokeMember(
                        "SupportPath",
                        BindingFlags.SetProperty,
                        null,
                        files,
                        new object[] { oldPath }
                    );
               
                }
        }
        /// <summary>
        /// Removing before adding keeps exactly one subscription, so running several catalogue
        /// commands does not make GeneratorHandler run more than once per delivery; the handler is
        /// static, as the host makes an instance of this class for each document.
        /// </summary>
        private void RegisterHandler()
        {
            App.addon.ProcessAcad -= GeneratorHandler;
            App.addon.ProcessAcad += GeneratorHandler;
        }

        /// <summary>
        /// Exceptions are written to the command line instead of propagating, and the finally block
        /// stops the progress meter and removes the downloaded, XML and converted SVG files even
        /// after a failure.
        /// </summary>
        public static void GeneratorHandler(object sender, ExtractedFileArg e)
        {
            ProgressMeter progressMeter = new ProgressMeter();
            Document curDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            IGenerator generator = null;
            TextureImageInfo textureInfo = null;
            try
            {
                switch (e.AppToolType)
                {
                    case AppToolType.Cadastre:
                        generator = new MapGenerator(e);
                        break;
                    // A VFK download is first converted to an SVG, which is then drawn by the same
                    // map generator that draws cadastre maps.
                    case AppToolType.Vfk:
                        var vfkParser = new VfkParser();
                        if (!vfkParser.CreateSvg(e))
                        {
                            throw new FileNotFoundException(
                                "\n" + LocalizationManager.GetString("ErrCadastreDataNotGenerated")
                                );
                        }
                        // The SVG path is the download path with ".vfk" replaced, e.g. parcels.vfk
                        // gives parcels.svg. It is stored on the generator so the finally block
                        // can delete it.
                        generator = new MapGenerator(e) { SvgFromVfkFile = e.DownloadFile.Replace(".vfk", ".svg") };
                        break;
                    case AppToolType.Detail:
                        generator = new DetailGenerator(e);
                        break;
                    case AppToolType.Sandwich:
                        generator = new SandwichGenerator(e);
                        break;
                    // An unknown tool type throws here and ends in the catch message, with nothing
                    // drawn.
                    default:
                        throw new NotSupportedException();
                }
                // The commands run in session context, so the document must be locked before the
                // generator writes to its database.
                using (DocumentLock dl = curDoc.LockDocument())
                {
                    generator.Generate(curDoc, progressMeter, e.TransformPoint);
                    // Terrain is added only for the Cadastre type, not for VFK input. It receives
                    // the first texture the map generator produced, or null when there is none.
                    if (e.AppToolType == AppToolType.Cadastre)
                    {
                        var cadastreGenerator = (MapGenerator)generator;
                        if (cadastreGenerator.aOutTextures != null && cadastreGenerator.aOutTextures.Count > 0)
                        {
                            textureInfo = cadastreGenerator.aOutTextures[0];
                        }
                        GenerateTerrain(e, curDoc, textureInfo);
                    }
                    // The generator's closing message is shown only when the catalogue asked for a
                    // zoom update.
                    if (e.UpdateZoom)
                    { 
                        generator.ShowMessage(curDoc);
                    }
                }
            }
            catch (System.Exception ex)
            {
                curDoc.Editor.WriteMessage(LocalizationManager.GetString("ErrDuringGen") + ":\n" + ex.Message + "\nStack:" + ex.StackTrace + "\nToString:" + ex.ToString() + "\n");
            }
            finally
            {
                if (progressMeter != null)
                {
                    progressMeter.Stop();
                }
                // Cleanup errors are swallowed, so a locked temporary file cannot replace the
                // generation result with an exception.
                try
                {
                    if (e.DownloadFile != null && File.Exists(e.DownloadFile))
                    {
                        File.Delete(e.DownloadFile);
                    }
                    if (e.XmlFile != null && File.Exists(e.XmlFile))
                    {
                        File.Delete(e.XmlFile);
                    }
                    if(generator != null && generator is MapGenerator)
                    {
                        string svgFromVfk = (generator as MapGenerator).SvgFromVfkFile;
                        // SvgFromVfkFile stays null for plain cadastre maps, and File.Exists
                        // returns false for null, so nothing is deleted then.
                        if (File.Exists(svgFromVfk))
                        {
                            File.Delete(svgFromVfk);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Terrain is drawn only when the fixed terrain file exists; otherwise the call does
        /// nothing. A failed generation throws, and GeneratorHandler reports it.
        /// </summary>
        private static void GenerateTerrain(ExtractedFileArg e, Document curDoc, TextureImageInfo textureInfo)
        {
            TerrainGenerator terrGenerator = new TerrainGenerator(curDoc);
            string terrainFilePath = "C:\\Projects\\0\\terr\\4a3fa9f53a7a8da7afe9f4ffa5b94620.txt";
            string terrainTextureFile = "C:\\Projects\\0\\terr\\ortho_4a3fa9f53a7a8da7afe9f4ffa5b94620.png";
            if (File.Exists(terrainFilePath))
            {
                if (!terrGenerator.Generate(terrainFilePath, terrainTextureFile, textureInfo))
                {
                    throw new InvalidOperationException("Terrain generation failed");
                }
            }
        }

        /// <summary>
        /// Opens the land-register page of the parcel attached to a picked entity.
        /// </summary>
        [CommandMethod("BTPARCEL", CommandFlags.Modal)]
        public void CadastralInfo()
        {
            SetLocaleCulture();
            Document curDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = curDoc.Editor;
            PromptEntityOptions peo = new PromptEntityOptions("\n" + LocalizationManager.GetString("PromptSelectCadastreEntity"));
            peo.AllowNone = false;
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK)
            {
                return;
            }
            MapGenerator mapGenerator = new MapGenerator(null);
            // The parcel id is read from the entity's extension dictionary under the key "parcel".
            // Convert.ToInt64 turns a missing (null) value into 0, which skips the browser.
            long parcel = Convert.ToInt64(mapGenerator.GetExtensionDict(curDoc, "parcel", per.ObjectId, DxfCode.Int64));
            if (parcel != 0)
            {
                // Open the URL in the default browser
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = string.Format("http://nahlizenidokn.cuzk.cz/ZobrazObjekt.aspx?&typ=parcela&id={0}", parcel),
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
        }

        [CommandMethod("BTSETTINGS", CommandFlags.Session)]
        public void Setting()
        {
            App.addon.OpenCatalogue(AddonCommand.Settings);
        }

        [CommandMethod("BTSETTINGS_LOCAL", CommandFlags.Modal)]
        public void SettingLocal()
        {
            SetLocaleCulture();
            using (var s = new SettingForm())
                // The form is modal and parented to the AutoCAD main window, so the drawing is
                // blocked until the form closes.
                Application.ShowModalDialog(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle, s);
        }

        [CommandMethod("BTROOMTAG", CommandFlags.Modal)]
        public void Room()
        {
            RoomInternal();
        }
        [CommandMethod("BTTABROOM", CommandFlags.Modal)]
        public void RoomTable()
        {
            RoomTableInternal();
        }

        public void RoomInternal()
        {
            SetLocaleCulture();
            Document curDoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            PromptEntityOptions opts_selectroom = new PromptEntityOptions("\n" + LocalizationManager.GetString("PromptRoomCurve"));
            opts_selectroom.SetRejectMessage("\n" + LocalizationManager.GetString("ErrRoomCurveNotSelected"));
            // Exact class match is required, so only Polyline entities are accepted and any other
            // curve gets the reject message.
            opts_selectroom.AddAllowedClass(typeof(Polyline), true);
            PromptEntityResult rresult = curDoc.Editor.GetEntity(opts_selectroom);
            if (rresult.Status != PromptStatus.OK)
                return;
            string blockNameLoc = roomBlockName;

            // The block file name is appended directly to BlocksDir, so that setting must end with
            // a path separator.
            RoomManager roomM = new RoomManager(Settings.Instance.BlocksDir + "popiska_mistnosti.dwg");
            // Insertion errors are written to the command line rather than thrown.
            try
            {
                roomM.InsertRoomTag(curDoc, rresult.ObjectId, blockNameLoc);
            }
            catch (System.Exception ex)
            {
                curDoc.Editor.WriteMessage(ex.Message);
            }
        }
        public void RoomTableInternal()
        {
            SetLocaleCulture();
            RoomManager roomM = new RoomManager(Settings.Instance.BlocksDir + "popiska_mistnosti.dwg");
            roomM.CreateRoomTable(roomBlockName);
        }

        /// <summary>
        /// Sets both cultures from App.lang so that localized prompts and number formats follow the
        /// chosen language. The modal commands call it before building any prompt text.
        /// </summary>
        private void SetLocaleCulture()
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(App.lang);
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(App.lang);
        }
    }
}
