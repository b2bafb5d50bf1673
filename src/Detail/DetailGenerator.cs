using System.IO;
using acad_bimtools.Common;
using acad_bimtools.Common.Generator;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using BIMTech_Common_CS;

namespace acad_bimtools.Detail
{
    /// <summary>
    /// Places a delivered construction detail: the contents of its drawing become a block named after
    /// the detail, inserted where the user points at the scale that the detail's XML gives. A block of
    /// that name already in the drawing is reused as it is.
    /// </summary>
    public class DetailGenerator : BaseGenerator
    {
        private string placedName;

        public DetailGenerator(ExtractedFileArg fileArgs) : base(fileArgs)
        {
        }

        public override void Generate(Document targetDoc, ProgressMeter pm, Point2D transformPoint)
        {
            placedName = null;
            if (fileArgs.DownloadFile == null || !File.Exists(fileArgs.DownloadFile))
                throw new FileNotFoundException("\n" + LocalizationManager.GetString("ErrDetailDataNotFound"));
            var detail = fileArgs.XmlFile != null ? XmlParser.DeserializeElement<Objects.Detail>(fileArgs.XmlFile) : new Objects.Detail();
            var name = string.IsNullOrEmpty(detail.Name) ? Path.GetFileNameWithoutExtension(fileArgs.DownloadFile) : detail.Name;

            // The point is asked first, so a cancelled prompt leaves the drawing unchanged.
            var ppr = targetDoc.Editor.GetPoint(new PromptPointOptions("\n" + LocalizationManager.GetString("PromptInsertPoint")));
            if (ppr.Status != PromptStatus.OK) return;

            var db = targetDoc.Database;
            using (var tx = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
                ObjectId blockId;
                if (bt.Has(name))
                {
                    blockId = bt[name];
                }
                else
                {
                    using (var source = new Database(false, true))
                    {
                        source.ReadDwgFile(fileArgs.DownloadFile, FileShare.Read, true, "");
                        blockId = db.Insert(name, source, true);
                    }
                }

                var space = (BlockTableRecord)tx.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                using (var blockRef = new BlockReference(ppr.Value.TransformBy(targetDoc.Editor.CurrentUserCoordinateSystem), blockId))
                {
                    blockRef.ScaleFactors = new Scale3d(detail.Scale > 0 ? detail.Scale : 1);
                    space.AppendEntity(blockRef);
                    tx.AddNewlyCreatedDBObject(blockRef, true);
                }

                tx.Commit();
            }

            placedName = name;
        }

        public override void ShowMessage(Document targetDoc)
        {
            if (placedName != null)
                targetDoc.Editor.WriteMessage("\n" + LocalizationManager.GetString("MsgDetailDone") + ": " + placedName + "\n");
        }
    }
}
