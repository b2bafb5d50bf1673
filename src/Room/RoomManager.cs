/*
 * Creates room tags and room tables in an AutoCAD drawing. InsertRoomTag takes a closed polyline
 * and asks for a room name and a level. It finds or builds a tag block for the current scale and
 * picks the next free room number on that level. It then places a block reference whose area
 * attribute is a field on the polyline, and whose ID_KRIVKY attribute holds a GUID that is also
 * written into the polyline's XData. CreateRoomTable later collects the tags of one level, sorts
 * them by number and builds a table whose cells are fields pointing back at the tag attributes and
 * the outline, with the outline found from ID_KRIVKY as a numeric handle or by its GUID. The level
 * entered last is kept in the static App.roomLevel and offered as the default by both commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices.Filters;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using acad_bimtools.Common;
using acad_bimtools.Properties;
using BIMTech_Common_CS;
using acad_bimtools.Utils;
using MIConvexHull;


namespace acad_bimtools.Room
{
    public class RoomManager
    {
        /// <summary>
        /// Name of the annotation scale context collection; its current context is the annotation
        /// scale given to an annotative tag when it is inserted.
        /// </summary>
        private const string annoScalesDict = "ACDB_ANNOTATIONSCALES";


        private string roomBlock;
        /// <summary>
        /// Builds the attribute definitions of a newly created tag block in GetRoomTagBlockId.
        /// </summary>
        BlockManager blockManager;
        public RoomManager(string roomBlock)
        {
            this.roomBlock = roomBlock;
            blockManager = new BlockManager();
        }

        /// <summary>
        /// Registered application name under which the curve GUID is written to polyline XData and
        /// read back; the static table methods receive it as a parameter.
        /// </summary>
        private static string appName = "BT_ROOM_APP";

        public void InsertNewRoomTag(Document doc, ObjectId curveId, string blockName)
        {

        }

        /// <summary>
        /// Writes a fresh GUID into this application's XData on the polyline and returns it, so a
        /// tag's ID_KRIVKY attribute can later be matched to its outline by FindPolylineByGUID. The
        /// application name has to be in the RegApp table before XData naming it can be assigned,
        /// which is why registration runs first. Assigning the XData replaces any earlier data for
        /// this application, so a polyline that is tagged again gets a new GUID.
        /// </summary>
        public string AttachNewGUIDToPolyline(Polyline poly, Transaction tr)
        {
            // Ensure the application name is registered in the RegApp table
            EnsureApplicationRegistration(poly.Database);

            // Create a new GUID
            string guid = Guid.NewGuid().ToString();

            // Create the ResultBuffer with the application name and GUID
            ResultBuffer rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, appName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, guid)
            );

            // Upgrade the open mode of the Polyline to write mode
            if (!poly.IsWriteEnabled)
            {
                // InsertRoomTag opens the outline for read, so it must be upgraded before its
                // XData can be set.
                poly.UpgradeOpen();
            }

            // Attach the XData to the Polyline
            poly.XData = rb;

            // The return of the GUID upon creation and attachment of the xdata

            return guid;
        }

        /// <summary>
        /// Adds the application name to the RegApp table if it is missing, using its own
        /// transaction; when the name already exists, nothing changes. When called inside
        /// InsertRoomTag's open transaction, this transaction is nested, so the new record is kept
        /// only if the outer transaction is committed too.
        /// </summary>
        public void EnsureApplicationRegistration(Database db)
        {
            // Start a new transaction to interact with the database
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Open the RegApp table
                RegAppTable regAppTable = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);

                // Check if the application name already exists in the RegApp table
                if (!regAppTable.Has(appName))
                {
                    // Upgrade the RegApp table to write mode
                    regAppTable.UpgradeOpen();

                    // Create a new RegApp table record for our application
                    RegAppTableRecord appRecord = new RegAppTableRecord
                    {
                        Name = appName
                    };

                    // Add the RegApp table record to the RegApp table
                    regAppTable.Add(appRecord);
                    // The new record must be registered with the transaction so that it is kept on
                    // commit and discarded on abort.
                    tr.AddNewlyCreatedDBObject(appRecord, true);
                }

                // Commit the transaction to save changes to the database
                tr.Commit();
            }
        }
        /// <summary>
        /// Validates the outline, asks for a name and a level, prepares the text style, layer and
        /// tag block, numbers the room and lets the user place the tag with a jig. Everything,
        /// including the GUID XData on the polyline, happens in one transaction. Each early return
        /// before the final commit leaves that transaction uncommitted, so disposing it rolls back
        /// all the changes. The level typed here is stored in App.roomLevel and becomes the default
        /// for the next tag and for CreateRoomTable.
        /// </summary>
        public void InsertRoomTag(Document doc, ObjectId curveId, string blockName)
        {
            Settings settings = Settings.Default;

            using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
            {
                Polyline curve = tx.GetObject(curveId, OpenMode.ForRead) as Polyline;

                // Only closed polylines are accepted as room outlines; an open one ends the
                // command with a localized error before anything is changed.
                if (!curve.Closed) throw new Exception("\n" + LocalizationManager.GetString("ErrRoomTagCurveNotClosed"));

                // The name prompt allows spaces and falls back to the localized word for a room
                // when the user just presses Enter.
                PromptStringOptions options = new PromptStringOptions("\n" + LocalizationManager.GetString("PromptRoomNumber"));
                options.AllowSpaces = true;
                options.UseDefaultValue = true;
                options.DefaultValue = LocalizationManager.GetString("Room");
                PromptResult pr = doc.Editor.GetString(options);

                if (pr.Status != PromptStatus.OK)
                    return;

                PromptStringOptions levelOptions = new PromptStringOptions("\n" + LocalizationManager.GetString("PromptLevelNumber"));
                levelOptions.UseDefaultValue = true;
                // The default level is the one entered last, shared through the static
                // App.roomLevel.
                levelOptions.DefaultValue = App.roomLevel;
                PromptResult levelPr = doc.Editor.GetString(levelOptions);
                if (levelPr.Status != PromptStatus.OK)
                    return;

                App.roomLevel = levelPr.StringResult;

                StyleManager styleManager = new StyleManager();
                // The text style is named BT_ followed by the scale and has a height of 3 times
                // Scale; with Scale 50 that is BT_50 at height 150.
                ObjectId roomTagTextStyle = styleManager.CreateTextStyle(doc, $"BT_{settings.Scale}", settings.Scale * 3, settings.Font, false, false, settings.WidthFactor);


                LayerManager layerManager = new LayerManager();
                // The tag layer is named BT_ followed by a localized word, with colour index 131
                // and a 0.15 mm lineweight.
                ObjectId roomTagLayer = layerManager.CreateLayer(doc, "BT_" + LocalizationManager.GetString("RoomTagBlock"), Color.FromColorIndex(ColorMethod.ByLayer, 131), LineWeight.LineWeight015, false, false);

                BlockTable bt = tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                // Returns the definition named blockName_Scale, building it with all of its
                // attribute definitions when it does not exist yet.
                ObjectId roomTagBlock = GetRoomTagBlockId(blockName, bt, tx, roomTagLayer, roomTagTextStyle);
                BlockTableRecord tagBlock = tx.GetObject(roomTagBlock, OpenMode.ForRead) as BlockTableRecord;

                // Design Center has a disposition to sometimes create a new duplicated blocks. Block reference does not know about new block so need to update

                int roomNumber = GetRoomNumber(levelPr.StringResult, tagBlock, tx);

                BlockTableRecord blockTableRecord = tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;

                // The area field is built before the tag exists and is later attached to the
                // PLOCHA_MISTNOSTI attribute.
                Field areaField = GetAreaField(curve);

                // New tags go into the current space, model or paper, unlike the room table, which
                // is always added to model space.
                using (BlockTableRecord acBlkTblRec = tx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord)
                {
#pragma warning disable CS0618 // Typ nebo člen je zastaralý

                    // The reference starts at the WCS origin and is then moved into the current
                    // UCS; the jig supplies its final position.
                    BlockReference blockRef = new BlockReference(new Point3d(), tagBlock.ObjectId);

#pragma warning restore CS0618

                    blockRef.TransformBy(doc.Editor.CurrentUserCoordinateSystem);

                    // The reference must be in the space before attributes are appended to it and
                    // before the annotation scale context is added.
                    acBlkTblRec.AppendEntity(blockRef);
                    tx.AddNewlyCreatedDBObject(blockRef, true);


                    // An annotative block gets the current annotation scale as its context,
                    // while a non-annotative one is scaled by its unit factor.
                    if (tagBlock.Annotative == AnnotativeStates.True)
                    {
                        ObjectContextManager ocm = doc.Database.ObjectContextManager;
                        ObjectContextCollection contextCollection = ocm.GetContextCollection(annoScalesDict);
                        blockRef.AddContext(contextCollection.CurrentContext);
                    }
                    else
                    {
                        // UnitFactor carries the conversion between the block's and the drawing's
                        // insertion units, so a non-annotative tag is scaled by it alone.
                        blockRef.ScaleFactors = new Scale3d(blockRef.UnitFactor);
                    }


                    // Maps each new attribute reference to the definition it was created from; the
                    // jig receives this map together with the reference.
                    Dictionary<ObjectId, ObjectId> ids = new Dictionary<ObjectId, ObjectId>();
                    if (tagBlock.HasAttributeDefinitions)
                    {
                        foreach (ObjectId objId in tagBlock)
                        {
                            DBObject dbObj = tx.GetObject(objId, OpenMode.ForRead);
                            // Constant definitions are skipped because their text comes from the
                            // block definition and needs no attribute reference.
                            if (dbObj is AttributeDefinition attDef && !attDef.Constant)
                            {
                                AttributeReference attRef = new AttributeReference();
                                // Taking the block transform places each attribute relative to the
                                // reference, which has already been moved into the UCS.
                                attRef.SetAttributeFromBlock(attDef, blockRef.BlockTransform);
                                attRef.TextString = attDef.TextString;

                                // Four tags get computed values; every other one, such as PODLAHA
                                // or POZNAMKA, keeps the default text of its definition.
                                switch (attDef.Tag)
                                {
                                    case "PLOCHA_MISTNOSTI":
                                        // The area attribute holds a field rather than fixed text,
                                        // so it follows later edits to the outline.
                                        attRef.SetField(areaField);
                                        break;
                                    case "NAZEV_MISTNOSTI":
                                        attRef.TextString = pr.StringResult;
                                        break;
                                    case "CISLO_MISTNOSTI":
                                        // The room number is the level, a dot and a two-digit
                                        // number: level 2 with number 5 gives 2.05. GetRoomNumber
                                        // and CreateRoomTable both rely on this level-and-dot
                                        // prefix.
                                        attRef.TextString = $"{levelPr.StringResult}.{roomNumber:00}";
                                        break;
                                    case "ID_KRIVKY":
                                        {
                                            // The same GUID goes into the polyline's XData and
                                            // into this attribute, linking the two; this only
                                            // happens when the block has an ID_KRIVKY definition.
                                            var guid = AttachNewGUIDToPolyline(curve, tx);
                                            attRef.TextString = guid;
                                            break;
                                        }
                                    default:
                                        attRef.TextString = attDef.TextString;
                                        break;
                                }

                                // The attribute must be appended to the reference before it is
                                // registered with the transaction.
                                ObjectId attObjId = blockRef.AttributeCollection.AppendAttribute(attRef);
                                tx.AddNewlyCreatedDBObject(attRef, true);
                                ids.Add(attObjId, attDef.ObjectId);
                            }
                        }
                    }

                    RoomJig jig = new RoomJig(doc.Editor.CurrentUserCoordinateSystem, tx, blockRef, ids);

                    // If the user cancels the jig, this return skips the commit, and the whole
                    // insertion is rolled back, including the new GUID on the polyline.
                    if (jig.Run() != PromptStatus.OK)
                        return;
                }

                tx.Commit();
            }

        }



        /// <summary>
        /// Block names carry the scale, so each scale has its own tag definition with text heights
        /// proportional to it. An existing definition is returned unchanged, even if settings such
        /// as RName or RArea have changed since it was built. A new one gets its attributes at x 0,
        /// stacked downward in multiples of Scale: the number at 0 with height 4 times Scale, the
        /// name at -6 times Scale, the area at -10.5 times Scale, and then five hidden attributes.
        /// </summary>
        private ObjectId GetRoomTagBlockId(string blockName, BlockTable bt, Transaction tx, ObjectId layerId, ObjectId textStyleId)
        {
            Settings settings = Settings.Default;

            blockName = $"{blockName}_{settings.Scale}";
            ObjectId btrId = ObjectId.Null;
            if (bt.Has(blockName))
            {
                btrId = bt[blockName];
            }
            else
            {
                using (BlockTableRecord btr = new BlockTableRecord())
                {
                    btr.Name = blockName;
                    // The block table is opened for write only when a new definition has to be
                    // added.
                    bt.UpgradeOpen();
                    btrId = bt.Add(btr);
                    tx.AddNewlyCreatedDBObject(btr, true);


                    BlockAttribute roomNumber = new BlockAttribute();
                    roomNumber.Text = "000";
                    roomNumber.Tag = "CISLO_MISTNOSTI";
                    roomNumber.Prompt = LocalizationManager.GetString("RoomNumber");
                    roomNumber.TextHeight = settings.Scale * 4;
                    roomNumber.WidthFactor = settings.WidthFactor;
                    this.blockManager.CreateAttribute(btr, new Point3d(0, 0, 0), roomNumber, layerId, textStyleId);


                    BlockAttribute name = new BlockAttribute();
                    name.Text = LocalizationManager.GetString("Room");
                    name.Tag = "NAZEV_MISTNOSTI";
                    name.Prompt = LocalizationManager.GetString("RoomName");
                    name.TextHeight = settings.Scale * 3;
                    name.WidthFactor = settings.WidthFactor;
                    // Visibility of the name and area follows the RName and RArea settings at the
                    // moment the definition is created.
                    name.IsHidden = !settings.RName;
                    this.blockManager.CreateAttribute(btr, new Point3d(0, settings.Scale * -6, 0), name, layerId, textStyleId);

                    BlockAttribute area = new BlockAttribute();
                    // The default text is left empty because each inserted reference gets its own
                    // area field.
                    area.Text = "";
                    area.Tag = "PLOCHA_MISTNOSTI";
                    area.Prompt = LocalizationManager.GetString("RoomArea");
                    area.TextHeight = settings.Scale * 2;
                    area.WidthFactor = settings.WidthFactor;
                    area.IsHidden = !settings.RArea;
                    this.blockManager.CreateAttribute(btr, new Point3d(0, settings.Scale * -10.5, 0), area, layerId, textStyleId);

                    List<BlockAttribute> attrs = new List<BlockAttribute>();
                    // These five hidden attributes hold the curve link and the values shown in the
                    // optional table columns.
                    attrs.Add(new BlockAttribute { Text = "", Tag = "ID_KRIVKY", Prompt = LocalizationManager.GetString("CurveId"), TextHeight = settings.Scale, WidthFactor = 1.0, IsHidden = true, AbsolutelyHidden = true }); // hidden
                    attrs.Add(new BlockAttribute { Text = "", Tag = "PODLAHA", Prompt = LocalizationManager.GetString("Floor"), TextHeight = settings.Scale, WidthFactor = 1.0, IsHidden = true });
                    attrs.Add(new BlockAttribute { Text = "", Tag = "STENY", Prompt = LocalizationManager.GetString("walls"), TextHeight = settings.Scale, WidthFactor = 1.0, IsHidden = true });
                    attrs.Add(new BlockAttribute { Text = "", Tag = "STROP", Prompt = LocalizationManager.GetString("Ceiling"), TextHeight = settings.Scale, WidthFactor = 1.0, IsHidden = true });
                    attrs.Add(new BlockAttribute { Text = "", Tag = "POZNAMKA", Prompt = LocalizationManager.GetString("note"), TextHeight = settings.Scale, WidthFactor = 1.0, IsHidden = true });

                    // With Scale 50, the five attributes land at y -650, -725, -800, -875 and
                    // -950, each 1.5 times Scale below the one before.
                    double startY = -settings.Scale * 13;
                    foreach (var attr in attrs)
                    {
                        this.blockManager.CreateAttribute(btr, new Point3d(0, startY, 0), attr, layerId, textStyleId);
                        startY -= settings.Scale * 1.5;
                    }
                }
            }
            return btrId;

        }



        /// <summary>
        /// Builds a field on the polyline's Area property, referring to the polyline by the numeric
        /// value of OldIdPtr, and evaluates it once so the attribute shows a value straight away.
        /// The format carries the same 1e-006 factor that FillRoomTableData applies to its total by
        /// dividing by 1,000,000.
        /// </summary>
        private Field GetAreaField(Polyline polyline)
        {
            string id = polyline.Id.OldIdPtr.ToString(); // handle of entity
            Field field = new Field($"%<\\AcObjProp.16.2 Object(%<\\_ObjId {id}>%).Area \\f \"%lu2%pr2%ps[, m²]%ds44%ct8[1e-006]\">%");
            field.Evaluate();
            return field;
        }


        /// <summary>
        /// Collects the two-digit suffixes already used on a level across the references of the tag
        /// block, then returns the smallest number from 1 to 99 that is not among them. With tags
        /// 2.01, 2.02 and 2.04 on level 2, the set is {1, 2, 4} and the result is 3. If all 99 are
        /// taken, FirstOrDefault yields 0, which formats as 00. The new tag is not inserted yet
        /// when this runs, so it never counts itself.
        /// </summary>
        private int GetRoomNumber(string level, BlockTableRecord block, Transaction tx)
        {
            HashSet<int> roomNumbers = new HashSet<int>();

            // Passing true, true asks for direct references only and forces the reference data to
            // be validated first.
            ObjectIdCollection blockReferenceIds = block.GetBlockReferenceIds(true, true);
            foreach (ObjectId blockReferenceId in blockReferenceIds)
            {
                using (BlockReference blockReference = tx.GetObject(blockReferenceId, OpenMode.ForRead) as BlockReference)
                {
                    foreach (ObjectId attributeId in blockReference.AttributeCollection)
                    {
                        using (AttributeReference attribute = tx.GetObject(attributeId, OpenMode.ForRead) as AttributeReference)
                        {
                            if (string.Equals(attribute.Tag, "CISLO_MISTNOSTI"))
                            {
                                // The level is matched with its dot, so level "1" does not
                                // collect numbers from levels "10", "11" and so on.
                                if (attribute.TextString.StartsWith(level + "."))
                                {
                                    // Only the last two digits count: 2.100 yields 00, which is 0;
                                    // that lies outside the 1 to 99 range and so blocks no number.
                                    var match = System.Text.RegularExpressions.Regex.Match(attribute.TextString, @"\d{2}$");
                                    if (match.Success)
                                    {
                                        roomNumbers.Add(Convert.ToInt16(match.Groups[0].Value));
                                    }
                                }
                                // Each reference is read only up to its first CISLO_MISTNOSTI
                                // attribute, whether or not that attribute matches the level.
                                break;
                            }
                        }
                    }
                }
            }


            int roomNumber = Enumerable.Range(1, 99).Except(roomNumbers).OrderBy(x => x).FirstOrDefault();

            return roomNumber;
        }


        /// <summary>
        /// Asks for a level, gathers the direct references of roomBlockName_Scale whose
        /// CISLO_MISTNOSTI starts with that level and a dot, sorts them by that text and asks where
        /// to put the table. A missing block, a block with no references or no match on the level
        /// prints a localized message and aborts the transaction. If the point prompt is cancelled,
        /// the transaction is still committed, but nothing has been changed in it.
        /// </summary>
        public void CreateRoomTable(string roomBlockName)
        {
            Settings settings = Settings.Default;
            StyleManager styleManager = new StyleManager();
            LayerManager layerManager = new LayerManager();

            // Get the active document
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            PromptStringOptions levelOptions = new PromptStringOptions("\n" + LocalizationManager.GetString("PromptLevelNumber"));
            levelOptions.UseDefaultValue = true;
            levelOptions.DefaultValue = App.roomLevel;
            // Unlike InsertRoomTag, this prompt does not store the answer back in App.roomLevel.
            PromptResult levelPr = doc.Editor.GetString(levelOptions);
            if (levelPr.Status != PromptStatus.OK)
                return;
            string level = levelPr.StringResult;

            // Start a transaction
            using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
            {
                string roomBlockNameScaled = $"{roomBlockName}_{settings.Scale}";
                BlockTable bt = tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt.Has(roomBlockNameScaled))
                {
                    BlockTableRecord btr = tx.GetObject(bt[roomBlockNameScaled], OpenMode.ForRead) as BlockTableRecord;

                    // Get the ids of all the block references to this block
                    ObjectIdCollection blockRefs = btr.GetBlockReferenceIds(true, false); // Direct references only

                    // Zero references means no room tags of this scale exist in the drawing.
                    if (blockRefs == null || blockRefs.Count == 0)
                    {
                        doc.Editor.WriteMessage("\n" + LocalizationManager.GetString("RoomLabelNotFound"));
                        tx.Abort();
                        return;
                    }

                    // Filter to block references with the prefix at start of string when CISLO_MISTNOSTI attribute is present
                    Dictionary<ObjectId, string> filteredRefs = new Dictionary<ObjectId, string>();
                    foreach (ObjectId blockRef in blockRefs) // linq not supported
                    {
                        using (BlockReference br = tx.GetObject(blockRef, OpenMode.ForRead) as BlockReference)
                        {
                            if (br.AttributeCollection.Count > 0)
                            {
                                foreach (ObjectId attrID in br.AttributeCollection)
                                {
                                    using (AttributeReference attr = tx.GetObject(attrID, OpenMode.ForRead) as AttributeReference)
                                    {
                                        // Matching the level with its dot keeps level 1 from
                                        // picking up tags of levels 10 or 11; each reference is
                                        // added at most once because of the break.
                                        if (string.Equals(attr.Tag, "CISLO_MISTNOSTI") && attr.TextString.StartsWith(level + "."))
                                        {
                                            filteredRefs.Add(blockRef, attr.TextString);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Sorting is by the number text; since room numbers are padded to two digits,
                    // 1.02 sorts before 1.10 on the same level.
                    List<ObjectId> sortedFilteredRefs = filteredRefs.OrderBy(x => x.Value).Select(v => v.Key).ToList();

                    if (sortedFilteredRefs.Count == 0)
                    {
                        // The localized text is used as a format string, with the level as its
                        // argument.
                        doc.Editor.WriteMessage($"\n" + LocalizationManager.GetString("RoomLabelLevelNotFound"), level);
                        tx.Abort();
                        return;
                    }

                    // Prompt the user for the insertion point of the table
                    PromptPointResult pr = doc.Editor.GetPoint("\n" + LocalizationManager.GetString("PromptRoomTablePoint") + ": ");

                    if (pr.Status == PromptStatus.OK)
                    {
                        // Builds the table and adds it to model space within the same transaction,
                        // which is committed below.
                        CreateRoomTableAtPoint(appName, settings, styleManager, layerManager, doc, tx, bt, sortedFilteredRefs, pr);
                    }
                }
                else
                {
                    doc.Editor.WriteMessage("\n" + LocalizationManager.GetString("RoomLabelNotFound"));
                    tx.Abort();
                    return;
                }

                tx.Commit();

            }
        }



        /// <summary>
        /// Builds the table at the picked point. It has three fixed columns for number, name and
        /// area plus one for each enabled optional column, a header row, one row per room filled by
        /// FillRoomTableData, and a total row. The text style, layer and table style are created
        /// first. Any exception while building is reported as a message, and the table is still
        /// appended to model space with whatever had been set by then.
        /// </summary>
        private static void CreateRoomTableAtPoint(
            string appName,
            Settings settings,
            StyleManager styleManager,
            LayerManager layerManager,
            Document doc,
            Transaction tx,
            BlockTable bt,
            List<ObjectId> sortedFilteredRefs,
            PromptPointResult pr)
        {
            // Text height is 3 times Scale and row height 6 times Scale, matching the values
            // FillRoomTableData uses for its rows.
            double textHeight = settings.Scale * 3;
            double rowHeight = settings.Scale * 6;
            // Create the table
            using (Table tb = new Table())
            {
                // Dynamic table columns depended on the user toggles
                List<TableColumn> columns = GetTableColumns();

                BlockTableRecord blkTblRec;

                try
                {
                    ObjectId roomTableTextStyle = styleManager.CreateTextStyle(doc, $"BT_{textHeight}", textHeight, settings.Font, false, false, settings.WidthFactor);
                    ObjectId roomTableLayer = layerManager.CreateLayer(doc, "BT_" + LocalizationManager.GetString("RoomTableLayer"), Color.FromColorIndex(ColorMethod.ByLayer, 131), LineWeight.LineWeight015, false, false);
                    tb.TableStyle = styleManager.CreateTableStyle(doc, "BT_" + LocalizationManager.GetString("RoomTableStyle"));
                    tb.LayerId = roomTableLayer;
                    // Set the table position
                    tb.Position = pr.Value;

                    // Set the table properties
                    int rowHeaderIndex = 0;

                    // Columns
                    tb.InsertColumns(0, settings.Scale * 10, columns.Count + 3);
                    // Makes sure a header row exists; data and total rows are inserted later as
                    // they are needed.
                    if (tb.Rows.Count <= 0)
                    {
                        // Row
                        tb.InsertRows(0, rowHeight, 1);
                    }

                    int columnTableHeaderCount = 0;

                    // The first three columns get fixed widths and optional columns 30 times Scale.
                    tb.Columns[0].Width = settings.Scale * 11;
                    tb.Columns[1].Width = settings.Scale * 11;
                    tb.Columns[2].Width = settings.Scale * 15;

                    foreach (TableColumn tc in columns)
                    {
                        // Optional column indices already start at 3, so with an offset of 0 they
                        // map directly onto the columns after area.
                        tb.Columns[tc.Index + columnTableHeaderCount].Width = settings.Scale * 30;
                    }

                    // Headers
                    rowHeaderIndex = 0;
                    tb.Rows[rowHeaderIndex].Height = rowHeight + settings.Scale * 2;
                    tb.Cells[rowHeaderIndex, 0].TextString = LocalizationManager.GetString("STR_NUMBER_SHORT");
                    tb.Cells[rowHeaderIndex, 1].TextString = LocalizationManager.GetString("name");
                    string headerForArea = LocalizationManager.GetString("AREA") + "\n\r" + "[m²]";
                    tb.Cells[rowHeaderIndex, 2].TextString = headerForArea;

                    foreach (TableColumn tc in columns)
                    {
                        tb.Cells[rowHeaderIndex, tc.Index + columnTableHeaderCount].TextString = tc.Header;
                    }

                    // Styles
                    tb.Rows[rowHeaderIndex].TextHeight = textHeight;
                    // The header row ends up 9 times Scale high, as this assignment replaces the
                    // earlier one.
                    tb.Rows[rowHeaderIndex].Height = rowHeight + settings.Scale * 3;
                    tb.Rows[rowHeaderIndex].IsMergeAllEnabled = false;
                    tb.Rows[rowHeaderIndex].Alignment = CellAlignment.MiddleCenter;
                    // Only the name column is left-aligned; every other header cell is centred.
                    tb.Cells[rowHeaderIndex, 1].Alignment = CellAlignment.MiddleLeft;

                    // fill data
                    FillRoomTableData(appName, doc, tx, sortedFilteredRefs, tb, columns);
                    // end fill data

                    for (int i = 0; i < tb.Rows.Count; i++)
                    {
                        // The text style is applied after filling, so it also covers the data and
                        // total rows inserted there.
                        for (int j = 0; j < tb.Columns.Count; j++)
                        {
                            tb.Cells[i, j].TextStyleId = roomTableTextStyle;
                        }
                    }
                }
                catch (Exception ex)
                {
                    doc.Editor.WriteMessage(ex.Message + "\n");
                }

                // Layout
                blkTblRec = tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord;

                // Add the table to the database
                blkTblRec.AppendEntity(tb);
                // The table is appended and registered with the transaction before its data link
                // is updated and its layout generated.
                tx.AddNewlyCreatedDBObject(tb, true);


                tb.UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.ForceFullSourceUpdate);
                tb.GenerateLayout();
                tb.UpdateDataLink(UpdateDirection.SourceToData, Autodesk.AutoCAD.DatabaseServices.UpdateOption.ForceFullSourceUpdate);
            }
        }


        /// <summary>
        /// Returns the optional columns enabled in the settings, in the fixed order floor, walls,
        /// ceiling, note, numbered consecutively from 3 because columns 0 to 2 hold number, name
        /// and area. With RFloor off and RWall and RNote on, walls gets index 3 and note index 4,
        /// so the table has five columns. AttrName is the attribute tag whose text fills the
        /// column.
        /// </summary>
        private static List<TableColumn> GetTableColumns()
        {
            int columnTableHeaderCount = 2;
            List<TableColumn> columns = new List<TableColumn>();
            Settings settings = Settings.Default;
            if (settings.RFloor)
            {
                columnTableHeaderCount++;
                columns.Add(new TableColumn { Index = columnTableHeaderCount, Header = LocalizationManager.GetString("Floor"), AttrName = "PODLAHA" });


            }
            if (settings.RWall)
            {
                columnTableHeaderCount++;
                columns.Add(new TableColumn { Index = columnTableHeaderCount, Header = LocalizationManager.GetString("walls"), AttrName = "STENY" });
            }
            if (settings.RCeiling)
            {
                columnTableHeaderCount++;
                columns.Add(new TableColumn { Index = columnTableHeaderCount, Header = LocalizationManager.GetString("Ceiling"), AttrName = "STROP" });
            }
            if (settings.RNote)
            {
                columnTableHeaderCount++;
                columns.Add(new TableColumn { Index = columnTableHeaderCount, Header = LocalizationManager.GetString("NoteShort"), AttrName = "POZNAMKA" });
            }
            return columns;
        }

        /// <summary>
        /// Returns the first ASCII string in the entity's XData for the given application, which is
        /// where AttachNewGUIDToPolyline writes the GUID, or null when the entity has no XData for
        /// that application.
        /// </summary>
        private static string GetGUIDFromEntity(string appName, Entity entity, Transaction tx)
        {
            // Retrieve the XData from the entity for the specific registered application
            ResultBuffer rb = entity.GetXDataForApplication(appName);
            if (rb != null)
            {
                // Iterate through the XData to find the GUID
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                    {
                        return tv.Value.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Scans every entity of every block table record, covering model space, layouts and block
        /// definitions alike, and returns the first polyline whose GUID matches, or ObjectId.Null
        /// if none does. Each table row that stores a GUID repeats this full scan.
        /// </summary>
        private static ObjectId FindPolylineByGUID(string appName, Document doc, string guid, Transaction tx)
        {
            BlockTable bt = (BlockTable)tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId objId in bt)
            {
                BlockTableRecord btr = (BlockTableRecord)tx.GetObject(objId, OpenMode.ForRead);
                foreach (ObjectId entId in btr)
                {
                    Entity entity = tx.GetObject(entId, OpenMode.ForRead) as Entity;
                    if (entity is Autodesk.AutoCAD.DatabaseServices.Polyline poly)
                    {
                        string entityGuid = GetGUIDFromEntity(appName, entity, tx);
                        if (entityGuid == guid)
                        {
                            return entId;
                        }
                    }
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Tells a numeric handle value apart from a GUID: 12345 parses as a long, while a GUID
        /// string contains hyphens and fails to parse.
        /// </summary>
        static bool IsNumeric(string input)
        {
            return long.TryParse(input, out _);
        }



        /// <summary>
        /// Writes one row per tag, starting below the header at row 1, and then a total row. The
        /// number, name and optional cells are fields on the tag's attribute references, and the
        /// area cell is a field on the outline, so these follow later edits. The total is plain
        /// text, computed once from the outline areas. The outline is found from ID_KRIVKY either
        /// as a decimal handle or by its GUID.
        /// </summary>
        private static void FillRoomTableData(string appName, Document doc, Transaction tx, List<ObjectId> sortedFilteredRefs, Table tb, List<TableColumn> columns)
        {
            Settings settings = Settings.Default;
            double textHeight = settings.Scale * 3;
            double rowHeight = settings.Scale * 6;
            double totalArea = 0;
            int rowOffset = 1;
            foreach (ObjectId blkRefId in sortedFilteredRefs)
            {
                BlockReference br = tx.GetObject(blkRefId, OpenMode.ForRead) as BlockReference;
                // Maps the attribute tags of this reference to their ids, so cells can be filled
                // by tag.
                Dictionary<string, ObjectId> attrs = new Dictionary<string, ObjectId>();
                foreach (ObjectId attrId in br.AttributeCollection)
                {
                    AttributeReference attr = tx.GetObject(attrId, OpenMode.ForRead) as AttributeReference;
                    attrs.Add(attr.Tag, attr.Id);
                }
                // A row is inserted only when the table has none at this index yet; a row left by
                // a skipped room is reused.
                if (tb.Rows.Count <= rowOffset) tb.InsertRows(rowOffset, rowHeight, 1);

                // If a row fails, for example because of a missing attribute or outline, it is
                // skipped with a message and rowOffset does not advance, so the next room reuses the row.
                try
                {
                    // Designcenter insertions may contain duplicated block table entries with id references not valid anymore therefore it is problematic to work with it
                    // We are replacing actual id take from dictionary with storing id value in Handle -> convert to objectId

                    ObjectId id = new ObjectId();
                    var curveIdText = ((AttributeReference)tx.GetObject(attrs["ID_KRIVKY"], OpenMode.ForRead)).TextString;
                    if (IsNumeric(curveIdText))
                    {
                        // A numeric ID_KRIVKY is read as a decimal handle value and turned into an
                        // object id in this database.
                        Handle handle = new Handle(Convert.ToInt64(curveIdText));
                        id = doc.Database.GetObjectId(false, handle, 0);
                    }
                    else
                    {
                        // Otherwise the value is taken as a GUID and looked up in polyline XData;
                        // no match gives ObjectId.Null, and the row then fails below.
                        id = FindPolylineByGUID(appName, doc, curveIdText, tx);
                    }

                    // If the outline cannot be opened as a polyline, the code below throws and the
                    // row is skipped before its area is added to the total.
                    Polyline polyline = tx.GetObject(id, OpenMode.ForRead) as Polyline;



                    totalArea += polyline.Area;
                    // Cells refer to the attribute references by the numeric value of OldIdPtr, so
                    // later edits to a tag show in the table once its fields update.
                    tb.Cells[rowOffset, 0].TextString = $@"%<\AcObjProp Object(%<\_ObjId {attrs["CISLO_MISTNOSTI"].OldIdPtr.ToString()}>%).TextString>%";
                    tb.Cells[rowOffset, 1].TextString = $@"%<\AcObjProp Object(%<\_ObjId {attrs["NAZEV_MISTNOSTI"].OldIdPtr.ToString()}>%).TextString>%";
                    // The area field uses the same 1e-006 factor as the tag's field but has no
                    // unit suffix, because the header shows the unit.
                    tb.Cells[rowOffset, 2].TextString = $@"%<\AcObjProp.16.2 Object(%<\_ObjId {id.OldIdPtr.ToString()}>%).Area \f ""%lu2%pr2%ct8[1e-006]"">%";
                    // Additional columns

                    foreach (TableColumn tc in columns)
                    {
                        // A reference that lacks one of the enabled optional attributes throws
                        // here, and its row is skipped.
                        tb.Cells[rowOffset, tc.Index].TextString = $@"%<\AcObjProp Object(%<\_ObjId {attrs[tc.AttrName].OldIdPtr.ToString()}>%).TextString>%";
                    }

                    // Styles
                    tb.Rows[rowOffset].TextHeight = textHeight;
                    tb.Rows[rowOffset].Height = rowHeight;
                    tb.Rows[rowOffset].Alignment = CellAlignment.MiddleCenter;
                    tb.Cells[rowOffset, 1].Alignment = CellAlignment.MiddleLeft;
                    rowOffset += 1;
                }
                catch (Exception)
                {
                    // The localized message is formatted with the room number; CISLO_MISTNOSTI is
                    // present on every reference, since CreateRoomTable only passes references
                    // that have it.
                    doc.Editor.WriteMessage("\n" + LocalizationManager.GetString("ErrRoomOutlineNotFound"), ((AttributeReference)tx.GetObject(attrs["CISLO_MISTNOSTI"], OpenMode.ForRead)).TextString);
                }


            }
            // Last row
            if (tb.Rows.Count <= rowOffset) tb.InsertRows(rowOffset, rowHeight, 1);
            // The total is the sum of the raw outline areas divided by 1,000,000, shown with two
            // decimals: outlines of 12,500,000 and 7,500,000 give 20.00. It is fixed text and does
            // not change when the outlines change.
            tb.Cells[rowOffset, 2].TextString = (totalArea / 1000000).ToString("N2");

            // Styles
            tb.Rows[rowOffset].TextHeight = textHeight;
            tb.Rows[rowOffset].Height = rowHeight;
            tb.Rows[rowOffset].Alignment = CellAlignment.MiddleCenter;
            // The label goes in the name column of the total row, left-aligned like the room names
            // above it.
            tb.Cells[rowOffset, 1].TextString = LocalizationManager.GetString("TOTAL");
            tb.Cells[rowOffset, 1].Alignment = CellAlignment.MiddleLeft;
        }

    }
}
