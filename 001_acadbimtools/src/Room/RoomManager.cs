/*
 * Places room label blocks on closed polylines and builds per-level room schedule tables from
 * those labels. InsertRoomTag asks for a room name and a level, then finds or creates a label
 * block definition whose name carries the current scale. It picks the lowest free two-digit room
 * number for that level and fills the attributes, including an area field tied to the polyline and
 * the polyline's handle, before a jig lets the user drag the label into place. CreateRoomTable
 * reads back the label references of that block, keeps those whose number starts with the chosen
 * level, sorts them by number and builds a table whose cells are fields pointing at the label
 * attributes and polylines, ending with a total area row. The level last entered in InsertRoomTag
 * is kept in App.roomLevel and offered as the default by both commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acad_bimtools.Common;
using acad_bimtools.Properties;
using acad_bimtools.Utils;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace acad_bimtools.Room
{
    /// <summary>
    /// Settings (scale, font, width factor, visible attributes and table columns) are read from
    /// Settings.Default on every call, so changing the scale leads to a separate block definition
    /// and text style rather than altering existing ones.
    /// </summary>
    public class RoomManager
    {
        /// <summary>
        /// Name of the annotation scale context collection; its CurrentContext is the drawing's
        /// current annotation scale.
        /// </summary>
        const string annoScalesDict = "ACDB_ANNOTATIONSCALES";
        string roomBlock;
        /// <summary>
        /// Creates the attribute definitions when GetRoomTagBlockId has to build a new label block.
        /// </summary>
        BlockManager blockManager;

        public RoomManager(string roomBlock)
        {
            this.roomBlock = roomBlock;
            this.blockManager = new BlockManager();
        }

        public void InsertNewRoomTag(Document doc, ObjectId curveId, string blockName)
        {
        }


        /// <summary>
        /// Labels one closed polyline: prompts for name and level, numbers the room, inserts the
        /// label reference with its attributes and hands it to a jig for placement.
        /// </summary>
        public void InsertRoomTag(Document doc, ObjectId curveId, string blockName)
        {
            acad_bimtools.Properties.Settings settings = acad_bimtools.Properties.Settings.Default;

            // All work happens in this one transaction, and each early return leaves it
            // uncommitted, so disposing it aborts everything, including a block definition just
            // created by GetRoomTagBlockId.
            using (Transaction transaction = doc.Database.TransactionManager.StartTransaction())
            {
                Polyline curve = transaction.GetObject(curveId, OpenMode.ForRead) as Polyline;

                // Only closed outlines are accepted, because the label's area field reads the
                // polyline's Area.
                if (!curve.Closed)
                {
                    throw new System.Exception("\n" + BIMTech_Common_CS.LocalizationManager.GetString("ErrRoomTagCurveNotClosed", '\n'));
                }

                // The first answer becomes the room name (NAZEV_MISTNOSTI); the room number itself
                // is generated from the level.
                PromptStringOptions opt = new PromptStringOptions("\n" + BIMTech_Common_CS.LocalizationManager.GetString("PromptRoomNumber", '\n'));
                opt.AllowSpaces = true;
                opt.UseDefaultValue = true;
                opt.DefaultValue = BIMTech_Common_CS.LocalizationManager.GetString("Room", '\n');

                PromptResult resNumber = doc.Editor.GetString(opt);
                if (resNumber.Status != PromptStatus.OK) return;

                PromptStringOptions levelOptions = new PromptStringOptions("\n" + BIMTech_Common_CS.LocalizationManager.GetString("PromptLevelNumber", '\n'));
                levelOptions.UseDefaultValue = true;
                // The default is the level from the previous call, shared with CreateRoomTable
                // through App.roomLevel.
                levelOptions.DefaultValue = App.roomLevel;

                PromptResult resLevel = doc.Editor.GetString(levelOptions);
                if (resLevel.Status != PromptStatus.OK) return;

                // Stored before any drawing change, so it persists even if the jig is later
                // cancelled.
                App.roomLevel = resLevel.StringResult;


                StyleManager styleManager = new StyleManager();
                // The style name and height follow the scale, e.g. scale 100 gives style BT_100
                // with text height 300.
                ObjectId textStyleId = styleManager.CreateTextStyle(doc, $"BT_{settings.Scale}", (settings.Scale * 3), settings.Font, false, false, settings.WidthFactor);
                LayerManager layerManager = new LayerManager();
                ObjectId layerId = layerManager.CreateLayer(doc, "BT_" + BIMTech_Common_CS.LocalizationManager.GetString("RoomTagBlock", '\n'), Color.FromColorIndex(ColorMethod.ByLayer, 131), LineWeight.LineWeight015);

                BlockTable blockTable = (BlockTable)transaction.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                // Returns the existing definition named blockName_scale, or builds a new one
                // inside this transaction.
                ObjectId roomTagBlock = GetRoomTagBlockId(blockName, blockTable, transaction, layerId, textStyleId);

                BlockTableRecord roomInfoBlockDef = (BlockTableRecord)transaction.GetObject(roomTagBlock, OpenMode.ForRead);
                // Scans existing references of this definition to find the lowest unused number
                // for the level.
                int roomNumber = GetRoomNumber(resLevel.StringResult, roomInfoBlockDef, transaction);

                BlockTableRecord modelSpaceRec = (BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);

                // Built before the reference so it can be attached to the area attribute in the
                // loop below.
                Field areaField = GetAreaField(curve);

                using (var blkRec = (BlockTableRecord)transaction.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite))
                {
                    // Inserted at the origin and moved into the current UCS; the jig decides the
                    // final position.
                    BlockReference br = new BlockReference(new Point3d(), roomInfoBlockDef.ObjectId);
                    br.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    blkRec.AppendEntity(br);
                    transaction.AddNewlyCreatedDBObject(br, true);

                    // When the definition is annotative, the reference gets the current
                    // annotation scale as a context; otherwise its scale is set from the unit
                    // conversion factor.
                    if (roomInfoBlockDef.Annotative == AnnotativeStates.True)
                    {
                        var contextDict = doc.Database.ObjectContextManager.GetContextCollection(annoScalesDict);
                        br.AddContext(contextDict.CurrentContext);
                    } else
                    {
                        br.ScaleFactors = new Scale3d(br.UnitFactor);
                    }

                    // Maps each new attribute reference id to the id of the definition it came
                    // from; the map is passed to the jig together with the reference.
                    Dictionary<ObjectId, ObjectId> ids = new Dictionary<ObjectId, ObjectId> ();

                    if (roomInfoBlockDef.HasAttributeDefinitions)
                    {
                        foreach (ObjectId id in roomInfoBlockDef)
                        {
                            AttributeDefinition attDef = transaction.GetObject(id, OpenMode.ForRead) as AttributeDefinition;
                            // Constant attributes are skipped because their text lives only in the
                            // block definition.
                            if (attDef != null && !attDef.Constant)
                            {
                                AttributeReference attRef = new AttributeReference();
                                attRef.SetAttributeFromBlock(attDef, br.BlockTransform);
                                attRef.TextString = attDef.TextString;
                                // Tags are matched exactly; any tag not listed keeps the
                                // definition's default text.
                                switch (attDef.Tag)
                                {
                                    case "PLOCHA_MISTNOSTI":
                                        attRef.SetField(areaField);
                                        break;
                                    case "NAZEV_MISTNOSTI":
                                        attRef.TextString = resNumber.StringResult;
                                        break;
                                    case "CISLO_MISTNOSTI":
                                        // Level, a dot and a zero-padded number, e.g. level 2 and
                                        // number 3 give 2.03; GetRoomNumber reads this two-digit
                                        // ending back to see which numbers are taken.
                                        attRef.TextString = resLevel.StringResult + "." + string.Format("{0:00}", roomNumber);
                                        break;
                                    case "ID_KRIVKY":
                                        // The handle is stored as a decimal string;
                                        // FillRoomTableData parses it with Convert.ToInt64 to find
                                        // the outline again and read its area.
                                        attRef.TextString = curve.Handle.Value.ToString();
                                        break;
                                    default:
                                        attRef.TextString = attDef.TextString;
                                        break;
                                }
                                ObjectId id2 = br.AttributeCollection.AppendAttribute(attRef);
                                transaction.AddNewlyCreatedDBObject(attRef, true);
                                ids.Add(id2, attDef.ObjectId);
                            }
                        }
                    }

                    BlockEntityJig jig = new BlockEntityJig(doc.Editor.CurrentUserCoordinateSystem, transaction, br, ids);
                    // A cancelled jig returns before Commit, so the reference and its attributes
                    // are discarded with the transaction.
                    if (jig.Run() != PromptStatus.OK) return;

                }
                transaction.Commit();

            }

        }


        /// <summary>
        /// Returns the id of the label definition named blockName_scale, creating it with all
        /// attribute definitions when the block table lacks it; an existing definition is reused as
        /// it is. Vertical offsets and text heights are multiples of the scale, e.g. at scale 100
        /// the number sits at 0 with height 400, the name at -600 and the area at -1050.
        /// </summary>
        private ObjectId GetRoomTagBlockId(string blockName, BlockTable bt, Transaction tx, ObjectId layerId, ObjectId textStyleId)
        {
            acad_bimtools.Properties.Settings settings = acad_bimtools.Properties.Settings.Default;
            // v názvu bloku musí být hodnota měřítka !!!!
            blockName = string.Format("{0}_{1}",blockName,settings.Scale);

            ObjectId result = ObjectId.Null;

            if (bt.Has(blockName))
            {
                result = bt[blockName];
            } else
            {
                using (BlockTableRecord roomInfoBlockDef = new BlockTableRecord())
                {
                    roomInfoBlockDef.Name = blockName;

                    // The caller opened the block table for read, so it must be upgraded before a
                    // new record can be added.
                    bt.UpgradeOpen();
                    result = bt.Add(roomInfoBlockDef);

                    tx.AddNewlyCreatedDBObject(roomInfoBlockDef, true);

                    BlockAttribute nrAttr = new BlockAttribute();
                    nrAttr.Text = "000";
                    nrAttr.Tag = "CISLO_MISTNOSTI";
                    nrAttr.Prompt = BIMTech_Common_CS.LocalizationManager.GetString("RoomNumber", '\n');
                    nrAttr.TextHeight = (settings.Scale * 4);
                    nrAttr.WidthFactor = settings.WidthFactor;
                    blockManager.CreateAttribute(roomInfoBlockDef, new Point3d(0, 0, 0), nrAttr, layerId, textStyleId);

                    BlockAttribute nameAttr = new BlockAttribute();
                    nameAttr.Text = BIMTech_Common_CS.LocalizationManager.GetString("Room", '\n');
                    nameAttr.Tag = "NAZEV_MISTNOSTI";
                    nameAttr.Prompt = BIMTech_Common_CS.LocalizationManager.GetString("RoomName", '\n');
                    nameAttr.TextHeight = (settings.Scale * 3);
                    nameAttr.WidthFactor = settings.WidthFactor;
                    // The name and area attributes are hidden when the matching setting is off,
                    // but they are still created, so the table can always reference them.
                    nameAttr.IsHidden = !settings.RName;
                    blockManager.CreateAttribute(roomInfoBlockDef, new Point3d(0, settings.Scale * -6, 0), nameAttr, layerId, textStyleId);

                    BlockAttribute areaAttr = new BlockAttribute();
                    areaAttr.Text = "";
                    areaAttr.Tag = "PLOCHA_MISTNOSTI";
                    areaAttr.Prompt = BIMTech_Common_CS.LocalizationManager.GetString("RoomArea", '\n');
                    areaAttr.TextHeight = (settings.Scale * 2);
                    areaAttr.WidthFactor = settings.WidthFactor;
                    areaAttr.IsHidden = !settings.RArea;
                    blockManager.CreateAttribute(roomInfoBlockDef, new Point3d(0, settings.Scale * -10.5, 0), areaAttr, layerId, textStyleId);

                    // Finish and note attributes are always created hidden, for later editing and
                    // for the optional table columns; ID_KRIVKY is also marked absolutely hidden.
                    List<BlockAttribute> attributes = new List<BlockAttribute>();

                    attributes.Add(new BlockAttribute() { Text = "", Tag = "ID_KRIVKY", Prompt = BIMTech_Common_CS.LocalizationManager.GetString("CurveId", '\n'), TextHeight = (settings.Scale), WidthFactor = 1.0, IsHidden = true, AbsolutelyHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "PODLAHA", Prompt = BIMTech_Common_CS.LocalizationManager.GetString("Floor", '\n'), TextHeight = (settings.Scale), WidthFactor = 1.0, IsHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "STENY", Prompt = BIMTech_Common_CS.LocalizationManager.GetString("walls", '\n'), TextHeight = (settings.Scale), WidthFactor = 1.0, IsHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "STROP", Prompt = BIMTech_Common_CS.LocalizationManager.GetString("Ceiling", '\n'), TextHeight = (settings.Scale), WidthFactor = 1.0, IsHidden = true });
                    attributes.Add(new BlockAttribute() { Text = "", Tag = "POZNAMKA", Prompt = BIMTech_Common_CS.LocalizationManager.GetString("note", '\n'), TextHeight = (settings.Scale), WidthFactor = 1.0, IsHidden = true });

                    // Hidden attributes stack downward from -13 × scale in steps of 1.5 × scale,
                    // e.g. -1300, -1450, -1600, -1750 and -1900 at scale 100.
                    double nextY = -settings.Scale*13;

                    foreach(var attrItem in attributes)
                    {
                        blockManager.CreateAttribute(roomInfoBlockDef, new Point3d(0, nextY, 0), attrItem, layerId, textStyleId);
                        nextY -= (settings.Scale*1.5);
                    }
                }
            }

            return result;

        }

        /// <summary>
        /// Builds a field bound to the polyline's Area property, so the label updates when the
        /// outline changes.
        /// </summary>
        private Field GetAreaField(Polyline polyline)
        {
            // This is the object id's pointer value, which the _ObjId
            // part of the field code expects.
            string id = polyline.Id.OldIdPtr.ToString();
            // The format rounds to two decimals, appends m² and applies a 1e-6 conversion factor,
            // e.g. an area of 12,345,678 drawing units shows as 12.35 m² (with the decimal
            // separator set in the format).
            Field f = new Field(String.Format("%<\\AcObjProp.16.2 Object(%<\\_ObjId {0}>%).Area \\f \"%lu2%pr2%ps[, m²]%ds44%ct8[1e-006]\">%", id));
            // Evaluated at once so the new attribute shows a value before the next regeneration.
            f.Evaluate();
            return f;
        }

        /// <summary>
        /// Returns the lowest room number from 1 to 99 not yet used by any label on this level,
        /// e.g. existing 2.01 and 2.03 on level 2 give 2.
        /// </summary>
        private int GetRoomNumber(string level, BlockTableRecord block, Transaction tx)
        {
            HashSet<int> roomNumbers = new HashSet<int>();
 
            // Only direct references of this definition are examined, so labels of another scale,
            // being another definition, are ignored.
            var brIds = block.GetBlockReferenceIds(true, true);

            foreach (ObjectId brId in brIds)
            {
                using (BlockReference br = (BlockReference)tx.GetObject(brId, OpenMode.ForRead))
                {
                    foreach (ObjectId id in br.AttributeCollection)
                    {
                        using (AttributeReference entity = (AttributeReference)tx.GetObject(id, OpenMode.ForRead))
                        {
                            if (string.Equals(entity.Tag, "CISLO_MISTNOSTI"))
                            {
                                // Labels whose number text begins with the level and its dot
                                // count as belonging to that level.
                                if (entity.TextString.StartsWith(level + ".")) 
                                {
                                    // Only the last two digits are taken as the room number; a
                                    // text without them is ignored.
                                    Match match = Regex.Match(entity.TextString, @"\d{2}$");
                                    if (match.Success) 
                                    {
                                        roomNumbers.Add(Convert.ToInt16(match.Groups[0].Value));
                                    }

                                }
                                // Each reference has one number attribute, so scanning stops there
                                // whether or not it matched the level.
                                break;
                            }

                        }
                    }
                }
            }

            // Range already yields 1 to 99 in ascending order; if all 99 are taken, FirstOrDefault
            // returns 0.
            return Enumerable.Range(1, 99).Except(roomNumbers).OrderBy(x=>x).FirstOrDefault<int>();
        }

        /// <summary>
        /// Prompts for a level, collects that level's labels of the current-scale block and, after
        /// a point is picked, inserts their schedule table.
        /// </summary>
        public void CreateRoomTable(string roomBlockName)
        {
            acad_bimtools.Properties.Settings settings = acad_bimtools.Properties.Settings.Default;

            StyleManager styleManager = new StyleManager();
            LayerManager layerManager = new LayerManager();
            Document doc = AcApp.DocumentManager.MdiActiveDocument;

            PromptStringOptions opt = new PromptStringOptions("\n" + BIMTech_Common_CS.LocalizationManager.GetString("PromptLevelNumber", '\n'));
            opt.UseDefaultValue = true;
            opt.DefaultValue = App.roomLevel;
            PromptResult resLevel = doc.Editor.GetString(opt);
            if (resLevel.Status != PromptStatus.OK) return;

            string level = resLevel.StringResult;

            using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
            {
                // Same naming rule as GetRoomTagBlockId, so only labels created at the current
                // scale are found.
                var roomBlockNameWithScale = $"{roomBlockName}_{settings.Scale}";
                BlockTable bt = (BlockTable)tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);

                if (bt.Has(roomBlockNameWithScale))
                {
                    BlockTableRecord btr = (BlockTableRecord)tx.GetObject(bt[roomBlockNameWithScale], OpenMode.ForRead);
                    ObjectIdCollection ids = btr.GetBlockReferenceIds(true, false);

                    // A definition with no references aborts with the same message as a missing
                    // definition.
                    if(ids == null || ids.Count == 0)
                    {
                        doc.Editor.WriteMessage("\n" + BIMTech_Common_CS.LocalizationManager.GetString("RoomLabelNotFound", '\n'));
                        tx.Abort();
                        return;
                    }

                    //filtrujeme štítky podle zvoleneho podlaží
                    Dictionary<ObjectId, string> refsWithRoomNumbers = new Dictionary<ObjectId, string>();
                    // Keeps a reference when its first CISLO_MISTNOSTI attribute starts with the
                    // level, storing the number text for sorting.
                    foreach (ObjectId item in ids)
                    {
                        BlockReference entRef = (BlockReference)tx.GetObject(item, OpenMode.ForRead);

                        if (entRef.AttributeCollection.Count > 0)
                        {
                            foreach (ObjectId id in entRef.AttributeCollection)
                            {
                                AttributeReference entity = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
                                if (string.Equals(entity.Tag, "CISLO_MISTNOSTI") && entity.TextString.StartsWith(level + "."))
                                {
                                    refsWithRoomNumbers.Add(item, entity.TextString);
                                    break;
                                }
                            }
                        }
                    }

                    // Sorted by number text; the two-digit padding keeps 2.09 before 2.10 within
                    // one level.
                    var refsWithRoomNumbersSorted = refsWithRoomNumbers.OrderBy(x => x.Value).Select(v => v.Key).ToList();

                    if(refsWithRoomNumbersSorted.Count == 0)
                    {
                        doc.Editor.WriteMessage(String.Format("\n" + BIMTech_Common_CS.LocalizationManager.GetString("RoomLabelLevelNotFound", '\n'), level));
                        tx.Abort();
                        return;
                    }

                    // If the point prompt is cancelled, the transaction still commits, but nothing
                    // has been added.
                    PromptPointResult pr = doc.Editor.GetPoint("\n" + BIMTech_Common_CS.LocalizationManager.GetString("PromptRoomTablePoint", '\n') + ": ");
                    if (pr.Status == PromptStatus.OK)
                    {
                        CreateRoomTableAtPoint(settings, styleManager, layerManager, doc, tx, bt, refsWithRoomNumbersSorted, pr);
                    }
                }
                else
                {
                    doc.Editor.WriteMessage("\n" + BIMTech_Common_CS.LocalizationManager.GetString("RoomLabelNotFound", '\n'));
                    tx.Abort();
                    return;
                }

                tx.Commit();
            }

        }

        /// <summary>
        /// Lays out the table: column 0 is the number, 1 the name, 2 the area, and the optional
        /// columns from GetTableColumns follow from index 3; row 0 is the header, room rows follow
        /// and a total row closes it.
        /// </summary>
        private static void CreateRoomTableAtPoint(Settings settings, StyleManager styleManager, LayerManager layerManager, Document doc, Transaction tx, BlockTable bt, List<ObjectId> sortedFilteredRefs, PromptPointResult pr)
        {
            double textHeight = settings.Scale * 3.0;
            double cellHeight = settings.Scale * 6.0;

            using (Table table = new Table())
            {

                List<TableColumn> roomTableColumns = GetTableColumns();

                try
                {
                    ObjectId textStyleId = styleManager.CreateTextStyle(doc, $"BT_{textHeight}", textHeight, settings.Font, false, false, settings.WidthFactor);
                    ObjectId layerId = layerManager.CreateLayer(doc, "BT_" + BIMTech_Common_CS.LocalizationManager.GetString("RoomTableLayer", '\n'), Color.FromColorIndex(ColorMethod.ByLayer, 131), LineWeight.LineWeight015);
                    // Table style, text style and layer are all named with the BT_ prefix.
                    table.TableStyle = styleManager.CreateTableStyle(doc, "BT_" + BIMTech_Common_CS.LocalizationManager.GetString("RoomTableStyle", '\n'));
                    table.LayerId = layerId;

                    table.Position = pr.Value;
                    var rowHeaderIndex = 0;

                    table.InsertColumns(0, (settings.Scale * 10), roomTableColumns.Count + 3);
                    // Ensures a header row exists before cells in row 0 are addressed.
                    if (table.Rows.Count <= 0)
                    {
                        table.InsertRows(0, cellHeight, 1);
                    }

                    int columnOffset = 0;
                    // Widths scale with the drawing, e.g. at scale 100 the number and name columns
                    // are 1100 wide, the area column 1500 and each optional column 3000.
                    table.Columns[0].Width = settings.Scale * 11;
                    table.Columns[1].Width = settings.Scale * 11;
                    table.Columns[2].Width = settings.Scale * 15;

                    foreach (var c in roomTableColumns)
                    {
                        table.Columns[c.Index + columnOffset].Width = settings.Scale * 30;
                    }

                    rowHeaderIndex = 0;
 
                    table.Rows[rowHeaderIndex].Height = cellHeight + (settings.Scale * 2);
                    table.Cells[rowHeaderIndex, 0].TextString = BIMTech_Common_CS.LocalizationManager.GetString("STR_NUMBER_SHORT", '\n');
                    table.Cells[rowHeaderIndex, 1].TextString = BIMTech_Common_CS.LocalizationManager.GetString("name", '\n');
                    string areaHeaderString = BIMTech_Common_CS.LocalizationManager.GetString("AREA", '\n') + "\n\r[m²]";
                    table.Cells[rowHeaderIndex, 2].TextString = areaHeaderString;

                    foreach (var c in roomTableColumns)
                    {
                        table.Cells[rowHeaderIndex, c.Index + columnOffset].TextString = c.Header;
                    }

                    table.Rows[rowHeaderIndex].TextHeight = textHeight;
                    table.Rows[rowHeaderIndex].Height = cellHeight + (settings.Scale * 3);
                    table.Rows[rowHeaderIndex].IsMergeAllEnabled = false;
                    table.Rows[rowHeaderIndex].Alignment = CellAlignment.MiddleCenter;
                    table.Cells[rowHeaderIndex, 1].Alignment = CellAlignment.MiddleLeft;


                    // Adds one row per label and the total row below them.
                    FillRoomTableData(doc, tx, sortedFilteredRefs, table, roomTableColumns);

                    // Runs after filling, so every cell, including the total row, gets the BT_
                    // text style sized to the scale.
                    for (int y = 0; y < table.Rows.Count; y++)
                    {
                        for (int x = 0; x < table.Columns.Count; x++)
                        {
                            table.Cells[y, x].TextStyleId = textStyleId;
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure during layout is only reported; the table is still appended
                    // below with whatever was filled.
                    doc.Editor.WriteMessage(ex.Message + "\n");
                }
                // Always appended to model space, unlike labels, which go into the current space.
                BlockTableRecord btr = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                btr.AppendEntity(table);
                tx.AddNewlyCreatedDBObject(table, true);
                // Layout is generated after the table belongs to the database.
                table.UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.ForceFullSourceUpdate);
                table.GenerateLayout();
                table.UpdateDataLink(UpdateDirection.SourceToData, UpdateOption.ForceFullSourceUpdate);
            }
        }

        /// <summary>
        /// Returns the optional columns switched on in the settings, numbered consecutively from 3
        /// in the fixed order floor, walls, ceiling, note, e.g. with only walls and note enabled
        /// they get indices 3 and 4.
        /// </summary>
        private static List<TableColumn> GetTableColumns()
        {
            int colIdx = 2;
            var result = new List<TableColumn>();
            acad_bimtools.Properties.Settings settings = acad_bimtools.Properties.Settings.Default;

            if (settings.RFloor)
            {
                colIdx++;
                result.Add(new TableColumn() { Index = colIdx, Header = BIMTech_Common_CS.LocalizationManager.GetString("Floor", '\n'), AttrName = "PODLAHA" });
            }
 
            if (settings.RWall) 
            {
                colIdx++;
                result.Add(new TableColumn() { Index = colIdx, Header = BIMTech_Common_CS.LocalizationManager.GetString("walls", '\n'), AttrName = "STENY" });
            }
 
            if (settings.RCeiling)
            {
                colIdx++;
                result.Add(new TableColumn() { Index = colIdx, Header = BIMTech_Common_CS.LocalizationManager.GetString("Ceiling", '\n'), AttrName = "STROP" });
            }
 
            if (settings.RNote)
            {
                colIdx++;
                result.Add(new TableColumn() { Index = colIdx, Header = BIMTech_Common_CS.LocalizationManager.GetString("NoteShort", '\n'), AttrName = "POZNAMKA" });
            }

            return result;
        }

        /// <summary>
        /// Writes one row per label starting at row 1, using field expressions so the table follows
        /// later edits of the labels and outlines, and writes a total area row after the last
        /// filled row.
        /// </summary>
        private static void FillRoomTableData(Document doc, Transaction tx, List<ObjectId> sortedFilteredRefs, Table tb, List<TableColumn> columns)
        {
            acad_bimtools.Properties.Settings settings = acad_bimtools.Properties.Settings.Default;
            double textHeight = settings.Scale * 3.0;
            double cellHeight = settings.Scale * 6.0;
            double sum = 0;
            var rowIndex = 1;
 
            foreach (var i in sortedFilteredRefs)
            {
                var br = (BlockReference)tx.GetObject(i, OpenMode.ForRead);
                // Tag-to-id map, so each column can look up its attribute by name.
                Dictionary<string, ObjectId> attribData = new Dictionary<string, ObjectId>();
                foreach (ObjectId id in br.AttributeCollection)
                {
                    AttributeReference ar = (AttributeReference)tx.GetObject(id, OpenMode.ForRead);
                    attribData.Add(ar.Tag, ar.Id);
                }

                // Rows are inserted only when the table does not already have one at this index.
                if (tb.Rows.Count <= rowIndex)
                {
                    tb.InsertRows(rowIndex, cellHeight, 1);
                }

                try
                {
                    // The handle stored by InsertRoomTag in ID_KRIVKY leads back to the labelled
                    // polyline.
                    var curveIdAttr = (AttributeReference)tx.GetObject(attribData["ID_KRIVKY"], OpenMode.ForRead);
                    var handle = curveIdAttr.TextString;
                    var phandle = new Handle(Convert.ToInt64(handle));
                    var oid = doc.Database.GetObjectId(false, phandle, 0);
                    var polyline = (Polyline)tx.GetObject(oid, OpenMode.ForRead);
                    // The raw area is summed for the total row, which is plain text, not a field.
                    sum += polyline.Area;

                    // Each cell shows the attribute's current TextString through a field keyed by
                    // the attribute reference id.
                    tb.Cells[rowIndex, 0].TextString = String.Format("%<\\AcObjProp Object(%<\\_ObjId {0}>%).TextString>%", attribData["CISLO_MISTNOSTI"].OldIdPtr.ToString());
                    tb.Cells[rowIndex, 1].TextString = String.Format("%<\\AcObjProp Object(%<\\_ObjId {0}>%).TextString>%", attribData["NAZEV_MISTNOSTI"].OldIdPtr.ToString());
                    // The area cell points at the polyline itself with the same 1e-6 factor as the
                    // label but no unit suffix, since the header already reads m².
                    tb.Cells[rowIndex, 2].TextString = String.Format("%<\\AcObjProp.16.2 Object(%<\\_ObjId {0}>%).Area \\f \"%lu2%pr2%ct8[1e-006]\">%", oid.OldIdPtr.ToString());

                    foreach (var column in columns)
                    {
                        tb.Cells[rowIndex, column.Index].TextString = String.Format("%<\\AcObjProp Object(%<\\_ObjId {0}>%).TextString>%", attribData[column.AttrName].OldIdPtr.ToString());
                    }

                    tb.Rows[rowIndex].TextHeight = textHeight;
                    tb.Rows[rowIndex].Height = cellHeight;
                    tb.Rows[rowIndex].Alignment = CellAlignment.MiddleCenter;
                    tb.Cells[rowIndex, 1].Alignment = CellAlignment.MiddleLeft;

                    // Advanced only on success, so a label whose lookup throws (missing tag or
                    // outline) gets no row but a message, and the next label reuses that row index.
                    rowIndex++;
                } catch (System.Exception)
                {
                    doc.Editor.WriteMessage(String.Format("\n" + BIMTech_Common_CS.LocalizationManager.GetString("ErrRoomOutlineNotFound", '\n'), ((AttributeReference)tx.GetObject(attribData["CISLO_MISTNOSTI"], OpenMode.ForRead)).TextString));
                }
            }

            // The total row goes directly below the last filled room row.
            if (tb.Rows.Count <= rowIndex)
            {
                tb.InsertRows(rowIndex, cellHeight, 1);
            }

            // The summed area is divided by 1,000,000 and shown with two decimals, e.g. rooms of
            // 12,000,000 and 8,500,000 give 20.50.
            tb.Cells[rowIndex, 2].TextString = (sum / (1000 * 1000)).ToString("N2");
            tb.Rows[rowIndex].TextHeight = textHeight;
            tb.Rows[rowIndex].Height = cellHeight;
            tb.Rows[rowIndex].Alignment = CellAlignment.MiddleCenter;

            tb.Cells[rowIndex, 1].TextString = BIMTech_Common_CS.LocalizationManager.GetString("TOTAL", '\n');
            tb.Cells[rowIndex, 1].Alignment = CellAlignment.MiddleLeft;
        }
    }
}
