/*
 * Reads a layered sandwich description from the XML file in the extracted arguments and draws it
 * as a new block in the active drawing. Generate does all the work in one transaction. It sizes
 * every dimension from the sandwich's Scale, creates three BT_ layers and a text style, and builds
 * a uniquely named block. The block holds one strip per material (hatched where a pattern is
 * given), a leader ending in a circle, attribute definitions, and a list of material names and
 * widths. It then inserts a reference at the UCS origin, copies the non-constant attributes onto
 * it and hands it to Room.RoomJig for placement; the transaction is committed only when the jig
 * returns OK.
 */
using acad_bimtools.Common;
using acad_bimtools.Common.Generator;
using acad_bimtools.Properties;
using acad_bimtools.Sandwich.Objects;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using BIMTech_Common_CS;

using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;

using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using SandwichObjects = acad_bimtools.Sandwich.Objects;

namespace acad_bimtools.Sandwich
{
    /// <summary>
    /// Handles generation of sandwich cross-section
    /// </summary>
    public class SandwichGenerator : BaseGenerator
    {
        /// <summary>
        /// Estimated drawing width of one character at Scale 1. It is multiplied by a name's length
        /// and by Scale to find the widest material name, which positions the thickness column.
        /// </summary>
        const double TEXT_WIDTH = 1.8;

        public SandwichGenerator(ExtractedFileArg fileArgs) : base(fileArgs)
        {

        }


