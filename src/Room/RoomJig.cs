/*
 * Lets the user drag a block reference to its insertion point while keeping its attributes placed
 * and filled. Sampler reads each cursor point and stores it in UCS coordinates, and Update moves
 * the block back into world coordinates. Update then rebuilds every attribute from its definition
 * and keeps the existing text or field. The caller supplies the open transaction and a map from
 * each attribute reference to its definition, and starts the drag with Run.
 */
using System.Collections.Generic;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

using SolveRia_Common_CS;

namespace acad_bimtools.Room
{
    public class RoomJig : EntityJig
    {
        Matrix3d ucs;
        Point3d pos;
        /// <summary>
        /// Maps every attribute reference id of the block to its attribute definition id; a missing
        /// entry makes Update throw.
        /// </summary>
        Dictionary<ObjectId, ObjectId> atts;
        /// <summary>
        /// The caller's open transaction, used to open attributes and to own fields created during
        /// the drag.
        /// </summary>
        Transaction tx;

        public RoomJig(Matrix3d ucs, Transaction tx, BlockReference br, Dictionary<ObjectId, ObjectId> atts)
            : base(br)
        {
            this.ucs = ucs;
            pos = br.Position;
            this.atts = atts;
            this.tx = tx;
        }

        protected override bool Update()
        {
            BlockReference br = Entity as BlockReference;
            br.Position = pos.TransformBy(ucs);

            if (br.AttributeCollection.Count > 0)
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    // Text and field are captured before the reset, because SetAttributeFromBlock
                    // takes its values from the definition and would replace the text.
                    DBObject obj = tx.GetObject(id, OpenMode.ForRead);
                    AttributeReference ar = obj as AttributeReference;
                    if (ar != null)
                    {
                        var txt = ar.TextString;
                        Field field = null;
                        if (ar.HasFields) field = tx.GetObject(ar.GetField(), OpenMode.ForRead) as Field;

                        ar.UpgradeOpen();
                        ObjectId att_id = atts[ar.ObjectId];
                        var ad = (AttributeDefinition)tx.GetObject(att_id, OpenMode.ForRead);
                        ar.SetAttributeFromBlock(ad, br.BlockTransform);
                        // Places the definition through the block transform, so rotation, scale
                        // and UCS are kept.
                        ar.Position = ad.Position.TransformBy(br.BlockTransform);
                        ar.AdjustAlignment(br.Database);

                        //set field if exists
                        if (field != null)
                        {
                            // A fresh field is built from the old field code and evaluated, so the
                            // value is recalculated for the new position instead of reusing the
                            // old field object.
                            var field_n = new Field(field.GetFieldCode());
                            field_n.Evaluate();
                            ar.SetField(field_n);
                            tx.AddNewlyCreatedDBObject(field_n, true);
                        }
                        else ar.TextString = txt;
                    }
                }
            }
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            JigPromptPointOptions ppo = new JigPromptPointOptions("\n" + LocalizationManager.GetString("PromptInsertPoint", '\n'));
            ppo.BasePoint = Point3d.Origin;
            ppo.UserInputControls = UserInputControls.NoZeroResponseAccepted;
            PromptPointResult res = prompts.AcquirePoint(ppo);
            if (res.Status != PromptStatus.OK)
                return SamplerStatus.Cancel;

            // The point is stored in UCS coordinates by applying the inverse matrix; Update
            // applies ucs again to get the world position.
            Point3d p = res.Value.TransformBy(ucs.Inverse());
            // Test for change (user in control?)
            if (pos == p)
                return SamplerStatus.NoChange;
            // Update point and return
            pos = p;
            return SamplerStatus.OK;
        }

        public PromptStatus Run() => Run(Application.DocumentManager.MdiActiveDocument);

        public PromptStatus Run(Document doc)
        {
            if (doc == null)
                return PromptStatus.Error;
            // Editor.Drag calls Sampler and Update repeatedly until the user picks or cancels; a
            // missing document yields Error without dragging.
            return doc.Editor.Drag(this).Status;
        }
    }
}
