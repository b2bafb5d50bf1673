/*
 * Converts a deserialized SVG map into AutoCAD drawing content. Generate reads the SVG named by
 * the file arguments, then walks its group tree twice. The first pass, PreprocessGroup, creates
 * layers and text styles, places raster images and counts elements. It fills two name-keyed
 * dictionaries that the second pass, ProcessGroup, reads while it draws polylines, lines, texts,
 * block definitions and block references into model space inside one transaction. Map coordinates
 * are mapped by subtracting the SVG origin and multiplying by the unit factor. Paths and labels on
 * the two parcel layers get an Int64 "parcel" xrecord, and inserted images are reported through
 * aOutTextures.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using acad_bimtools.Cadastre.Objects;
using acad_bimtools.Common;
using acad_bimtools.Common.Generator;
using acad_bimtools.Properties;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using BIMTech_Common_CS;
using Exception = System.Exception;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Point = acad_bimtools.Cadastre.Objects.Point;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

#endregion

namespace acad_bimtools.Cadastre;

/// <summary>
/// Keeps state between calls: isGenerated and aOutTextures are written by Generate and read
/// afterwards, so Generate must run before ShowMessage or before reading the texture list.
/// </summary>
public class MapGenerator : BaseGenerator
{
    /// <summary>
    /// When set, Generate copies it into fileArgs.DownloadFile before parsing, so the SVG is read
    /// from this path; the change stays on the shared file arguments.
    /// </summary>
    public string SvgFromVfkFile { get; set; }
    /// <summary>
    /// Replaced by an empty list at the start of each Generate call, then filled by PlaceImage with
    /// one entry per raster image actually inserted; images that fail to load or transform-fail
    /// before appending add nothing.
    /// </summary>
    public List<TextureImageInfo> aOutTextures { get; set; }

    /// <summary>
    /// Starts true and is set false only when the SVG cannot be deserialized; ShowMessage zooms and
    /// reports completion only while it is true.
    /// </summary>
    private bool isGenerated = true;

    #region Constructors

    public MapGenerator(ExtractedFileArg fileArgs) : base(fileArgs)
    {
    }

    #endregion

    #region Methods

    #region Public methods

    /// <summary>
    /// Stores value as a single Int64 xrecord under name in the entity's extension dictionary,
    /// creating the dictionary on demand. It works inside the caller's transaction, so nothing is
    /// saved unless that transaction commits. If the key already exists, the old record is kept and
    /// value is ignored.
    /// </summary>
    public void AddExtensionDict(Transaction tx, string name, ObjectId entId, long value)
    {
        var ent = tx.GetObject(entId, OpenMode.ForRead);
        if (ent.ExtensionDictionary == ObjectId.Null)
        {
            // Creating an extension dictionary needs write access, so the object is upgraded
            // briefly and returned to read mode for the rest of the method.
            ent.UpgradeOpen();
            ent.CreateExtensionDictionary();
            ent.DowngradeOpen();
        }

        var extDict = tx.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
        if (!extDict.Contains(name))
            using (var record = new Xrecord())
            {
                extDict.UpgradeOpen();
                using (var resBuf = new ResultBuffer())
                {
                    resBuf.Add(new TypedValue((int)DxfCode.Int64, value));
                    record.Data = resBuf;
                    extDict.SetAt(name, record);
                    tx.AddNewlyCreatedDBObject(record, true);
                }
            }
    }

    /// <summary>
    /// Reads back what AddExtensionDict wrote, but locks the document and runs its own transaction,
    /// so it can be called outside any open transaction. It returns the first TypedValue whose type
    /// code matches dxfCode, or null when the entity has no dictionary, no such key, or no matching
    /// value; the transaction is never committed because nothing is changed.
    /// </summary>
    public object GetExtensionDict(Document doc, string name, ObjectId entId, DxfCode dxfCode)
    {
        object value = null;
        using (doc.LockDocument())
        {
            using (var tx = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = tx.GetObject(entId, OpenMode.ForRead);
                if (ent.ExtensionDictionary != ObjectId.Null)
                {
                    var extDict = tx.GetObject(ent.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                    if (extDict.Contains(name))
                    {
                        var xRecordId = extDict.GetAt(name);
                        var xRecord = tx.GetObject(xRecordId, OpenMode.ForRead) as Xrecord;
                        foreach (var tv in xRecord.Data)
                        {
                            if (tv.TypeCode == (short)dxfCode)
                            {
                                value = tv.Value;
                                break;
                            }
                        }
                    }
                }
            }
        }

        return value;
    }

    public override void Generate(Document targetDoc, ProgressMeter pm = null, Point2D transformPoint = new())
    {
        // Reset per call so a second Generate on the same instance does not keep textures from an
        // earlier run.
        aOutTextures = new List<TextureImageInfo>();
        var settings = Settings.Default;
        if (SvgFromVfkFile != null)
            fileArgs.DownloadFile = SvgFromVfkFile;

        // A null result means the file could not be parsed; the method then marks failure and
        // draws nothing.
        var svg = XmlParser.DeserializeElement<Svg>(fileArgs.DownloadFile);

        if (svg == null)
        {
            isGenerated = false;
            return;
        }

        // With no target document the SVG is only parsed, yet isGenerated still ends up true.
        if (targetDoc != null)
        {
            var multiply = svg.Units;
            // A unit factor of zero would collapse every coordinate to the origin, so it falls
            // back to 1, leaving SVG units unscaled.
            if (multiply == 0) multiply = 1;
            var svgOrigin = svg.GetOrigin();

            // The origin is shifted by transformPoint only when neither coordinate equals the
            // negated transform coordinate. Example: origin (1000, 2000) with transformPoint (10,
            // 20) becomes (990, 1980); with transformPoint (-1000, 5) it stays unchanged.
            if (svgOrigin.X != -transformPoint.X && svgOrigin.Y != -transformPoint.Y)
            {
                svgOrigin.X -= transformPoint.X;
                svgOrigin.Y -= transformPoint.Y;
            }

            var layerLocDefinitions = new
                Dictionary<string, KeyValuePair<ObjectId, Color>>(); //<layerName,<layerId,color>>
            var textStyleLocDefinitions = new Dictionary<string, ObjectId>(); //<textStyleName,<textStyleId>>
            // The preprocessing pass must finish before drawing: it creates every layer and text
            // style that ProcessGroup looks up by name, and its element count sets the progress
            // meter limit.
            int aElementCount = 0;
            foreach (var group in svg.Groups)
                PreprocessGroup(group, svgOrigin, multiply, targetDoc, ref aElementCount,
                    layerLocDefinitions, textStyleLocDefinitions, settings);
            pm?.SetLimit(aElementCount);
            pm?.Start(LocalizationManager.GetString("GenProgress"));
            // All drawing happens in this single transaction; if any group throws, Commit is
            // skipped and the transaction is disposed, so none of the drawn entities remain.
            // Images are not included, since PlaceImage commits them separately during
            // preprocessing.
            using (var tx = targetDoc.Database.TransactionManager.StartTransaction())
            using (var bt = (BlockTable)tx.GetObject(targetDoc.Database.BlockTableId, OpenMode.ForRead))
            {
                var modelSpace =
                    (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite);
                try
                {
                    foreach (var group in svg.Groups)
                        ProcessGroup(group, svgOrigin, multiply, targetDoc, ref aElementCount, layerLocDefinitions,
                            textStyleLocDefinitions, settings, modelSpace, tx, bt, pm);
                    tx.Commit();
                }
                finally
                {
                    modelSpace?.Dispose();
                }
            }
        }

        isGenerated = true;
    }

    /// <summary>
    /// Draws one group and, before its own content, all its child groups recursively. Order inside
    /// a group is paths, lines, labels, symbol definitions, then symbol uses, so a use can find a
    /// block defined by a symbol in the same group or in any group drawn earlier.
    /// </summary>
    private void ProcessGroup(Objects.Group group, Point svgOrigin, double multiply,
        Document targetDoc,
        ref int elementCount, Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions,
        Dictionary<string, ObjectId> textStyleDefinitions, Settings settings,
        BlockTableRecord modelSpace, Transaction tx, BlockTable bt, ProgressMeter pm)
    {
        // Only these two layer names trigger the parcel xrecord on paths and labels.
        var hasParcelId =
            group.Layer == "BT_text_parcel" || group.Layer == "BT_hranice_parcel";
        // Groups without a layer draw on the current layer with no colour; a named layer must
        // already be in layerDefinitions, or the indexer throws.
        var layerId = targetDoc.Database.Clayer;
        Color color = null;
        if (!string.IsNullOrEmpty(group.Layer))
        {
            layerId = layerDefinitions[group.Layer].Key;
            color = layerDefinitions[group.Layer].Value;
        }

        var textStyle = ObjectId.Null;
        if (!string.IsNullOrEmpty(group.TextStyle))
        {
            textStyle = textStyleDefinitions[group.TextStyle];
        }

        foreach (var g in group.Groups)
        {
            // A child without a layer inherits its parent's layer name here, mutating the SVG
            // model; the lookup then succeeds because the parent's name was registered during
            // preprocessing.
            if (g.Layer == null)
            {
                g.Layer = group.Layer;
            }

            ProcessGroup(g, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions,
                settings,
                modelSpace, tx, bt, pm);
        }

        foreach (var path in group.Paths)
        {
            var mainPathPointsEnumerable = path.GetPoints();
            DrawPolyline(group, path, color, svgOrigin, multiply, layerId, modelSpace, tx, targetDoc,
                hasParcelId);
            //mame sub path ?          
            var subPaths = path.GetSubPaths().ToList();
            // A sub path whose points exactly match the main path is skipped, so the same outline
            // is not drawn twice.
            if (subPaths.Count > 0)
                foreach (var subPath in subPaths)
                {
                    var subPathPointsEnumerable = subPath.GetPoints();
                    if (!AreSame(subPathPointsEnumerable, mainPathPointsEnumerable))
                    {
                        DrawPolyline(group, subPath, color, svgOrigin, multiply, layerId, modelSpace,
                            tx, targetDoc, hasParcelId);
                    }
                }

            // The meter advances once per path, matching the one count per path added in
            // PreprocessGroup, regardless of how many sub paths were drawn.
            pm?.MeterProgress();
        }

        // Lines are counted in PreprocessGroup but do not advance the progress meter here.
        foreach (var line in group.Lines)
        {
            using (var dbLine = GetLine(line, svgOrigin, multiply, layerId))
            {
                modelSpace.AppendEntity(dbLine);
                tx.AddNewlyCreatedDBObject(dbLine, true);
            }
        }

        // A label whose Id is not a number is drawn without a parcel xrecord. Any other failing
        // label only writes a stack trace, and the rest of that group's labels are skipped. The
        // surrounding transaction still commits.
        try
        {
            foreach (var label in group.Labels)
            {
                if (!string.IsNullOrEmpty(label.Text))
                {
                    var db = targetDoc.Database;
                    using (var dbText = new DBText())
                    {
                        dbText.SetDatabaseDefaults(db);
                        dbText.TextString = label.Text;
                        if (textStyle != ObjectId.Null) dbText.TextStyleId = textStyle;
                        dbText.Height = label.FontSize * multiply;
                        dbText.WidthFactor = settings.WidthFactor;
                        dbText.LayerId = layerId;

                        dbText.Position = new Autodesk.AutoCAD.Geometry.Point3d((label.X - svgOrigin.X) * multiply,
                            (label.Y - svgOrigin.Y) * multiply, 0);
                        dbText.Justify = GetAttachmentPoint(label);

                        // For any justification other than base left, AutoCAD positions text by
                        // AlignmentPoint, so it is set to the same point as Position.
                        if (!dbText.IsDefaultAlignment)
                        {
                            dbText.AlignmentPoint = new Autodesk.AutoCAD.Geometry.Point3d(
                                (label.X - svgOrigin.X) * multiply,
                                (label.Y - svgOrigin.Y) * multiply, 0);
                        }

                        dbText.Rotation = label.GetRotation();
                        // AdjustAlignment recomputes the text geometry from the alignment point
                        // and the database, so it runs after justification, alignment point and
                        // rotation are all set.
                        dbText.AdjustAlignment(db);
                        var addedObjectId = modelSpace.AppendEntity(dbText);
                        tx.AddNewlyCreatedDBObject(dbText, true);
                        if (hasParcelId && long.TryParse(label.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parcelId))
                            AddExtensionDict(tx, "parcel", addedObjectId, parcelId);
                        pm?.MeterProgress();
                    }
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine(e.StackTrace);
        }

        // Symbol geometry is stored in block space unshifted and unscaled; the block references
        // below apply the map origin and the unit factor instead.
        var symbolOrigin = new Objects.Point() { X = 0, Y = 0 };
        var symbolMultiply = 1;

        foreach (var symbol in group.Symbols)
        {
            var symId = ObjectId.Null;
            // A block already in the table, from this run or an earlier one, is reused as is, and
            // its content is not rebuilt from the symbol.
            if (bt.Has(symbol.Id))
            {
                symId = bt[symbol.Id];
            }
            else
            {
                using (var record = new BlockTableRecord())
                {
                    record.Name = symbol.Id;
                    record.Comments = symbol.Description;
                    record.Units = UnitsValue.Undefined;

                    // The block table was opened for read by Generate and is upgraded only the
                    // first time a new block must be added.
                    if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                    symId = bt.Add(record);
                    tx.AddNewlyCreatedDBObject(record, true);
                    if (symbol.Paths != null)
                        foreach (var path in symbol.Paths)
                        {
                            // Symbol paths are always drawn open, unlike map paths, which follow
                            // path.Closed.
                            using (var polyline = GetPolyline(path, symbolOrigin, symbolMultiply, layerId, false))
                            {
                                record.AppendEntity(polyline);
                                tx.AddNewlyCreatedDBObject(polyline, true);
                            }
                        }

                    if (symbol.Circles != null)
                        foreach (var circle in symbol.Circles)
                        {
                            using (var curCircle = GetCircle(circle, symbolOrigin, symbolMultiply, layerId))
                            {
                                record.AppendEntity(curCircle);
                                tx.AddNewlyCreatedDBObject(curCircle, true);
                            }
                        }

                    if (symbol.Lines != null)
                        foreach (var line in symbol.Lines)
                        {
                            using (var curLine = GetLine(line, symbolOrigin, symbolMultiply, layerId))
                            {
                                record.AppendEntity(curLine);
                                tx.AddNewlyCreatedDBObject(curLine, true);
                            }
                        }
                }
            }

            pm?.MeterProgress();
        }

        foreach (var use in group.Uses)
        {
            // Block references are only created for symbol ids present in the block table when
            // this group is processed.
            if (bt.Has(use.GetSymbolId()))
            {
                using (var blockRef =
                       new BlockReference(
                           GetTransformedPoint3d(use.GetPosition(), svgOrigin, multiply),
                           bt[use.GetSymbolId()]))
                {
                    blockRef.LayerId = layerId;
                    blockRef.Rotation = use.GetRotation();
                    // Only X and Y are scaled by the unit factor, matching the block content,
                    // which was drawn at scale 1.
                    blockRef.ScaleFactors = new Scale3d(multiply, multiply, 1);
                    modelSpace.AppendEntity(blockRef);
                    tx.AddNewlyCreatedDBObject(blockRef, true);
                }
            }
            else
            {
                //Объект не существует:
                int aGroupId = 0;
                // The id suffix after "BT_symbol_" is parsed as an integer; a non-numeric suffix
                // leaves 0, so the message is written. Ids 1001 to 1015 are skipped silently.
                int.TryParse(use.GetSymbolId().Replace("BT_symbol_", ""), out aGroupId);
                if (aGroupId < 1001 || aGroupId > 1015)
                {
                    targetDoc.Editor.WriteMessage("\nMissingSymbol:" + use.GetSymbolId());
                }
            }

            pm?.MeterProgress();
        }
    }

    /// <summary>
    /// First pass over the tree, children before parent. It places images, adds this group's
    /// drawable counts to elementCount and registers the group's layer and text style in the
    /// dictionaries, first registration per name winning.
    /// </summary>
    private void PreprocessGroup(Objects.Group group, Point svgOrigin, double multiply,
        Document targetDoc,
        ref int elementCount, Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions,
        Dictionary<string, ObjectId> textStyleDefinitions,
        Settings settings)
    {
        foreach (var g in group.Groups)
        {
            PreprocessGroup(g, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions,
                textStyleDefinitions, settings);
        }

        //Добавим растровые картинки в модельное пространство
        if (group.Images.Count > 0)
        {
            foreach (var image in group.Images)
            {
                // Images whose file does not exist are skipped with no message; a failed placement
                // of an existing file prints a warning to the active document.
                if (image.ImageFilePathExists)
                {
                    var lRes = PlaceImage(image, group, svgOrigin, multiply, targetDoc);
                    if (!lRes)
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                            .WriteMessage("\nCannot insert orthomap image!");
                }
            }
        }

        // Labels are counted even when their text is empty, though ProcessGroup meters only
        // non-empty ones.
        elementCount += group.Paths.Count;
        elementCount += group.Labels.Count;
        elementCount += group.Symbols.Count;
        elementCount += group.Uses.Count;
        elementCount += group.Lines.Count;
        var layerId = ObjectId.Null;
        Color layerColor = null;
        // A layer is created only when both a layer name and a colour are given. The colour is
        // "r,g,b" in decimal, and each part must convert to a byte (0 to 255), or Convert.ToByte
        // throws out of Generate.
        if (!string.IsNullOrEmpty(group.Layer) && !string.IsNullOrEmpty(group.Color))
        {
            var colorSplit = group.Color.Split(',');
            layerColor = Color.FromRgb(Convert.ToByte(colorSplit[0]), Convert.ToByte(colorSplit[1]),
                Convert.ToByte(colorSplit[2]));
            layerId = CreateLayer(targetDoc, group.Layer, layerColor, (LineWeight)group.LineWeight);
        }
        else
        {
            layerId = targetDoc.Database.Clayer;
        }

        // A layer name without a colour is registered with the current layer and a null colour,
        // unless an earlier group already registered that name.
        if (!string.IsNullOrEmpty(group.Layer) && !layerDefinitions.ContainsKey(group.Layer))
        {
            layerDefinitions.Add(group.Layer, new KeyValuePair<ObjectId, Color>(layerId, layerColor));
        }

        var tsId = ObjectId.Null;
        if (!string.IsNullOrEmpty(group.TextStyle))
        {
            var styleName = group.TextStyle;
            // The created style name carries a suffix only for factors 1000 and 1, while the
            // dictionary key stays the bare style name. Example: style "T" with factor 1000
            // creates "T_mm" and is looked up as "T".
            if (multiply == 1000) styleName = group.TextStyle + "_mm";
            if (multiply == 1) styleName = group.TextStyle + "_m";
            tsId = styleManager.CreateTextStyle(targetDoc, styleName, group.FontSize * multiply,
                settings.Font, group.IsBold, group.IsItalic, settings.WidthFactor);
        }

        if (!string.IsNullOrEmpty(group.TextStyle) && !textStyleDefinitions.ContainsKey(group.TextStyle))
        {
            textStyleDefinitions.Add(group.TextStyle, tsId);
        }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Returns true only when both sequences have the same length and every pair of points has
    /// exactly equal X and Y, with no tolerance.
    /// </summary>
    private bool AreSame(IEnumerable<Point> pointsSubpath, IEnumerable<Point> points)
    {
        var a = pointsSubpath.ToArray();
        var b = points.ToArray();
        if (a.Length == b.Length)
        {
            for (var i = 0; i < a.Length; i++)
            {
                if (a[i].X != b[i].X || a[i].Y != b[i].Y)
                {
                    return false;
                }
            }

            return true;
        }
        else return false;
    }

    /// <summary>
    /// Adds one straight vertex per path point, in order, with zero bulge and width, each point
    /// mapped by GetTransformedPoint2d.
    /// </summary>
    private Polyline GetPolyline(Objects.Path path, Point svgOrigin, double multiply, ObjectId layerId,
        bool closed = true)
    {
        var polyline = new Polyline();
        var count = 0;
        var pathPointsEnumerable = path.GetPoints();
        foreach (var point in pathPointsEnumerable)
        {
            polyline.AddVertexAt(count, GetTransformedPoint2d(point, svgOrigin, multiply), 0, 0, 0);
            count++;
        }

        polyline.Closed = closed;
        polyline.LayerId = layerId;
        return polyline;
    }

    /// <summary>
    /// The radius is used as stored, without the unit factor; the only caller here passes factor 1
    /// for symbol content.
    /// </summary>
    private Autodesk.AutoCAD.DatabaseServices.Circle GetCircle(Objects.Circle circle, Point svgOrigin,
        double multiply, ObjectId layerId)
    {
        var dbCircle = new Autodesk.AutoCAD.DatabaseServices.Circle();
        dbCircle.Center = GetTransformedPoint3d(circle.GetCenter(), svgOrigin, multiply);
        dbCircle.Radius = circle.R;
        dbCircle.Normal = new Vector3d(0, 0, 1);
        dbCircle.LayerId = layerId;

        return dbCircle;
    }

    /// <summary>
    /// Both end points go through the same origin shift and unit factor as polylines.
    /// </summary>
    private Line GetLine(Objects.Line line, Point svgOrigin, double multiply, ObjectId layerId)
    {
        var dbLine = new Line();
        dbLine.StartPoint = GetTransformedPoint3d(line.GetPoint1(), svgOrigin, multiply);
        dbLine.EndPoint = GetTransformedPoint3d(line.GetPoint2(), svgOrigin, multiply);

        dbLine.LayerId = layerId;
        return dbLine;
    }

    /// <summary>
    /// Adds one polyline for a path or sub path to model space. With hasParcelId set and a non-null
    /// path Id, the Id must parse as an integer, otherwise long.Parse throws out of ProcessGroup.
    /// </summary>
    private void DrawPolyline(Objects.Group group, Objects.Path path, Color clr, Point svgOrigin,
        double multiply, ObjectId layerId, BlockTableRecord modelSpace, Transaction tx,
        Document targetDoc, bool hasParcelId)
    {
        using (var curMainPath = GetPolyline(path, svgOrigin, multiply, layerId, path.Closed))
        {
            var pathColorFromStyle = GetColorFromStyle(path.Style);
            // The group layer colour is used when the entity has no colour; otherwise a non-null
            // stroke colour from the path style replaces the entity colour.
            if (curMainPath.Color == null) curMainPath.Color = clr;
            else if (pathColorFromStyle != null) curMainPath.Color = pathColorFromStyle;

            var addedObjectId = modelSpace.AppendEntity(curMainPath);
            tx.AddNewlyCreatedDBObject(curMainPath, true);
            if (hasParcelId && path.Id != null)
                AddExtensionDict(tx, "parcel", addedObjectId, long.Parse(path.Id, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Reads the first ';'-separated part whose property is "stroke" (not "stroke-width"). A
    /// null style or a malformed part ends up logged, and the method returns null, meaning "keep
    /// layer colour".
    /// </summary>
    private Color GetColorFromStyle(string style)
    {
        try
        {
            var styles = style.Split(';');
            foreach (var part in styles)
            {
                // The property name must equal "stroke" after trimming, case-insensitively, so
                // "stroke-width" and "fill" parts are ignored.
                if (part.Split(':')[0].Trim().Equals("stroke", StringComparison.OrdinalIgnoreCase))
                {
                    var rgb = part.Split(':')[1].Trim();
                    if (rgb.StartsWith("#"))
                    {
                        // Expects at least six hex digits after '#'. Example: "#FF8000" gives r
                        // 255, g 128, b 0.
                        var r = int.Parse(rgb.Substring(1, 2), NumberStyles.HexNumber);
                        var g = int.Parse(rgb.Substring(3, 2), NumberStyles.HexNumber);
                        var b = int.Parse(rgb.Substring(5, 2), NumberStyles.HexNumber);
                        // Pure black maps to null, so black strokes keep the group colour instead
                        // of being forced to black.
                        if (r == 0 && g == 0 && b == 0) return null;
                        var color = Color.FromRgb((byte)r, (byte)g, (byte)b);
                        return color;
                    }
                    return NamedColorToColor(rgb);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Maps a small set of colour names, compared in lower case, to RGB. "black" returns null so
    /// the layer colour is kept, while an unknown name falls to the default branch and yields RGB
    /// 0,0,0.
    /// </summary>
    private Color NamedColorToColor(string colorName)
    {
        var result = new Color();
        switch (colorName.ToLower())
        {
            case "red":
                result = Color.FromRgb(255, 0, 0);
                break;
            case "green":
                result = Color.FromRgb(0, 128, 0);
                break;
            case "blue":
                result = Color.FromRgb(0, 0, 255);
                break;
            case "black":
                return null;
            case "white":
                result = Color.FromRgb(255, 255, 255);
                break;
            case "yellow":
                result = Color.FromRgb(255, 255, 0);
                break;
            case "cyan":
            case "aqua":
                result = Color.FromRgb(0, 255, 255);
                break;
            case "magenta":
            case "fuchsia":
                result = Color.FromRgb(255, 0, 255);
                break;
            case "silver":
                result = Color.FromRgb(192, 192, 192);
                break;
            case "gray":
            case "grey":
                result = Color.FromRgb(128, 128, 128);
                break;
            case "maroon":
                result = Color.FromRgb(128, 0, 0);
                break;
            case "olive":
                result = Color.FromRgb(128, 128, 0);
                break;
            case "purple":
                result = Color.FromRgb(128, 0, 128);
                break;
            case "lime":
                result = Color.FromRgb(0, 255, 0);
                break;
            case "navy":
                result = Color.FromRgb(0, 0, 128);
                break;
            case "teal":
                result = Color.FromRgb(0, 128, 128);
                break;
            case "orange":
                result = Color.FromRgb(255, 165, 0);
                break;
            default:
                result = Color.FromRgb(0, 0, 0);
                break;
        }

        return result;
    }

    /// <summary>
    /// Shifts by the SVG origin, then scales, with no Y flip. Example: point (1005, 2010), origin
    /// (1000, 2000), factor 1000 gives (5000, 10000).
    /// </summary>
    private Point2d GetTransformedPoint2d(Objects.Point pCoord, Point svgOrigin, double multiply)
    {
        return new Point2d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply);
    }

    private Point3d GetTransformedPoint3d(Objects.Point pCoord, Point svgOrigin, double multiply)
    {
        return new Point3d((pCoord.X - svgOrigin.X) * multiply, (pCoord.Y - svgOrigin.Y) * multiply, 0);
    }

    private async Task DeferredShowMessage(Document curDoc)
    {
        try
        {
            await Task.Delay(1);
            curDoc.SendStringToExecute("._zoom _e ",
                false, false, false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Queues a zoom to extents and prints the completion message. The flag starts true, so it also
    /// does this when Generate has not run.
    /// </summary>
    public override void ShowMessage(Document targetDoc)
    {
        if (isGenerated)
        {
            targetDoc.SendStringToExecute("._zoom _e ", true, false, false);
            targetDoc.Editor.WriteMessage("\n" + LocalizationManager.GetString("MsgCadastreDone") + "\n");
        }
    }

    #endregion

    /// <summary>
    /// Joins the horizontal and vertical anchor strings and matches them case-sensitively. Example:
    /// "middle" + "hanging" gives TopCenter; any other combination, including a missing part, falls
    /// back to BaseLeft.
    /// </summary>
    private AttachmentPoint GetAttachmentPoint(Objects.Label label)
    {
        var anchorCode = label.HorizontalAnchor + label.VerticalAnchor;
        switch (anchorCode)
        {
            case "startbaseline":
                return AttachmentPoint.BaseLeft;
            case "middlebaseline":
                return AttachmentPoint.BaseCenter;
            case "endbaseline":
                return AttachmentPoint.BaseRight;
            case "startmiddle":
                return AttachmentPoint.MiddleLeft;
            case "middlemiddle":
                return AttachmentPoint.MiddleCenter;
            case "endmiddle":
                return AttachmentPoint.MiddleRight;
            case "starthanging":
                return AttachmentPoint.TopLeft;
            case "middlehanging":
                return AttachmentPoint.TopCenter;
            case "endhanging":
                return AttachmentPoint.TopRight;
            default:
                return AttachmentPoint.BaseLeft;
        }
    }

    /// <summary>
    /// Inserts one raster image into the active document's model space in its own committed
    /// transaction and records its footprint in aOutTextures. Returns false when the file cannot be
    /// found or the image definition fails to load.
    /// </summary>
    protected bool PlaceImage(SvgImage image, Objects.Group group, Point origin, double multiply,
        Document targetDoc)
    {
        var rImagePath = image.ImageFilePath;
        var rImageName = image.ImageFile;
        //if the drawing is saved, move the image into the drawing folder and reference it relatively
        var lCurImgFullPath = rImagePath;
        try
        {
            var fDrawingInfo = new FileInfo(targetDoc.Name);
            string fDrawingFolder = fDrawingInfo.Directory.ToString();
            var lTargetPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(fDrawingFolder, rImageName));
            var lFolderPrefix = System.IO.Path.GetFullPath(fDrawingFolder)
                .TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // The file is moved, not copied, and only when the drawing has been saved and the
            // target stays inside the drawing folder. Any failure, such as an existing target
            // file, is swallowed and the original path is kept.
            if (targetDoc.IsNamedDrawing &&
                lTargetPath.StartsWith(lFolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                System.IO.File.Move(rImagePath, lTargetPath);
                lCurImgFullPath = lTargetPath;
                rImagePath = ".\\" + rImageName;
            }
        }
        catch
        {
        }

        // Checks the path actually used, the moved location or the original one, before touching
        // the database.
        if (!System.IO.File.Exists(lCurImgFullPath)) return false;
        var groupTranslation = group.GetTranslation() ?? new Objects.Point(0, 0);
        var imageTranslation = image.GetTranslation() ?? new Objects.Point(0, 0);
        // Group and image transforms are combined by adding translations and rotations and
        // multiplying scales, with identity values when either is absent.
        var itTranslate = new Objects.Point(groupTranslation.X + imageTranslation.X,
            groupTranslation.Y + imageTranslation.Y);
        var totalRotation = group.GetRotation() + image.GetRotation();
        var groupScale = group.GetScale() ?? new Objects.Point(1, 1);
        var imgScale = image.GetScale() ?? new Objects.Point(1, 1);
        var scaleX = groupScale.X * imgScale.X;
        var scaleY = groupScale.Y * imgScale.Y;
        // The image goes into the active document's database, which is not necessarily targetDoc.
        // The database belongs to the open document, so it is not disposed here.
        var curDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        {
            using (var tx = curDb.TransactionManager.StartTransaction())
            {
                var locIsImagedefCreated = false;
                var locImages = RasterImageDef.GetImageDictionary(curDb);
                if (locImages.IsNull)
                {
                    locImages = RasterImageDef.CreateImageDictionary(curDb);
                }

                var locImgDefDictionary = tx.GetObject(locImages, OpenMode.ForRead) as DBDictionary;
                ObjectId imgDefID;
                RasterImageDef locImgDefPtr;
                try
                {
                    // An image definition is keyed by file name, so a second image with the same
                    // name reuses the first definition and its source path.
                    if (locImgDefDictionary.Contains(rImageName))
                    {
                        imgDefID = locImgDefDictionary.GetAt(rImageName);
                        locImgDefPtr = tx.GetObject(imgDefID, OpenMode.ForWrite) as RasterImageDef;
                    }
                    else
                    {
                        var imageDef = new RasterImageDef();
                        try
                        {
                            // The relative path is tried first; if AutoCAD rejects it, the full
                            // path is used instead.
                            imageDef.SourceFileName = rImagePath;
                        }
                        catch
                        {
                            imageDef.SourceFileName =
                                lCurImgFullPath; // rImagePath = path is not in drawing file folder
                        }

                        try
                        {
                            // Loading reads the file, which fills ImageWidth and ImageHeight of
                            // the entity once it is bound to this definition.
                            imageDef.Load();
                        }
                        catch
                        {
                            imageDef.Dispose();
                            return
                                false; // this will prevent further exceptions if image file missing for some reason
                        }

                        locImgDefDictionary.UpgradeOpen();
                        imgDefID = locImgDefDictionary.SetAt(rImageName, imageDef);
                        tx.AddNewlyCreatedDBObject(imageDef, true);
                        locImgDefPtr = imageDef;
                        locIsImagedefCreated = true;
                    }

                    using (var bt = (BlockTable)tx.GetObject(curDb.BlockTableId, OpenMode.ForRead))
                    using (var ms = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite))
                    {
                        using (var imgEnt = new RasterImage())
                        {
                            imgEnt.ImageTransparency = true;
                            imgEnt.ImageDefId = imgDefID;
                            var pixWidth = imgEnt.ImageWidth;
                            var pixHeight = imgEnt.ImageHeight;
                            // The orientation vectors span the image in pixels from the image's
                            // own X and Y, so one pixel equals one drawing unit before the
                            // transforms below.
                            var wV = new Vector3d(pixWidth, 0, 0);
                            var vV = new Vector3d(0, pixHeight, 0);
                            var c0 = new Point3d(image.X, image.Y, 0);
                            var orientPlane = new CoordinateSystem3d(c0, wV, vV);
                            imgEnt.Orientation = orientPlane;
                            // transform applying
                            try
                            {
                                // Transforms run in this order: rotate about the world origin,
                                // scale uniformly by scaleX times the unit factor, add the
                                // combined translation, then subtract the SVG origin, the last two
                                // both scaled. scaleY does not affect the entity.
                                var imgRotate = Matrix3d.Rotation(-totalRotation, Vector3d.ZAxis, Point3d.Origin);
                                imgEnt.TransformBy(imgRotate);
                                var imgScaleMat = Matrix3d.Scaling(scaleX * multiply, Point3d.Origin);
                                imgEnt.TransformBy(imgScaleMat);
                                imgEnt.TransformBy(
                                    Matrix3d.Displacement(new Vector3d(itTranslate.X * multiply,
                                        itTranslate.Y * multiply, 0)));
                                imgEnt.TransformBy(
                                    Matrix3d.Displacement(new Vector3d(-origin.X * multiply, -origin.Y * multiply,
                                        0)));
                            }
                            catch (Exception e)
                            {
                                targetDoc.Editor.WriteMessage(LocalizationManager.GetString("ErrDuringGen")
                                                              + ":\n" + e.Message + "\n" + "Stack:" + e.StackTrace +
                                                              "\n" + "ToString:" + e.ToString() + "\n");
                            }

                            // The entity is appended even if the transforms failed, keeping its
                            // untransformed orientation.
                            ms.AppendEntity(imgEnt);
                            tx.AddNewlyCreatedDBObject(imgEnt, true);
                            try
                            {
                                RasterImage.EnableReactors(true);
                            }
                            catch
                            {
                            }

                            imgEnt.AssociateRasterDef(locImgDefPtr);

                            // Only a definition created here is disposed; one opened through the
                            // transaction belongs to that transaction.
                            if (locIsImagedefCreated) locImgDefPtr.Dispose();

                            // Height is stored negative. Example: 1000 by 800 pixels, scales 0.1
                            // and factor 1 give width 100 and height -80, so halfHeight is -40.
                            var widthmet = pixWidth * scaleX * multiply;
                            var heightmet = -pixHeight * scaleY * multiply;

                            var halfWidth = widthmet / 2.0;
                            var halfHeight = heightmet / 2.0;

                            // The centre uses the translation minus the origin without the unit
                            // factor. Continuing the example with translation (500, 300) and
                            // origin (0, 0), BL becomes (450, 340).
                            var geo = new Point3d(itTranslate.X - origin.X, itTranslate.Y - origin.Y, 0);
                            var BL = new Point3d(geo.X - halfWidth, geo.Y - halfHeight, geo.Z);

                            var tex = new TextureImageInfo()
                            {
                                TexturePath = image.ImageFile,
                                BLXmeters = BL.X,
                                BLYmeters = BL.Y,
                                Widthmeters = widthmet,
                                Heightmeters = heightmet,
                                RotationAngleRad = totalRotation
                            };
                            aOutTextures.Add(tex);
                        }
                    }
                }
                finally
                {
                    // Disposing the dictionary wrapper runs before Commit, including on the early
                    // return after a failed load.
                    if (locImgDefDictionary != null) locImgDefDictionary.Dispose();
                }

                tx.Commit();
            }
        }
        return true;
    }


    private Point3d RotatePoint(Point3d point, Point3d center, double angle)
    {
        var cosTheta = Math.Cos(angle);
        var sinTheta = Math.Sin(angle);

        var x = point.X - center.X;
        var y = point.Y - center.Y;

        var x_new = center.X + (x * cosTheta - y * sinTheta);
        var y_new = center.Y + (x * sinTheta + y * cosTheta);

        return new Point3d(x_new, y_new, point.Z);
    }

    #endregion
}