        /// <summary>
        /// SandwichType 1 stacks the layers along X and uses Y for the drawn width; any other value
        /// stacks them along Y. Works on the MDI active document's database and editor.
        /// </summary>
        public override void Generate(Document targetDoc, ProgressMeter pm, Point2D transformPoint = default)
        {
            Settings settings = Settings.Default;
            SandwichObjects.Sandwich sandwich = null;

            // A null or missing XmlFile leaves sandwich null, and the check below then throws the
            // localized exception. A deserialization that yields null ends the same way.
            if (fileArgs.XmlFile != null && File.Exists(fileArgs.XmlFile))
            {
                sandwich = XmlParser.DeserializeElement<SandwichObjects.Sandwich>(fileArgs.XmlFile);
            }
            if (sandwich == null) throw new System.Exception("\n" + $"{LocalizationManager.GetString("ErrSandwichDataNotFound")}");

            // Every size below grows linearly with Scale. At Scale 1: text height 2, tag text 3,
            // row step stext 4, hatch gap 6, drawn strip width 40. koef is 0.04, so a 250 mm layer
            // is drawn 10 units thick.
            double txtHeight = sandwich.Scale * 2.0;

            double txtHeight02 = sandwich.Scale * 3;


            double stext = sandwich.Scale * 4;

            double hatchSize = sandwich.Scale * 6;
            double sandWidthCoeff = sandwich.Scale * 40;
            double koef = sandwich.Scale / 25.0;

            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;

            LayerManager lman = new LayerManager();

            // Three layers carry the block's parts: strips and boundary lines, then leader, labels
            // and attributes, then hatches. Each name is BT_ plus a localized string.
            ObjectId matLayer = lman.CreateLayer(doc, $"BT_{LocalizationManager.GetString("SandwichLayerLayer")}", Color.FromColorIndex(ColorMethod.ByAci, 1), LineWeight.LineWeight025);
            ObjectId matLayerKrat = lman.CreateLayer(doc, $"BT_{LocalizationManager.GetString("SandwichTagLayer")}", Color.FromColorIndex(ColorMethod.ByAci, 84), LineWeight.LineWeight018);
            ObjectId hatchLayer = lman.CreateLayer(doc, $"BT_{LocalizationManager.GetString("HatchLayer")}", Color.FromColorIndex(ColorMethod.ByAci, 251), LineWeight.LineWeight018);

            StyleManager sman = new StyleManager();
            // The text style is named after the scale, for example BT_1 for Scale 1, so sandwiches
            // of different scales get separate styles with their own height.
            ObjectId textStyleId = sman.CreateTextStyle(doc, $"BT_{sandwich.Scale}", txtHeight, settings.Font, false, false, settings.WidthFactor, 0);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                using (BlockTable bt = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable)
                {

                    // Picks a name not yet in the block table. If Wall exists, it tries Wall 2,
                    // then Wall 3, and so on.
                    string blockName = sandwich.Name;
                    int suffix = 2;
                    while (bt.Has(blockName))
                    {
                        blockName = string.Format("{0} {1}", sandwich.Name, suffix);
                        suffix++;
                    }

                    using (BlockTableRecord btr = new BlockTableRecord())
                    {
                        btr.Name = blockName;

                        // The block table was opened for read, so it must be upgraded to write
                        // before Add.
                        bt.UpgradeOpen();
                        ObjectId btrId = bt.Add(btr);
                        tr.AddNewlyCreatedDBObject(btr, true);

                        // base line for width
                        Line baseLine = null;
                        // The base line is the first boundary, at coordinate 0, and spans the
                        // drawn width sandWidthCoeff. Each layer later adds its own far boundary
                        // line.
                        if (sandwich.SandwichType == 1)
                            baseLine = new Line(new Point3d(0.0, 0.0, 0.0), new Point3d(0.0, sandWidthCoeff, 0.0));
                        else
                            baseLine = new Line(new Point3d(0.0, 0.0, 0.0), new Point3d(sandWidthCoeff, 0.0, 0.0));
                        baseLine.LayerId = matLayer;
                        btr.AppendEntity(baseLine);
                        tr.AddNewlyCreatedDBObject(baseLine, true);

                        // Running offset along the stacking axis. After the loop it equals the
                        // total drawn thickness, which is reused as krYShift.
                        double currY = 0.0;

                        Vector3d normal = new Vector3d(0, 0, 1);

                        // Sorts by Order ascending. For types other than 1, the reverse puts the
                        // highest Order at offset 0, the bottom of the vertical stack. A null
                        // Materials list makes OrderBy throw.
                        var materials = sandwich.Materials.OrderBy(x => x.Order).ToList();
                        if (sandwich.SandwichType != 1)
                            materials.Reverse();

                        foreach (SandwichObjects.Material layer in materials)
                        {
                            // Layer thickness in drawing units; for example, Width 100 at Scale 1
                            // gives 4.
                            double layerHeight = layer.Width * koef;

                            // hatch
                            if (!string.IsNullOrEmpty(layer.Hatch))
                            {
                                // The closed rectangle spans currY to currY+layerHeight across the
                                // full width. It exists only to give the hatch a boundary loop.
                                Polyline hatchRectangle = new Polyline(4);
                                hatchRectangle.LayerId = matLayer;

                                if (sandwich.SandwichType == 1)
                                {
                                    hatchRectangle.AddVertexAt(0, new Point2d(currY, 0), 0, 0, 0);
                                    hatchRectangle.AddVertexAt(1, new Point2d(currY + layerHeight, 0), 0, 0, 0);
                                    hatchRectangle.AddVertexAt(2, new Point2d(currY + layerHeight, sandWidthCoeff), 0, 0, 0);
                                    hatchRectangle.AddVertexAt(3, new Point2d(currY, sandWidthCoeff), 0, 0, 0);
                                }
                                else
                                {
                                    hatchRectangle.AddVertexAt(0, new Point2d(0, currY), 0, 0, 0);
                                    hatchRectangle.AddVertexAt(1, new Point2d(0, currY + layerHeight), 0, 0, 0);
                                    hatchRectangle.AddVertexAt(2, new Point2d(sandWidthCoeff, currY + layerHeight), 0, 0, 0);
                                    hatchRectangle.AddVertexAt(3, new Point2d(sandWidthCoeff, currY), 0, 0, 0);
                                }
                                hatchRectangle.Closed = true;

                                ObjectId hatchRectId = btr.AppendEntity(hatchRectangle);
                                tr.AddNewlyCreatedDBObject(hatchRectangle, true);

                                ObjectIdCollection objectIdCollection = new ObjectIdCollection();
                                objectIdCollection.Add(hatchRectId);

                                // The hatch is added to the block and to the transaction before
                                // Associative is set and the loop is appended, so the loop can
                                // refer to the rectangle already in the database. The pattern name
                                // comes from Hatch as a custom-defined pattern, and its scale
                                // follows Scale.
                                using (Hatch hatch = new Hatch())
                                {
                                    hatch.LayerId = hatchLayer;
                                    hatch.Normal = normal;
                                    hatch.Elevation = 0.0;
                                    hatch.PatternScale = sandwich.Scale;
                                    hatch.SetHatchPattern(HatchPatternType.CustomDefined, layer.Hatch);
                                    btr.AppendEntity(hatch);
                                    tr.AddNewlyCreatedDBObject(hatch, true);
                                    hatch.Associative = true;
                                    hatch.AppendLoop(HatchLoopTypes.Default, objectIdCollection);
                                    hatch.EvaluateHatch(true);
                                }

                                // After evaluation the hatch holds its loop geometry, so the
                                // temporary rectangle is erased from the block.
                                hatchRectangle.Erase(true);
                            }

                            // delimiter line for width
                            Line endLine = null;
                            // The far boundary of this layer. Strips without a hatch still get
                            // this line, so every material is outlined.
                            if (sandwich.SandwichType == 1)
                                endLine = new Line(new Point3d(currY + layerHeight, 0.0, 0.0), new Point3d(currY + layerHeight, sandWidthCoeff, 0.0));
                            else
                                endLine = new Line(new Point3d(0.0, currY + layerHeight, 0.0), new Point3d(sandWidthCoeff, currY + layerHeight, 0.0));


                            endLine.LayerId = matLayer;
                            // Advancing after endLine has been built makes the next strip start
                            // where this one ended.
                            currY += layerHeight;
                            btr.AppendEntity(endLine);
                            tr.AddNewlyCreatedDBObject(endLine, true);
                        }

                        // krat
                        double krYShift = currY;
                        double krXShift = 0.0;
                        double krYShiftCircle = 0.0;
                        // The leader starts at the middle of the thickness of the first drawn
                        // strip. An empty material list makes this index throw.
                        double krWidth = materials[0].Width * koef;
                        Polyline krat = null;
                        
                        // horizontal krat
                        if (sandwich.SandwichType == 1)
                        {
                            // Type 1: the leader runs right from the first strip's middle at
                            // height stext to krXShift, which lies hatchSize past the stack, and
                            // then up to krYShiftCircle. Example at Scale 1 with three layers 20
                            // units thick in total: krXShift is 26 and krYShiftCircle is 8+12=20.
                            krXShift = 0.0 + krYShift + hatchSize;
                            krYShiftCircle = stext * 2 + stext * materials.Count;

                            krat = new Polyline(3);
                            krat.AddVertexAt(0, new Point2d(0.0 + krWidth / 2, stext), 0, 0, 0);
                            krat.AddVertexAt(1, new Point2d(krXShift, stext), 0, 0, 0);
                            krat.AddVertexAt(2, new Point2d(krXShift, krYShiftCircle), 0, 0, 0);

                        }
                        else // vertical krat
                        {
                            // Other types: a single vertical segment at x=stext rises from the
                            // first strip's middle. It ends past the stack by stext plus one row
                            // per material; a 20-unit stack of three layers at Scale 1 gives
                            // 20+4+12=36.
                            krXShift = stext;
                            krYShiftCircle = krYShift + stext + stext * materials.Count;

                            krat = new Polyline(2);
                            krat.AddVertexAt(0, new Point2d(stext, 0.0 + krWidth / 2), 0, 0, 0);
                            krat.AddVertexAt(1, new Point2d(stext, krYShiftCircle), 0, 0, 0);
                        }

                        krat.LayerId = matLayerKrat;
                        btr.AppendEntity(krat);
                        tr.AddNewlyCreatedDBObject(krat, true);

                        // A circle of radius stext sits directly above the leader's end. Its
                        // center is also the tag attribute's position, (26,24) in the type 1
                        // example.
                        Circle circle = new Circle(new Point3d(krXShift, krYShiftCircle + stext, 0.0), normal, stext);
                        circle.LayerId = matLayerKrat;
                        btr.AppendEntity(circle);
                        tr.AddNewlyCreatedDBObject(circle, true);


                        // The tag attribute holds the sandwich mark, default S1, in the larger
                        // txtHeight02. AlignmentPoint and Position are both set to the circle
                        // center, so the MiddleCenter justification centers the text there.
                        using (AttributeDefinition attDef0 = new AttributeDefinition())
                        {
                            attDef0.Justify = AttachmentPoint.MiddleCenter;
                            attDef0.LockPositionInBlock = true;
                            attDef0.Verifiable = true;
                            attDef0.Preset = true;
                            attDef0.TextStyleId = textStyleId;
                            attDef0.LayerId = matLayerKrat;

                            attDef0.AlignmentPoint = new Point3d(krXShift, krYShiftCircle + stext, 0.0);
                            attDef0.Position = new Point3d(krXShift, krYShiftCircle + stext, 0.0);
                            attDef0.Prompt = $"{LocalizationManager.GetString("PromptSandwichTag")}: ";
                            attDef0.Tag = "OZNACENI_SKLADBY";

                            // default value
                            attDef0.TextString = "S1";

                            attDef0.Height = txtHeight02;
                            attDef0.WidthFactor = settings.WidthFactor;
                            btr.AppendEntity(attDef0);
                        }

                        // U-value
                        if (!string.IsNullOrEmpty(sandwich.UValue))
                        {
                            // Created only when UValue is non-empty. It sits two text heights
                            // below the thickness attribute.
                            using (AttributeDefinition attDef0 = new AttributeDefinition())
                            {
                                attDef0.Justify = AttachmentPoint.MiddleCenter;
                                attDef0.LockPositionInBlock = true;
                                attDef0.Verifiable = false;
                                attDef0.Preset = true;
                                attDef0.TextStyleId = textStyleId;
                                attDef0.LayerId = matLayerKrat;
                                Point3d position = new Point3d();

                                // Type 1 places it at x equal to the total stack thickness. Other
                                // types center it under the strip width, for example x 20 for
                                // width 40.
                                if (sandwich.SandwichType == 1)
                                    position = new Point3d(krYShift, -txtHeight * 4, 0.0);
                                else
                                    position = new Point3d(sandWidthCoeff/2, -txtHeight * 4, 0.0);

                                attDef0.AlignmentPoint = position;
                                attDef0.Position = position;

                                attDef0.Prompt = $"{LocalizationManager.GetString("UValue")}: ";
                                attDef0.Tag = "SOUCINITEL_U";

                                // default value
                                attDef0.TextString = $"U = {sandwich.UValue} W/(m².K)";

                                attDef0.Height = txtHeight;
                                attDef0.WidthFactor = settings.WidthFactor;
                                btr.AppendEntity(attDef0);
                            }

                        }

                        // The total-thickness attribute is always created, at -2*txtHeight (-4 at
                        // Scale 1). Its default text uses TotalWidth from the XML, not the sum of
                        // the drawn layers.
                        using (AttributeDefinition attDef0 = new AttributeDefinition())
                        {
                            attDef0.Justify = AttachmentPoint.MiddleCenter;
                            attDef0.LockPositionInBlock = true;
                            attDef0.Verifiable = false;
                            attDef0.Preset = true;
                            attDef0.TextStyleId = textStyleId;
                            attDef0.LayerId = matLayerKrat;

                            Point3d position = new Point3d();

                            if (sandwich.SandwichType == 1)
                                position = new Point3d(krYShift, -txtHeight * 2, 0.0);
                            else
                                position = new Point3d(sandWidthCoeff/2, -txtHeight * 2, 0.0);


                            attDef0.AlignmentPoint = position;
                            attDef0.Position = position;
                            attDef0.Prompt = $"{LocalizationManager.GetString("total_thickness")}: ";
                            attDef0.Tag = "CELKOVA_TLOUSTKA";

                            // default value
                            attDef0.TextString = $"{LocalizationManager.GetString("STR_THICKNESS")} {sandwich.TotalWidth} mm";

                            attDef0.Height = txtHeight;
                            attDef0.WidthFactor = settings.WidthFactor;
                            btr.AppendEntity(attDef0);
                        }

                        // In type 1, label rows start above the leader's horizontal run, at
                        // 2*stext, and the list is reversed again so Order runs descending. Other
                        // types keep the already descending list and start one row above the
                        // stack.
                        if (sandwich.SandwichType == 1)
                        {
                            currY = 2.0 * stext;
                            materials.Reverse();
                        }
                        else
                        {
                            currY = krYShift + stext;
                        }

                        // Kept so that the width column reuses the same row positions as the
                        // names.
                        double maxYDraw = currY;

                        double maxLen = 0.0;

                        for (int i = 0; i < materials.Count; i++)
                        {
                            // draw lines

                            using (Line line = new Line())
                            {
                                // Each row gets a short tick of length txtHeight at the leader's
                                // x. The name starts half a text height to the right of the tick.
                                line.StartPoint = new Point3d(krXShift, currY, 0.0);
                                line.EndPoint = new Point3d(krXShift + txtHeight, currY, 0.0);

                                line.LayerId = matLayerKrat;

                                btr.AppendEntity(line);
                                tr.AddNewlyCreatedDBObject(line, true);
                            }

                            // text
                            using (MText mText = new MText())
                            {
                                mText.Contents = materials[i].Name;
                                mText.Attachment = AttachmentPoint.MiddleLeft;
                                mText.Location = new Point3d(krXShift + txtHeight + txtHeight / 2, currY, 0.0);
                                mText.TextStyleId = textStyleId;

                                mText.TextHeight = txtHeight;
                                mText.LayerId = matLayerKrat;
                                btr.AppendEntity(mText);
                                tr.AddNewlyCreatedDBObject(mText, true);
                            }

                            // Rows are stext apart; at Scale 1 in type 1 they fall at 8, 12, 16
                            // and so on.
                            currY = currY + stext;

                            // Rough name width: a 12-character name at Scale 1 gives 21.6. The
                            // longest name sets maxLen.
                            double curLen = materials[i].Name.Length * TEXT_WIDTH * sandwich.Scale;
                            if (maxLen < curLen) maxLen = curLen;
                        }

                        // A second pass writes each width right-aligned in a column past the
                        // longest name. Rows with Width 0 get no text but still advance maxYDraw,
                        // which keeps the widths level with their names.
                        for (int i = 0; i < materials.Count; i++)
                        {
                            if (materials[i].Width != 0.0)
                            {
                                using (MText mText = new MText())
                                {
                                    mText.Contents = $"{materials[i].Width} mm";
                                    mText.Attachment = AttachmentPoint.MiddleRight;
                                    // maxLen already includes Scale, so the column offset grows
                                    // with Scale like the rest of the block.
                                    mText.Location = new Point3d(maxLen + krXShift + txtHeight + txtHeight / 2, maxYDraw, 0.0);
                                    mText.TextStyleId = textStyleId;
                                    mText.TextHeight = txtHeight;
                                    mText.LayerId = matLayerKrat;
                                    btr.AppendEntity(mText);
                                    tr.AddNewlyCreatedDBObject(mText, true);
                                }
                            }

                            maxYDraw = maxYDraw + stext;
                       }

                        if (btr != null)
                        {
                            using (BlockTableRecord cspace = tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord)
                            {
                                // The reference is inserted at the WCS origin and then moved into
                                // the current UCS.
                                BlockReference blockRef = new BlockReference(new Point3d(), btr.ObjectId);
                                blockRef.TransformBy(ed.CurrentUserCoordinateSystem);

                                cspace.AppendEntity(blockRef);
                                tr.AddNewlyCreatedDBObject(blockRef, true);

                                // Maps each new attribute reference id to its definition id, for
                                // use by the jig.
                                Dictionary<ObjectId, ObjectId> dictAttrefAttdef = new Dictionary<ObjectId, ObjectId>();

                                // A block with no annotative state gets the current
                                // annotation-scale context added to its reference. Otherwise the
                                // reference's scale factors are set from its UnitFactor.
                                if (btr.Annotative == AnnotativeStates.NotApplicable)
                                {
                                    ObjectContextManager ocm = db.ObjectContextManager;
                                    ObjectContextCollection occ = ocm.GetContextCollection("ACDB_ANNOTATIONSCALES");
                                    blockRef.AddContext(occ.CurrentContext);
                                }
                                else
                                {
                                    blockRef.ScaleFactors = new Scale3d(blockRef.UnitFactor);
                                }

                                // Only non-constant definitions become references. Each one copies
                                // its definition's placement through BlockTransform and keeps the
                                // default text, drawn in the generator's text style.
                                if (btr.HasAttributeDefinitions)
                                {
                                    foreach (ObjectId id in btr)
                                    {
                                        DBObject obj = tr.GetObject(id, OpenMode.ForRead);
                                        AttributeDefinition ad = obj as AttributeDefinition;
                                        if (ad != null && !ad.Constant)
                                        {
                                            AttributeReference ar = new AttributeReference();
                                            ar.SetAttributeFromBlock(ad, blockRef.BlockTransform);
                                            ar.TextString = ad.TextString;
                                            ar.TextStyleId = textStyleId;

                                            ObjectId arId = blockRef.AttributeCollection.AppendAttribute(ar);
                                            tr.AddNewlyCreatedDBObject(ar, true);
                                            dictAttrefAttdef.Add(arId, ad.ObjectId);
                                        }
                                    }
                                }

                                // The jig drives interactive placement of the reference and its
                                // attributes. Any status other than OK returns before Commit, so
                                // disposing the transaction discards the new block definition and
                                // reference.
                                Room.RoomJig jig = new Room.RoomJig(ed.CurrentUserCoordinateSystem, tr, blockRef, dictAttrefAttdef);
                                
                                if (jig.Run() != PromptStatus.OK) return;
                            }
                        }
                    }
                }

                // Reached only after a successful jig; commits everything created in this
                // transaction.
                tr.Commit();
            }
        }

        public override void ShowMessage(Document targetDoc)
        {
            
        }
    }
}
