/*
 * Keeps project settings as JSON text inside the active AutoCAD drawing, stored through
 * UserDataManager under one key on the drawing's block table. Reads and writes run on the UI
 * thread with the document locked and inside a transaction, and they report through the callback
 * they are given. A single lazily created instance is shared, and the coordinate-system offset is
 * never read from the drawing.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using SolveRia_Common_CS;
using TalriTor.Common.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;
using static acad_bimtools.Common.Controls.ControlExtensions;
using acad_bimtools.Common;

namespace TalriTor.Addon
{
    class ProjectSettingsCS : ProjectSettings
    {
        public static string SavingSettingsTransactionName = "TalriTor - saving settings";

        const string KEY_NAME = "project_settings";

        /// <summary>
        /// Lazy builds the single instance on the first use of Instance, thread-safely in its
        /// default mode.
        /// </summary>
        static readonly Lazy<ProjectSettingsCS> initializer = new Lazy<ProjectSettingsCS>(() => new ProjectSettingsCS());

        public static ProjectSettingsCS Instance { get => initializer.Value; }

        private ProjectSettingsCS() { }

        public override bool GetCoordinateSystemOffset(out TPoint3D offset)
        {
            // Always succeeds with a newly constructed TPoint3D; the drawing is never consulted.
            offset = new TPoint3D();
            return true;
        }

        public override void ReadSystemProperties(JsonCompletedCallback callback)
        {
            try
            {
                acad_bimtools.App.syncCtrl.InvokeOnUiThreadIfRequired(() =>
                {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    // With no active document nothing is read and the callback is not called.
                    if (doc != null)
                    {
                        using (doc.LockDocument())
                        {
                            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                            {
                                using (BlockTable blockTable = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable)
                                {
                                    // The settings are text data (DxfCode.Text) attached to the
                                    // block table object under KEY_NAME.
                                    string value = UserDataManager.Instance.ReadData(tr, KEY_NAME, blockTable.ObjectId, DxfCode.Text) as string;

                                    if (string.IsNullOrEmpty(value))
                                    {
                                        // Nothing saved yet, or an empty string: completes with
                                        // code 0 and no JSON.
                                        callback.Completed(0);
                                    }
                                    else
                                    {
                                        // JObject.Parse throws on text that is not a JSON object,
                                        // and the callback is then not reached.
                                        JObject json = JObject.Parse(value);
                                        callback.Completed(json, 0);
                                    }
                                }
                                // The read-only transaction is still committed, which ends it
                                // normally.
                                tr.Commit();
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + ex.InnerException?.Message);
            }
        }

        public override void WriteSystemProperties(JObject properties, IntCompletedCallback callback)
        {
            try
            {
                acad_bimtools.App.syncCtrl.InvokeOnUiThreadIfRequired(() =>
                {
                    Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    if (doc != null)
                    {
                        using (doc.LockDocument())
                        {
                            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                            {
                                using (BlockTable blockTable = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable)
                                {
                                    // Writes the JSON text of properties under the same key that
                                    // ReadSystemProperties reads.
                                    UserDataManager.Instance.WriteData(tr, KEY_NAME, blockTable.ObjectId, DxfCode.Text, properties.ToString());
                                }
                                tr.Commit();
                            }
                        }
                        // Success is reported only after the commit and outside the document lock;
                        // with no active document the callback is never called.
                        callback.Completed(0);
                    }
                });
            }
            catch (Exception ex)
            {
                // An error that reaches here is shown to the user, and the callback is not called.
                MessageBox.Show(ex.Message + "\n" + ex.InnerException?.Message);
            }
        }
    }
}
