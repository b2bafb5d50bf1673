/*
 * Imports a cadastral SVG into an AutoCAD drawing. Generate parses the SVG and then walks the
 * group tree twice. PreprocessGroup runs first: it places orthophoto images at once, each in its
 * own committed transaction, counts elements for the progress meter, and creates layers and text
 * styles, recording them in two dictionaries keyed by the group's layer and text style names.
 * ProcessGroup then reads those dictionaries and, inside one shared transaction on model space,
 * adds polylines, lines, texts, symbol block definitions and block references. Every coordinate is
 * shifted by an origin and scaled by the SVG unit multiplier. Parcel numbers are stored as Int64
 * Xrecords named "parcel" (readable with GetExtensionDict), and placed images are listed in
 * aOutTextures.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using acad_bimtools.Common.Generator;
using acad_bimtools.Cadastre.Objects;
using acad_bimtools.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using BIMTech_Common_CS;
using Autodesk.AutoCAD.DatabaseServices;
using System.Globalization;
using System.Threading.Tasks;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Circle = Autodesk.AutoCAD.DatabaseServices.Circle;
using Line = Autodesk.AutoCAD.DatabaseServices.Line;
using Exception = System.Exception;

namespace acad_bimtools.Cadastre
{
    /// <summary>
    /// Generate must run before ShowMessage, because ShowMessage only zooms and reports when the
    /// isGenerated flag left by Generate is true; fileArgs and styleManager are members inherited
    /// from BaseGenerator.
    /// </summary>
    public class MapGenerator : BaseGenerator
    {
        /// <summary>
        /// If svg is generated from vefka, SVG has different name, so we need to change path
        /// </summary>
        public string SvgFromVfkFile { get; set; }

        /// <summary>
        /// Map files before transpose
        /// </summary>
        public List<TextureImageInfo> aOutTextures { get; set; }
        /// <summary>
        /// Starts true and becomes false only when the SVG cannot be deserialized.
        /// </summary>
        private bool isGenerated = true;

        /// <summary>
        /// The file arguments passed to the base supply DownloadFile, which Generate parses unless
        /// SvgFromVfkFile replaces it.
        /// </summary>
        public MapGenerator(ExtractedFileArg fileArgs) : base(fileArgs)
        {
        }

        /// <summary>
        /// Add the extended data to an Xrecord attached to the extension dictionary of an
        /// object in the drawing. This enables the object to carry around data that you can look
        /// up on a "rainy day". It's a clean and efficient way to store extended data in the
        /// drawing. <br />
        /// Great way to store PARCEL ID as property of the building
        /// </summary>
        /// <param name="tx">open transaction</param>
        /// <param name="name">index for retreiving/changing data in the dictionary</param>
        /// <param name="entId">ObjectId of the drawing to store extended data</param>
        public void AddExtensionDict(Transaction tx, string name, ObjectId entId, long value)
        {
            // Now highlight the entity that we've just added and store some extended data on it
            DBObject acObj = tx.GetObject(entId, OpenMode.ForRead);
            // The object is opened read-only, so it is raised to write only while the missing
            // extension dictionary is created, then lowered back to read.
            if (acObj.ExtensionDictionary == ObjectId.Null)
            {
                acObj.UpgradeOpen();
                acObj.CreateExtensionDictionary();
                acObj.DowngradeOpen();
            }

            // Now retrieve this entity's extension dictionary
            DBDictionary extensionDictionary =
              tx.GetObject(acObj.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;

            // If the extended data doesn't exist, we'll go ahead and create it
            if (!extensionDictionary.Contains(name))
            {
                // Create the new object (Xrecord) to hold our data
                using (Xrecord xRec = new Xrecord())
                {
                    // The dictionary is raised to write only when the entry is new; an existing
                    // entry of the same name is left as it was, so a second call with a different
                    // value keeps the first value.
                    extensionDictionary.UpgradeOpen();

                    // Assign the data we want to store to the Data property of the
                    // Xrecord. This is simply a ResultBuffer that takes a sequence
                    // of Type/Value pairs. You need to be extra careful about passing
                    // in the correct values else AutoCAD can hang in a very unresponsive
                    // way.
                    using (ResultBuffer rb = new ResultBuffer())
                    {
                        // Exactly one Int64 value is stored, so GetExtensionDict must be called
                        // with DxfCode.Int64 to read it back.
                        rb.Add(new TypedValue((int)DxfCode.Int64, value));
                        // The result buffer only lives for this block, so it is handed to the
                        // Xrecord before the Xrecord is put in the dictionary and registered with
                        // the transaction.
                        xRec.Data = rb;

                        // Add the Xrecord to the extension dictionary
                        extensionDictionary.SetAt(name, xRec);

                        // Let the transaction know about the new object
                        tx.AddNewlyCreatedDBObject(xRec, true);
                    }
                }
            }
        }

        /// <summary>
        /// Retreives the attached extended data from an object in the drawing
        /// </summary>
        /// <param name="name">dictionary entry name</param>
        /// <param name="entId">ObjectId of the drawing to store extended data</param>
        /// <returns></returns>
        public object GetExtensionDict(Document doc, string name, ObjectId entId, DxfCode dxfCode)
        {
            // Stays null when the object has no extension dictionary, has no entry of that name,
            // or the entry holds no value of the requested type code.
            object result = null;
            // The method locks the document and opens its own transaction, so it needs no caller
            // transaction; it only reads, and the transaction ends without a commit.
            using (doc.LockDocument())
            {
                using (Transaction tx = doc.Database.TransactionManager.StartTransaction())
                {
                    // Retrieve the dictionary attached to the line
                    DBObject acObj = tx.GetObject(entId, OpenMode.ForRead);
                    // Objects never tagged by AddExtensionDict usually have no extension
                    // dictionary at all, which yields null.
                    if (acObj.ExtensionDictionary != ObjectId.Null)
                    {
                        DBDictionary extensionDictionary =
                          tx.GetObject(acObj.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;

                        // If the data exists, we'll retreive and display it
                        if (extensionDictionary.Contains(name))
                        {
                            // Get the Xrecord which holds our data
                            ObjectId recordId = extensionDictionary.GetAt(name);
                            Xrecord xRecord = tx.GetObject(recordId, OpenMode.ForRead) as Xrecord;

                            // Extract the data using the enumerator
                            foreach (TypedValue tV in xRecord.Data)
                            {
                                // The first value with a matching type code wins; for a record
                                // written by AddExtensionDict with DxfCode.Int64 this is the
                                // stored parcel number, boxed as a long.
                                if (tV.TypeCode == (short)dxfCode)
                                {
                                    result = tV.Value;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Parses the SVG, prepares layers, styles and images in a first pass, then adds all vector
        /// content in one transaction that is committed once at the end.
        /// </summary>
        public override void Generate(Document targetDoc, ProgressMeter pm = null, Point2D transformPoint = default(Point2D))
        {            
            // Reset on each run so the list holds only images placed by this run.
            aOutTextures = new List<TextureImageInfo>();
            var settings = Properties.Settings.Default;

            // When set, this path replaces the download path before parsing.
            if (SvgFromVfkFile != null) fileArgs.DownloadFile = SvgFromVfkFile;
            Svg svg = XmlParser.DeserializeElement<Svg>(fileArgs.DownloadFile);

            // A file that cannot be parsed ends the run with the flag cleared, so ShowMessage
            // neither zooms nor reports.
            if (svg == null)
            {
                isGenerated = false;
                return;
            }

            if (targetDoc != null)
            {
                // Units is the factor from SVG units to drawing units; zero is treated as 1, and
                // PreprocessGroup suffixes text style names with "_mm" for 1000 and "_m" for 1.
                double multiply = svg.Units;
                if (multiply == 0) multiply = 1;
                Point svgOrigin = svg.GetOrigin();

                // Transpose cadastre parcels
                // parcel, X a Y #: -743214.51 -1095630.115 #: -743678.51 -1096050.115
                if (svgOrigin.X != -transformPoint.X && svgOrigin.Y != -transformPoint.Y)
                {
                    // Subtracting transformPoint from the origin moves every drawn point by
                    // +transformPoint: with origin (100, 200) and transformPoint (10, 20) the
                    // origin becomes (90, 180), so a point at (100, 200) lands at (10, 20) times
                    // the multiplier. The shift is skipped when either origin coordinate equals
                    // the negated transformPoint coordinate.
                    svgOrigin.X = svgOrigin.X - transformPoint.X;
                    svgOrigin.Y = svgOrigin.Y - transformPoint.Y;
                }

                // Filled by PreprocessGroup and read by ProcessGroup: layer name to (layer id,
                // color), and style name to text style id.
                Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions = new Dictionary<string, KeyValuePair<ObjectId, Color>>();
                Dictionary<string, ObjectId> textStyleDefinitions = new Dictionary<string, ObjectId>();

                // Summed over every group in the tree during preprocessing and used only as the
                // progress meter limit.
                int elementCount = 0;
                // Layers, text styles and images are created here, before the main transaction
                // opens, so image placement commits separately from the vector content.
                foreach (var group in svg.Groups)
                {
                    PreprocessGroup(group, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings);
                }

                // The limit is the total of paths, labels, symbols, uses and lines; lines and
                // empty labels are counted but never metered.
                pm?.SetLimit(elementCount);
                pm?.Start(LocalizationManager.GetString("GenProgress"));
                // All vector entities and symbol blocks share this one transaction; an exception
                // that escapes ProcessGroup ends the using blocks before Commit, so none of that
                // content is kept.
                using (Transaction tx = targetDoc.Database.TransactionManager.StartTransaction())
                using (BlockTable bt = (BlockTable)tx.GetObject(targetDoc.Database.BlockTableId, OpenMode.ForRead))
                using (var modelSpace = (BlockTableRecord)bt[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForWrite))
                {
                    foreach (var group in svg.Groups)
                    {
                        // elementCount is passed by reference but ProcessGroup does not change it.
                        ProcessGroup(group, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings, modelSpace, tx, bt, pm);
                    }

                    // A single commit after every top-level group has been processed.
                    tx.Commit();
                }
            }
            // Also reached when targetDoc is null, in which case nothing was drawn.
            isGenerated = true;

        }
    
        /// <summary>
        /// Recursively adds one group's content to model space: child groups first, then paths,
        /// lines, labels, symbol definitions and symbol uses, all on the layer registered for the
        /// group's name.
        /// </summary>
        private void ProcessGroup(Group group, Point svgOrigin, double multiply, Document targetDoc, ref int elementCount, Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions, Dictionary<string, ObjectId> textStyleDefinitions, Properties.Settings settings, BlockTableRecord modelSpace, Transaction tx, BlockTable bt, ProgressMeter pm)
        {
            // Only entities of these two layers get the parcel number stored on them.
            bool copyParcelIdIntoBuildingDataDict = group.Layer == "BT_text_parcel" || group.Layer == "BT_hranice_parcel";
            // A group without a layer name draws on the current layer with no color.
            ObjectId layerId = targetDoc.Database.Clayer;
            Color clr = null;
            if (!string.IsNullOrEmpty(group.Layer))
            {
                // The lookup throws KeyNotFoundException for a name PreprocessGroup did not
                // register; a child's inherited name is its parent's, which preprocessing already
                // registered.
                layerId = layerDefinitions[group.Layer].Key;
                clr = layerDefinitions[group.Layer].Value;
            }

            ObjectId styleId = ObjectId.Null;
            if (!string.IsNullOrEmpty(group.TextStyle))
            {
                // Keyed by the unsuffixed style name, as registered in PreprocessGroup.
                styleId = textStyleDefinitions[group.TextStyle];
            }

            // Process child groups recursively
            foreach (var childGroup in group.Groups)
            {
                // Inherit the layer of the child from the parent group
                if (childGroup.Layer == null) childGroup.Layer = group.Layer;
                // Children are drawn before this group's own paths, so their entities are appended
                // to model space first.
                ProcessGroup(childGroup, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings, modelSpace, tx, bt, pm);
            }

            foreach (var path in group.Paths)
            {
                // Each subpath becomes its own polyline; a path with no subpaths adds nothing but
                // still advances the meter.
                var subpaths = path.GetSubPaths().ToList();
                if (subpaths.Count > 0)
                {
                    foreach (var sp in subpaths)
                    {
                        CreateAndAddPolyline(group, sp, clr, svgOrigin, multiply, layerId, modelSpace, tx, targetDoc, copyParcelIdIntoBuildingDataDict);
                    }
                }

                pm?.MeterProgress();
            }

            foreach (var line in group.Lines)
            {
                // Group lines are drawn with the group's origin shift and multiplier, unlike
                // symbol lines, which keep block coordinates.
                using (var lineEntity = GetLine(line, svgOrigin, multiply, layerId))
                {
                    modelSpace.AppendEntity(lineEntity);
                    tx.AddNewlyCreatedDBObject(lineEntity, true);
                }
            }

            // A label whose Id is not a number is drawn without a parcel number. Any other
            // exception in a label stops the remaining labels of this group only; symbols and uses
            // below still run.
            try
            {
                foreach (var label in group.Labels)
                {
                    // Empty labels are skipped and do not advance the meter.
                    if (!string.IsNullOrEmpty(label.Text))
                    {
                        var textDb = targetDoc.Database;
                        using (DBText txt = new DBText())
                        {
                            // Defaults are taken from the database first, so the style, height and
                            // layer set below override them.
                            txt.SetDatabaseDefaults(textDb);
                            txt.TextString = label.Text;
                            if (styleId != ObjectId.Null)
                            {
                                txt.TextStyleId = styleId;
                            }

                            // Height follows the unit multiplier: a font size of 2.5 with
                            // multiplier 1000 gives 2500.
                            txt.Height = label.FontSize * multiply;
                            txt.WidthFactor = settings.WidthFactor;
                            txt.LayerId = layerId;
                            txt.Position = new Autodesk.AutoCAD.Geometry.Point3d((label.X - svgOrigin.X) * multiply, (label.Y - svgOrigin.Y) * multiply, 0);
                            // For every justification except BaseLeft the text is placed by its
                            // alignment point, so the same transformed point is written there too.
                            txt.Justify = GetAttachmentPoint(label);
                            if (!(txt.IsDefaultAlignment == true))
                            {
                                txt.AlignmentPoint = new Autodesk.AutoCAD.Geometry.Point3d((label.X - svgOrigin.X) * multiply, (label.Y - svgOrigin.Y) * multiply, 0);
                            }
                            // The rotation comes from the label itself.
                            txt.Rotation = label.GetRotation();

                            // Recomputes the text geometry from the alignment point and
                            // justification before the text is added.
                            txt.AdjustAlignment(textDb);
                            var textEntId = modelSpace.AppendEntity(txt);
                            tx.AddNewlyCreatedDBObject(txt, true);

                            // The parcel number is parsed with the invariant culture, so an Id
                            // like "1234" becomes 1234 whatever the system locale.
                            if (copyParcelIdIntoBuildingDataDict && Int64.TryParse(label.Id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parcelId))
                            {
                                AddExtensionDict(tx, "parcel", textEntId, parcelId);
                            }
                                

                            pm?.MeterProgress();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
            }

            // Block definitions are built with a zero origin and scale 1, so symbol geometry keeps
            // its own coordinates; the multiplier is applied later as the block reference scale.
            Point symOrigin = new Point() { X = 0.0, Y = 0.0 };
            double symbolMultiply = 1;

            foreach (var symbol in group.Symbols)
            {
                ObjectId symbolId = ObjectId.Null;
                // A block of the same name is reused as it is, so a symbol repeated across groups
                // or left by an earlier import keeps its first geometry and description.
                if (bt.Has(symbol.Id))
                {
                    symbolId = bt[symbol.Id];
                }
                else
                {
                    using (BlockTableRecord btr = new BlockTableRecord())
                    {
                        btr.Name = symbol.Id;
                        // The symbol description is stored as the block comment.
                        btr.Comments = symbol.Description;
                        btr.Units = UnitsValue.Undefined;

                        // The block table was opened read-only by Generate, so it is raised to
                        // write before the first new block is added.
                        if (!bt.IsWriteEnabled) bt.UpgradeOpen();
                        bt.Add(btr);
                        tx.AddNewlyCreatedDBObject(btr, true);

                        if (symbol.Paths != null)
                        {
                            foreach (var path in symbol.Paths)
                            {
                                // SYMBOL - MICRO POLYLINE
                                var subpaths = path.GetSubPaths().ToList();
                                if (subpaths.Count > 0)
                                {
                                    foreach (var sp in subpaths)
                                    {
                                        // Subpaths are added as separate polylines inside the
                                        // block definition rather than model space.
                                        CreateAndAddPolyline(group, sp, clr, symOrigin, symbolMultiply, layerId, btr, tx, targetDoc);
                                    }
                                }
                                // SYMBOL - MAIN POLYLINE
                                CreateAndAddPolyline(group, path, clr, symOrigin, symbolMultiply, layerId, btr, tx, targetDoc);
                            }
                        }

                        if (symbol.Circles != null)
                        {
                            foreach (var circle in symbol.Circles)
                            {
                                // The circle centre goes through the same point transform, here
                                // with zero origin and scale 1.
                                using (var circleEntity = GetCircle(circle, symOrigin, symbolMultiply, layerId))
                                {
                                    btr.AppendEntity(circleEntity);
                                    tx.AddNewlyCreatedDBObject(circleEntity, true);
                                }
                            }
                        }

                        if (symbol.Lines != null)
                        {
                            foreach (var line in symbol.Lines)
                            {
                                using (var lineEntity = GetLine(line, symOrigin, symbolMultiply, layerId))
                                {
                                    btr.AppendEntity(lineEntity);
                                    tx.AddNewlyCreatedDBObject(lineEntity, true);
                                }
                            }
                        }
                    }

                }
                // One meter step per symbol, whether its block was created or reused.
                pm?.MeterProgress();
            }

            foreach (var use in group.Uses)
            {
                // A use whose symbol block does not exist is skipped but still metered.
                if (bt.Has(use.GetSymbolId()))
                {
                    // The insertion point is shifted and scaled like other geometry, and the block
                    // is scaled by the multiplier in X and Y only, since its contents were built
                    // at scale 1.
                    using (var blockRef = new BlockReference(GetTransformedPoint3d(use.GetPosition(), svgOrigin, multiply), bt[use.GetSymbolId()]))
                    {
                        blockRef.LayerId = layerId;
                        blockRef.Rotation = use.GetRotation();
                        blockRef.ScaleFactors = new Scale3d(multiply, multiply, 1.0);

                        modelSpace.AppendEntity(blockRef);
                        tx.AddNewlyCreatedDBObject(blockRef, true);
                    }
                }


                pm?.MeterProgress();
            }
        }
    
        /// <summary>
        /// Prepares one group and its children before the main transaction: places existing images,
        /// adds to the element count, and registers layers and text styles for ProcessGroup.
        /// </summary>
        private void PreprocessGroup(Group group, Point svgOrigin, double multiply, Document targetDoc, ref int elementCount, 
            Dictionary<string, KeyValuePair<ObjectId, Color>> layerDefinitions, Dictionary<string, ObjectId> textStyleDefinitions, Properties.Settings settings)
        {
            // Children are prepared before their parent, so a child's images are placed and its
            // layer registered first.
            foreach (var childGroup in group.Groups)
            {
                PreprocessGroup(childGroup, svgOrigin, multiply, targetDoc, ref elementCount, layerDefinitions, textStyleDefinitions, settings);
            }

            if (group.Images.Count > 0)
            {
                foreach (var image in group.Images)
                {
                    // Images whose source file does not exist are skipped without a message.
                    if (image.ImageFilePathExists)
                    {
                        // PlaceImage commits its own transaction, so each placed image stays in
                        // the drawing even if the later main transaction is not committed.
                        if(!PlaceImage(image, group, svgOrigin, multiply, targetDoc))
                        {
                            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\nCannot insert orthomap image!");
                        }                        
                    }
                }
            }

            // The sum feeds the progress meter limit set in Generate.
            elementCount += group.Paths.Count;
            elementCount += group.Labels.Count;
            elementCount += group.Symbols.Count;
            elementCount += group.Uses.Count;
            elementCount += group.Lines.Count;

            ObjectId layerId = ObjectId.Null;
            Color lineColor = null;
            // A layer is created only when the group has both a name and a color.
            if (!string.IsNullOrEmpty(group.Layer) && !string.IsNullOrEmpty(group.Color))
            {
                // The color is three comma-separated decimal bytes: "72,12,2" gives RGB 72, 12, 2;
                // a value above 255 or a non-number makes Convert.ToByte throw.
                string[] str = group.Color.Split(','); // Color="72,12,2",
                lineColor = Color.FromRgb(Convert.ToByte(str[0]), Convert.ToByte(str[1]), Convert.ToByte(str[2]));
                layerId = CreateLayer(targetDoc, group.Layer, lineColor, (LineWeight)group.LineWeight); 
            }
            else
            {
                // A named group without a color is registered with the current layer and a null
                // color.
                layerId = targetDoc.Database.Clayer;
            }

            // The first group with a given layer name fixes its dictionary entry; later groups of
            // the same name keep that id and color.
            if (!string.IsNullOrEmpty(group.Layer) && !layerDefinitions.ContainsKey(group.Layer))
            {
                layerDefinitions.Add(group.Layer, new KeyValuePair<ObjectId, Color>(layerId, lineColor));
            }

            ObjectId textStyleId = ObjectId.Null;
            if (!string.IsNullOrEmpty(group.TextStyle))
            {
                var styleName = group.TextStyle;
                // With TextStyle "T1" and multiplier 1000 the style is named "T1_mm" with height
                // FontSize times 1000; any multiplier other than 1000 or 1 keeps the plain name.
                if (multiply == 1000) styleName = group.TextStyle + "_mm";
                if (multiply == 1) styleName = group.TextStyle + "_m";
                textStyleId = styleManager.CreateTextStyle(targetDoc, styleName, group.FontSize * multiply, settings.Font, group.IsBold, group.IsItalic, settings.WidthFactor);
            }

            // Keyed by the plain name, first group wins, matching the lookup in ProcessGroup.
            if (!string.IsNullOrEmpty(group.TextStyle) && !textStyleDefinitions.ContainsKey(group.TextStyle))
            {
                textStyleDefinitions.Add(group.TextStyle, textStyleId);
            }
        }

        /// <summary>
        /// True only when both sequences have the same length and each pair of points has exactly
        /// equal X and Y, with no tolerance; two empty sequences count as the same.
        /// </summary>
        private bool AreSame(IEnumerable<Point> pointsSubpath, IEnumerable<Point> points)
        {
            var arraySubpaths = pointsSubpath.ToArray();
            var arrayPoints = points.ToArray();
            if (arraySubpaths.Length == arrayPoints.Length)
            {
                for (int i = 0; i < arraySubpaths.Length; i++)
                {
                    if (arraySubpaths[i].X != arrayPoints[i].X || arraySubpaths[i].Y != arrayPoints[i].Y)
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds one lightweight polyline from a path's segments, adds it to the given block
        /// record, which may be model space or a symbol block, and stores the parcel number when
        /// asked.
        /// </summary>
        private void CreateAndAddPolyline(Group group, Path path, Color clr, Point svgOrigin, double multiply, ObjectId layerId, BlockTableRecord modelSpace, Transaction tx, Document targetDoc, bool hasParcelId = false)
        {
            using (Polyline poly = new Polyline())
            {
                poly.LayerId = layerId;

                // Index of the vertex being added, which is also the count of vertices so far.
                int counter = 0;
                foreach (var segment in path.GetSegments())
                {
                    Point2d coords = GetTransformedPoint2d(segment.Coords, svgOrigin, multiply);
                    poly.AddVertexAt(counter, coords, 0, 0, 0);
                    // An arc's bulge belongs to the vertex where the arc starts, so it is set on
                    // the previous vertex; for segments (0,0) then arc to (10,0), vertex 0 gets
                    // the bulge, and an arc as the first segment gets none.
                    if (segment.IsArc && segment.ArcParams != null)
                    {
                        if (counter > 0)
                        {
                            poly.SetBulgeAt(counter - 1, segment.ArcParams.Bulge);
                        }

                    }
                    counter++;
                }

                // The closed flag comes from the path, so a closed outline also gets the segment
                // back to its first vertex.
                poly.Closed = path.Closed;

                var entId = modelSpace.AppendEntity(poly);
                tx.AddNewlyCreatedDBObject(poly, true);

                // The path Id is parsed as Int64; a non-numeric Id throws out of ProcessGroup's
                // path loop, which is not caught there, so the main transaction is not committed.
                if (hasParcelId && path.Id != null)
                {
                    AddExtensionDict(tx, "parcel", entId, Int64.Parse(path.Id, CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// The center is shifted and scaled; the radius is taken directly from the SVG circle.
        /// </summary>
        private Circle GetCircle(Objects.Circle circle, Point svgOrigin, double multiply, ObjectId layerId)
        {
            var cir = new Circle
            {
                Center = GetTransformedPoint3d(circle.GetCenter(), svgOrigin, multiply),
                Radius = circle.R,
                Normal = new Vector3d(0, 0, 1)
            };

            cir.LayerId = layerId;

            return cir;
        }

        /// <summary>
        /// Both end points go through the same shift and scale as every other entity.
        /// </summary>
        private Line GetLine(Objects.Line line, Point svgOrigin, double multiply, ObjectId layerId)
        {
            var lin = new Line();
            lin.StartPoint = GetTransformedPoint3d(line.GetPoint1(), svgOrigin, multiply);
            lin.EndPoint = GetTransformedPoint3d(line.GetPoint2(), svgOrigin, multiply);
            lin.LayerId = layerId;

            return lin;
        }

        /// <summary>
        /// Reads the stroke color from a CSS-like style string such as "fill:none;stroke:#FF8000",
        /// which gives RGB 255, 128, 0; the first part whose property is "stroke" (not
        /// "stroke-width") is the one used.
        /// </summary>
        private Color GetColorFromStyle(string style)
        {
            try
            {
                var styles = style.Split(';');
                foreach (var st in styles)
                {
                    if (st.Split(':')[0].Trim().Equals("stroke", StringComparison.OrdinalIgnoreCase))
                    {
                        // The text after the first colon is the value; a part without a colon
                        // throws, and the catch below turns that into null.
                        string hexColor = st.Split(':')[1].Trim();
                        if (hexColor.StartsWith("#"))
                        {
                            int r = int.Parse(hexColor.Substring(1, 2), NumberStyles.HexNumber);
                            int g = int.Parse(hexColor.Substring(3, 2), NumberStyles.HexNumber);
                            int b = int.Parse(hexColor.Substring(5, 2), NumberStyles.HexNumber);

                            if (r == 0 && g == 0 && b == 0)
                            {
                                // Pure black returns null, the same as the named color "black"
                                // below.
                                return null;
                            }

                            return Color.FromRgb((byte)r, (byte)g, (byte)b);
                        }

                        // A value without "#" is treated as a color name.
                        return NamedColorToColor(hexColor);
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
        /// Maps a color name, in any case, to RGB; "black" gives null and any unknown name gives
        /// RGB 0, 0, 0, which is not null.
        /// </summary>
        private Color NamedColorToColor(string colorName)
        {
            Color clr = new Color();

            // Lower-casing lets "Red", "RED" and "red" all match.
            switch (colorName.ToLower())
            {
                case "red":
                    clr = Color.FromRgb((byte)255, (byte)0, (byte)0);
                    break;
                case "green":
                    clr = Color.FromRgb((byte)0, (byte)128, (byte)0);
                    break;
                case "blue":
                    clr = Color.FromRgb((byte)0, (byte)0, (byte)255);
                    break;
                // Returns at once, skipping the assignment and return at the end.
                case "black":
                    return null;
                case "white":
                    clr = Color.FromRgb((byte)255, (byte)255, (byte)255);
                    break;
                case "yellow":
                    clr = Color.FromRgb((byte)255, (byte)255, (byte)0);
                    break;
                case "cyan":
                case "aqua":
                    clr = Color.FromRgb((byte)0, (byte)255, (byte)255);
                    break;
                case "magenta":
                case "fuchsia":
                    clr = Color.FromRgb((byte)255, (byte)0, (byte)255);
                    break;
                case "silver":
                    clr = Color.FromRgb((byte)192, (byte)192, (byte)192);
                    break;
                case "gray":
                case "grey":
                    clr = Color.FromRgb((byte)128, (byte)128, (byte)128);
                    break;
                case "maroon":
                    clr = Color.FromRgb((byte)128, (byte)0, (byte)0);
                    break;
                case "olive":
                    clr = Color.FromRgb((byte)128, (byte)128, (byte)0);
                    break;
                case "purple":
                    clr = Color.FromRgb((byte)128, (byte)0, (byte)128);
                    break;
                case "lime":
                    clr = Color.FromRgb((byte)0, (byte)255, (byte)0);
                    break;
                case "navy":
                    clr = Color.FromRgb((byte)0, (byte)0, (byte)128);
                    break;
                case "teal":
                    clr = Color.FromRgb((byte)0, (byte)128, (byte)128);
                    break;
                case "orange":
                    clr = Color.FromRgb((byte)255, (byte)165, (byte)0);
                    break;
                // Unknown names fall back to black as a real color, not to null.
                default:
                    clr = Color.FromRgb((byte)0, (byte)0, (byte)0);
                    break;
            }

            return clr;
        }

        /// <summary>
        /// Shifts then scales: point (105, 210), origin (100, 200) and multiplier 1000 give (5000,
        /// 10000).
        /// </summary>
        private Point2d GetTransformedPoint2d(Point pCoord, Point svgOrigin, double multiply)
        {
            double x = (pCoord.X - svgOrigin.X) * multiply;
            double y = (pCoord.Y - svgOrigin.Y) * multiply;
            return new Point2d(x, y);
        }

        /// <summary>
        /// Same shift and scale as the 2D version, with Z fixed at 0.
        /// </summary>
        private Point3d GetTransformedPoint3d(Point pCoord, Point svgOrigin, double multiply)
        {
            double x = (pCoord.X - svgOrigin.X) * multiply;
            double y = (pCoord.Y - svgOrigin.Y) * multiply;
            return new Point3d(x, y, 0);
        }

        /// <summary>
        /// Yields for one millisecond, then queues a zoom to extents without activating the
        /// document; any exception from the command is ignored.
        /// </summary>
        private async Task DeferredShowMessage(Document curDoc)
        {
            try
            {
                await Task.Delay(1);
                curDoc.SendStringToExecute("._zoom _e ", false, false, false);
            }
            catch (Exception _)
            {
            }
        }

        /// <summary>
        /// Queues zoom extents in the target document, which is activated first, and prints the
        /// finished message, but only when Generate did not fail to parse the SVG.
        /// </summary>
        public override void ShowMessage(Document targetDoc)
        {
            if (isGenerated)
            {
                targetDoc.SendStringToExecute("._zoom _e ", true, false, false);
                targetDoc.Editor.WriteMessage("\n" + BIMTech_Common_CS.LocalizationManager.GetString("MsgCadastreDone") + "\n");
            }        
        }

        /// <summary>
        /// Joins the horizontal and vertical anchor names and maps them to a text justification:
        /// "middle" plus "hanging" gives "middlehanging", which is TopCenter; any other
        /// combination, including different letter case, gives BaseLeft.
        /// </summary>
        private AttachmentPoint GetAttachmentPoint(Label label)
        {
            switch (label.HorizontalAnchor + label.VerticalAnchor)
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
        /// Copies the image file beside the drawing, or into the Documents folder if that fails,
        /// creates or reuses an image definition keyed by file name, inserts a transformed raster
        /// image into model space and records its footprint in aOutTextures; returns false when the
        /// image was not placed.
        /// </summary>
        protected bool PlaceImage(SvgImage image, Group group, Point origin, double multiply, Document targetDoc)
        {
            var fileName = image.ImageFile;
            var filePath = image.ImageFilePath;
            // The default copy target is the folder of the drawing file.
            var pathToCopy = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(targetDoc.Name), fileName);
            // File names that would resolve outside the folder, such as "..\x.png" or an absolute
            // path, are refused and the image is not placed.
            if (!IsInsideFolder(System.IO.Path.GetDirectoryName(targetDoc.Name), fileName))
            {
                return false;
            }

            // Copy file next to the drawing, in order for DWG to refer to it relatively, so drawing would be portable
            try
            {
                // An existing file of the same name is overwritten, and the definition then points
                // at the relative ".\name" so the drawing can be moved together with its images.
                System.IO.File.Copy(image.ImageFilePath, pathToCopy, true);
                filePath = ".\\" + fileName;
            }
            catch
            {
                // When the first copy throws, the file goes to the user's Documents folder and the
                // definition stores that absolute path.
                var docPath = Environment.SpecialFolder.Personal;
                var path = Environment.GetFolderPath(docPath);
                var filePathInDocsFolder = System.IO.Path.Combine(path, fileName);
                pathToCopy = System.IO.Path.Combine(path, fileName);
                if (!IsInsideFolder(path, fileName))
                {
                    return false;
                }
                try
                {
                    System.IO.File.Copy(image.ImageFilePath, pathToCopy, true);
                    filePath = pathToCopy;
                    targetDoc.Editor.WriteMessage($"\nWARNING: Orthoimage stored in temporary location as the drawing is not saved yet.\n→ {pathToCopy}");
                }
                catch (Exception e)
                {
                    // Both copies failed, so the user is alerted and nothing is added.
                    Application.ShowAlertDialog($"Failure while copying orthoimage to {path}:\n{e.Message}");
                    return false;
                }
            }
            // Group and image transforms are combined by adding translations and rotations and
            // multiplying scales per axis; a missing translation counts as (0, 0) and a missing
            // scale as (1, 1).
            var groupTranslate = group.GetTranslation() ?? new Point(0, 0);
            var imageTranslate = image.GetTranslation() ?? new Point(0, 0);
            var totalTranslate = new Point(groupTranslate.X + imageTranslate.X, groupTranslate.Y + imageTranslate.Y);

            // Group rotation 0.1 plus image rotation 0.2 gives 0.3, which is applied negated
            // below.
            var totalRotation = group.GetRotation() + image.GetRotation();
            var groupScale = group.GetScale() ?? new Point(1, 1);
            var imageScale = image.GetScale() ?? new Point(1, 1);

            var totalScaleX = groupScale.X * imageScale.X;
            var totalScaleY = groupScale.Y * imageScale.Y;

            // The image goes into the database of the active document, not necessarily targetDoc.
            // The database belongs to the open document, so it is not disposed here.
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                RasterImageDef imgDef;

                // Check if we must add a new definition
                bool addDef = false;

                // The image dictionary is created on the first image added to the drawing.
                ObjectId imageDictId = RasterImageDef.GetImageDictionary(db);

                // If the dictionary does not exist, create it
                if (imageDictId.IsNull) imageDictId = RasterImageDef.CreateImageDictionary(db);

                // The image dictionary exists, so open it read
                DBDictionary imageDict =
                    tx.GetObject(imageDictId, OpenMode.ForRead)
                    as DBDictionary;

                ObjectId imageDefId;

                try
                {
                    // Check if the image is in the Named Objects Dictionary
                    // If the image is already attached to the drawing
                    // The same Image Definition can be used
                    if (imageDict.Contains(fileName))
                    {
                        imageDefId = imageDict.GetAt(fileName);
                        // Open as not-read to be used afterwards
                        imgDef = tx.GetObject(imageDefId, OpenMode.ForWrite) as RasterImageDef;
                    }
                    else
                    {
                        RasterImageDef ird = new RasterImageDef();
                        try
                        {
                            // If the relative path is rejected, the full path of the copied file
                            // is used instead.
                            ird.SourceFileName = filePath;
                        }
                        catch
                        {
                            ird.SourceFileName = pathToCopy;
                        }
                        

                        try
                        {
                            // A file that cannot be loaded ends with false before Commit; the new
                            // definition, not yet in the database, is disposed.
                            ird.Load();
                        }
                        catch
                        {
                            ird.Dispose();
                            return false;
                        }

                        // Add it to the dictionary
                        imageDict.UpgradeOpen();
                        // The definition is stored under the file name, which the Contains check
                        // above looks up for later images.
                        imageDefId = imageDict.SetAt(fileName, ird);
                        tx.AddNewlyCreatedDBObject(ird, true);

                        imgDef = ird;

                        addDef = true;
                    }

                    using (BlockTable bt =
                        tx.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable)
                    using (BlockTableRecord btr =
                        tx.GetObject(
                            bt[BlockTableRecord.ModelSpace],
                            OpenMode.ForWrite)
                        as BlockTableRecord)
                    using (RasterImage imgEnt = new RasterImage())
                    {
                        // Default value for ImageTransparency is false, but it's cool to have it in transparent reflex

                        imgEnt.ImageTransparency = true;
                        // Width and height are read after the definition id is set, as the image
                        // size they describe comes from that definition.
                        imgEnt.ImageDefId = imageDefId;

                        double widthr = imgEnt.ImageWidth;
                        double heightr = imgEnt.ImageHeight;

                        // The orientation vectors make the image span width by height units from
                        // the image's own X and Y, before any transform.
                        var uvecr = new Vector3d(widthr, 0, 0);
                        var vvecr = new Vector3d(0, heightr, 0);
                        // The image's X and Y are used unscaled here; the scaling transform below
                        // multiplies them together with the size.
                        var imageOrigin = new Point3d(image.X, image.Y, 0);

                        var newOrientationr = new CoordinateSystem3d(imageOrigin, uvecr, vvecr);

                        imgEnt.Orientation = newOrientationr;

                        try
                        {
                            // Order matters: rotate about the world origin by the negated
                            // rotation, scale uniformly by the X scale times the multiplier (0.5
                            // and 1000 give 500), move by the scaled combined translation, then
                            // move by the scaled negative origin; the Y scale is not applied to
                            // the entity.
                            imgEnt.TransformBy(Matrix3d.Rotation(-totalRotation, Vector3d.ZAxis, new Point3d()));
                            imgEnt.TransformBy(Matrix3d.Scaling(totalScaleX * multiply, new Point3d()));
                            imgEnt.TransformBy(Matrix3d.Displacement(new Vector3d(totalTranslate.X * multiply, totalTranslate.Y * multiply, 0)));
                            imgEnt.TransformBy(Matrix3d.Displacement(new Vector3d(-origin.X * multiply, -origin.Y * multiply, 0)));
                        }
                        catch (Exception ex)
                        {
                            // A failed transform is reported, and the image is still added as it
                            // stands.
                            targetDoc.Editor.WriteMessage(LocalizationManager.GetString("ErrDuringGen") + ":\n" + ex.Message + "\nStack:" + ex.StackTrace + "\nToString:" + ex.ToString() + "\n");
                        }

                        // Now we add it to the database
                        // There's no point trying assigning a layer ID to the raster image
                        // as at this stage it's not been added yet
                        btr.AppendEntity(imgEnt);
                        tx.AddNewlyCreatedDBObject(imgEnt, true);

                        try
                        {
                            // Be sure reactors are enabled
                            RasterImage.EnableReactors(true);
                        }
                        catch
                        {
                        }

                        // The definition is tied to the entity after both are in the database;
                        // only a definition created here has its wrapper disposed afterwards.
                        imgEnt.AssociateRasterDef(imgDef);
                        // If we added the definition, dispose of it
                        if (addDef) imgDef.Dispose();

                        // Calculate dimensions in meters by applying scaling
                        double totalWidth = widthr * totalScaleX * multiply;
                        // The height is made negative, so halfHeight is negative too and the
                        // reported bottom-left Y lies above the translation point: height 100 with
                        // scale 1 and multiplier 1 gives -100, half -50, and Y plus 50.
                        double totalHeight = -heightr * totalScaleY * multiply;

                        double halfWidth = totalWidth/2;
                        double halfHeight = totalHeight/2;

                        // Calculate bottom-left point in world coordinates without rotation
                        Point3d BLTransposed = new Point3d((totalTranslate.X - origin.X), (totalTranslate.Y - origin.Y), 0);
                        Point3d bottomLeft = new Point3d(BLTransposed.X - halfWidth, BLTransposed.Y - halfHeight, BLTransposed.Z);

                        TextureImageInfo aOut = 
                            new TextureImageInfo() 
                            { 
                                TexturePath = image.ImageFile, 
                                BLXmeters = bottomLeft.X, 
                                BLYmeters = bottomLeft.Y, 
                                Widthmeters = totalWidth, 
                                Heightmeters = totalHeight, 
                                RotationAngleRad = totalRotation 
                            };
                        
                        // Recorded only for images that reached this point, in placement order.
                        aOutTextures.Add(aOut);
                    }
                }
                finally
                {
                    // Dispose of the dictionary object
                    if (imageDict != null)
                        imageDict.Dispose();
                }

                // Commit the changes and dispose of the transaction
                tx.Commit();
            }

            
            // Reached only after the image and any new definition were committed.
            return true;
        }

        /// <summary>
        /// True when fileName combined with folder stays within folder: folder "C:\d" with
        /// "..\x.png" resolves to "C:\x.png", which does not start with "C:\d\", so it is refused.
        /// </summary>
        private static bool IsInsideFolder(string folder, string fileName)
        {
            // An empty folder means the current working directory.
            var baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, fileName));
            // The trailing separator stops a sibling folder like "C:\dx" from passing the prefix
            // test for "C:\d".
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += System.IO.Path.DirectorySeparatorChar;
            }
            // The prefix test ignores letter case, as Windows paths do.
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rotates a point counterclockwise about a center in the XY plane and keeps its Z; (1, 0)
        /// about the origin by pi/2 gives (0, 1).
        /// </summary>
        private Point3d RotatePoint(Point3d point, Point3d center, double angle)
        {
            // Calculate rotation
            double cosTheta = Math.Cos(angle);
            double sinTheta = Math.Sin(angle);
            // The point is taken relative to the center, rotated with the standard 2D rotation
            // matrix, and moved back by adding the center.
            double x = (point.X - center.X) * cosTheta - (point.Y - center.Y) * sinTheta;
            double y = (point.X - center.X) * sinTheta + (point.Y - center.Y) * cosTheta;
            // Make new point from rotation
            double xNew = center.X + x;
            double yNew = center.Y + y;
            return new Point3d(xNew, yNew, point.Z);
        }

    }
}
