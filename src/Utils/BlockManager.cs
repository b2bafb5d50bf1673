/*
 * Builds attributed blocks: CreateAttribute adds one attribute definition to a block definition,
 * and JigBlockWithAttributes inserts a reference to such a definition and lets the user place it.
 * The insert path opens the current space, appends a block reference, sets its scale, gives it an
 * attribute reference for each non-constant definition, and then hands the reference and an id map
 * to BlockEntityJig. Every object is created inside the caller's transaction, so the caller's
 * commit or abort decides whether a placed block is kept.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acad_bimtools.Common;

namespace acad_bimtools.Utils
{
    public class BlockManager
    {
        /// <summary>
        /// Dictionary name used to look up the drawing's annotation scale contexts for annotative
        /// blocks.
        /// </summary>
        private const string annoScalesDict = "ACDB_ANNOTATIONSCALES";

        /// <summary>
        /// Creates an attribute in a definition block.
        /// </summary>
        /// <param name="blockDef">Block definition record.</param>
        /// <param name="alignmentPoint">Insertion point of the attribute within the definition block.</param>
        /// <param name="blockAttr">Tag, prompt, text and display options of the attribute.</param>
        /// <param name="layerId">Layer of the attribute, or ObjectId.Null to keep the default.</param>
        /// <param name="textStyleId">Text style of the attribute, or ObjectId.Null to keep the default.</param>
        public void CreateAttribute(BlockTableRecord blockDef, Point3d alignmentPoint, BlockAttribute blockAttr, ObjectId layerId, ObjectId textStyleId)
        {
            using (AttributeDefinition attrDef = new AttributeDefinition())
            {
                // With middle-centre justification, AutoCAD anchors the text at AlignmentPoint, so
                // the attribute stays centred on the given point.
                attrDef.Justify = AttachmentPoint.MiddleCenter;
                attrDef.LockPositionInBlock = true;
                attrDef.Verifiable = false;
                attrDef.Preset = true;
                attrDef.Invisible = blockAttr.IsHidden;
                // IsHidden sets the attribute's own invisible flag, while AbsolutelyHidden
                // switches off the entity's visibility altogether.
                attrDef.Visible = !blockAttr.AbsolutelyHidden;

                // apply attribute layer
                if (layerId != ObjectId.Null)
                {
                    attrDef.LayerId = layerId;
                }

                // apply attribute text style
                if (textStyleId != ObjectId.Null)
                {
                    attrDef.TextStyleId = textStyleId;
                }

                attrDef.AlignmentPoint = alignmentPoint;
                // Position gets the same point as AlignmentPoint so both anchors agree.
                attrDef.Position = alignmentPoint;
                attrDef.Prompt = blockAttr.Prompt;
                attrDef.Tag = blockAttr.Tag;
                attrDef.TextString = blockAttr.Text;
                attrDef.Height = blockAttr.TextHeight;
                // A width factor of zero, which is what an unset double holds, falls back to 1;
                // for example 0 becomes 1, and 0.8 stays 0.8.
                attrDef.WidthFactor = blockAttr.WidthFactor == 0 ? 1 : blockAttr.WidthFactor;
                // Appending needs blockDef to be open for write.
                blockDef.AppendEntity(attrDef);
                blockDef.Database.TransactionManager.TopTransaction.AddNewlyCreatedDBObject(attrDef, true);
            }
        }

        /// <summary>
        /// Returns false when btr is null or the jig ends with any status other than OK, and true
        /// otherwise.
        /// </summary>
        public bool JigBlockWithAttributes(BlockTableRecord btr, Transaction tx, Document doc, ObjectId textStyleId)
        {
            if (btr != null)
            {
                // CurrentSpaceId is either model space or the active layout, so the block goes
                // wherever the user is drawing.
                using (var cs = tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord)
                {
                    BlockReference br = new BlockReference(new Point3d(0, 0, 0), btr.ObjectId);
                    // Moves the origin insertion point into the current UCS before any attributes
                    // are made from it.
                    br.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    cs.AppendEntity(br);
                    tx.AddNewlyCreatedDBObject(br, true);

                    Dictionary<ObjectId, ObjectId> references;
                    if (btr.Annotative == AnnotativeStates.True)
                    {
                        ObjectContextCollection contextCollection = doc.Database.ObjectContextManager.GetContextCollection(annoScalesDict);
                        // Annotative blocks take the drawing's current annotation scale instead of
                        // an explicit scale factor.
                        br.AddContext(contextCollection.CurrentContext);
                    }
                    else
                    {
                        br.ScaleFactors = new Scale3d(br.UnitFactor);
                    }

                    // Maps each new attribute reference id to the id of its definition, so the jig
                    // can relate the two while it moves the block.
                    references = new Dictionary<ObjectId, ObjectId>();
                    if (btr.HasAttributeDefinitions == true)
                    {
                        foreach (ObjectId ai in btr)
                        {
                            AttributeDefinition ad = tx.GetObject(ai, OpenMode.ForRead) as AttributeDefinition;
                            if (ad != null)
                            {
                                // Constant attributes are stored only in the definition, so they
                                // get no reference.
                                if (ad.Constant == false)
                                {
                                    AttributeReference ar = new AttributeReference();
                                    // Copies the definition's properties and places the attribute
                                    // by the reference's current transform, which already includes
                                    // the UCS and the scale.
                                    ar.SetAttributeFromBlock(ad, br.BlockTransform);
                                    ar.TextString = ad.TextString;

                                    // apply attribute text style
                                    if (textStyleId != ObjectId.Null)
                                    {
                                        ar.TextStyleId = textStyleId;
                                    }

                                    ObjectId refId = br.AttributeCollection.AppendAttribute(ar);
                                    // Must come after AppendAttribute, because the object needs to
                                    // be database-resident before it is registered with the
                                    // transaction.
                                    tx.AddNewlyCreatedDBObject(ar, true);
                                    references.Add(refId, ad.ObjectId);
                                }
                            }
                        }
                    }

                    // Place block by mouse clicks
                    Room.RoomJig PlaceJig = new Room.RoomJig(doc.Editor.CurrentUserCoordinateSystem, tx, br, references);
                    if (PlaceJig.Run() != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }
    }
}
