/*
 * Lets the user drag a block reference with its attributes to an insertion point. Sampler turns
 * each cursor point into the stored position, kept in UCS coordinates. Update moves the block to
 * that position in world coordinates and refreshes every attribute from its definition while
 * keeping its text or field. Run starts the drag on a document and returns the prompt status.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using BIMTech_Common_CS;

namespace acad_mivovo.Room
{
    public class RoomJig : EntityJig
    {
        private readonly Matrix3d ucs;
        /// <summary>
        /// Maps each attribute reference id of the block to its attribute definition id. Every
        /// attribute in the block must have an entry, or Update throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<ObjectId, ObjectId> atts;
        /// <summary>
        /// Current insertion point in UCS coordinates. Sampler writes it, and Update maps it to
        /// world coordinates through ucs.
        /// </summary>
        private Point3d pos;
        private readonly Transaction tx;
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
            var br = (Entity as BlockReference);
            br.Position = pos.TransformBy(ucs);
            if (br.AttributeCollection.Count > 0)
            {
                foreach (ObjectId id in br.AttributeCollection)
                {
                    var attRef = tx.GetObject(id, OpenMode.ForRead) as AttributeReference;
                    if (attRef != null)
                    {
                        // Text and field are captured before SetAttributeFromBlock, which would
                        // otherwise replace them with the definition's values.
                        var aText = attRef.TextString;
                        Field aField = null;
                        if (attRef.HasFields)
                        {
                            aField = tx.GetObject(attRef.GetField(), OpenMode.ForRead) as Field;
                        }
                        attRef.UpgradeOpen();
                        var attDefId = atts[attRef.ObjectId];
                        var attDef = tx.GetObject(attDefId, OpenMode.ForRead) as AttributeDefinition;
                        attRef.SetAttributeFromBlock(attDef, br.BlockTransform);
                        // The attribute is placed at its definition transformed by the block, and
                        // AdjustAlignment then recomputes the positions of aligned text.
                        attRef.Position = attDef.Position.TransformBy(br.BlockTransform);
                        attRef.AdjustAlignment(br.Database);
                        if (aField != null)
                        {
                            // A new field is built from the old field code and evaluated, so its
                            // value is recomputed for the moved block.
                            var newField = new Field(aField.GetFieldCode());
                            newField.Evaluate();

                            attRef.SetField(newField);
                            tx.AddNewlyCreatedDBObject(newField, true);
                        }
                        else
                        {
                            attRef.TextString = aText;
                        }
                    }
                }
            }
            return true;
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {

            JigPromptPointOptions options = new JigPromptPointOptions("\n" + LocalizationManager.GetString("PromptInsertPoint"))
            {
                BasePoint = Point3d.Origin,
                UserInputControls = UserInputControls.NoZeroResponseAccepted
            };
            PromptPointResult ppr = prompts.AcquirePoint(options);
            if (ppr.Status != PromptStatus.OK) return SamplerStatus.Cancel;
            // The acquired point is mapped back into UCS with the inverse matrix, which matches
            // how Update applies ucs.
            Point3d newPos = ppr.Value.TransformBy(ucs.Inverse());
            // An unchanged point returns NoChange, so AutoCAD skips Update and the redraw.
            if (pos == newPos) return SamplerStatus.NoChange;
            pos = newPos;
            return SamplerStatus.OK;
        }
        /// <summary>
        /// Returns Error when no document is given; otherwise it returns the Drag status, e.g. OK
        /// on a picked point or Cancel on Esc.
        /// </summary>
        public PromptStatus Run(Document doc)
        {
            if (doc == null)
                return PromptStatus.Error;
            return doc.Editor.Drag(this).Status;
        }

    }
}
