// Stand-in for more of the CAD host's drawing API (Autodesk.AutoCAD.DatabaseServices, GraphicsInterface): hatches,
// raster images, tables and table styles, polyface meshes and materials. They keep what the code sets and describe
// themselves for the runner's LIST command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum HatchPatternType { UserDefined, PreDefined, CustomDefined }
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Outermost = 16 }

    public class Hatch : Entity
    {
        readonly List<List<Point3d>> loops = new List<List<Point3d>>();
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Elevation { get; set; }
        public double PatternScale { get; set; } = 1;
        public string PatternName { get; private set; }
        public HatchPatternType PatternType { get; private set; }
        public bool Associative { get; set; }
        public int NumberOfLoops => loops.Count;
        /// <summary>A custom pattern must be defined (*NAME) in the file NAME.pat in a folder of the support path.</summary>
        public void SetHatchPattern(HatchPatternType type, string name)
        {
            if (type == HatchPatternType.CustomDefined)
            {
                var acad = (Interop.AcadApplication)ApplicationServices.Application.AcadApplication;
                var file = acad.Preferences.Files.FindFile(name + ".pat");
                if (file == null || !File.ReadLines(file).Any(l => l.StartsWith("*") && l.Substring(1).Split(',')[0].Trim() == name))
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "hatch pattern " + name);
            }
            PatternType = type; PatternName = name;
        }
        /// <summary>The boundary is copied from the given curves, so the hatch keeps it when they are erased.</summary>
        public void AppendLoop(HatchLoopTypes type, ObjectIdCollection ids)
        {
            var loop = new List<Point3d>();
            foreach (var id in ids) loop.AddRange(((Entity)id.db.objects[id.handle]).KeyPoints());
            loops.Add(loop);
        }
        /// <summary>
        /// This does nothing in the stub; the host computes the hatch's pattern lines here.
        /// </summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }
        public override void TransformBy(Matrix3d m) { foreach (var l in loops) for (int i = 0; i < l.Count; i++) l[i] = l[i].TransformBy(m); }
        internal override IEnumerable<Point3d> KeyPoints() => loops.SelectMany(l => l);
        public override string Describe() => $"pattern {PatternName} scale {PatternScale:0.###} loops {string.Join(" ", loops.Select(l => string.Join(" ", l)))}";
    }

    public class RasterImageDef : DBObject
    {
        public string SourceFileName { get; set; }
        public Vector2d Size { get; private set; }
        public bool IsLoaded { get; private set; }
        public static ObjectId GetImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.objects[db.NamedObjectsDictionaryId.handle];
            return nod.Contains("ACAD_IMAGE_DICT") ? nod.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null;
        }
        public static ObjectId CreateImageDictionary(Database db) =>
            ((DBDictionary)db.objects[db.NamedObjectsDictionaryId.handle]).SetAt("ACAD_IMAGE_DICT", new DBDictionary());
        /// <summary>Reads the image's size in pixels; a relative path is taken from the drawing's folder.</summary>
        public void Load()
        {
            var path = SourceFileName ?? "";
            if (!File.Exists(path)) path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(ApplicationServices.Application.DocumentManager.MdiActiveDocument.Name)), path.Replace('\\', '/'));
            if (!File.Exists(path)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, SourceFileName);
            using (var img = System.Drawing.Image.FromFile(path)) Size = new Vector2d(img.Width, img.Height);
            IsLoaded = true;
        }
    }

    public class RasterImage : Entity
    {
        public bool ImageTransparency { get; set; }
        public ObjectId ImageDefId { get; set; }
        RasterImageDef Def => ImageDefId.IsNull ? null : (RasterImageDef)ImageDefId.db.objects[ImageDefId.handle];
        public double ImageWidth => Def?.Size.X ?? 0;
        public double ImageHeight => Def?.Size.Y ?? 0;
        public CoordinateSystem3d Orientation { get; set; }
        public static void EnableReactors(bool enable) { }
        public void AssociateRasterDef(RasterImageDef def) { ImageDefId = def.ObjectId; }
        public override void TransformBy(Matrix3d m)
        {
            var o = Orientation.Origin;
            Orientation = new CoordinateSystem3d(o.TransformBy(m), (o + Orientation.Xaxis).TransformBy(m) - o.TransformBy(m), (o + Orientation.Yaxis).TransformBy(m) - o.TransformBy(m));
        }
        internal override IEnumerable<Point3d> KeyPoints() => new[] { Orientation.Origin, Orientation.Origin + Orientation.Xaxis + Orientation.Yaxis };
        public override string Describe() => $"image {Def?.SourceFileName} at {Orientation.Origin} size {Orientation.Xaxis.Length:0.###} x {Orientation.Yaxis.Length:0.###}";
    }

    public enum CellAlignment { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    public enum UpdateDirection { SourceToData = 1, DataToSource = 2 }
    public enum UpdateOption { None = 0, ForceFullSourceUpdate = 0x10000 }

    public class TableStyle : DBObject
    {
        public double HorizontalCellMargin { get; set; }
        public double VerticalCellMargin { get; set; }
        public ObjectId PostTableStyleToDatabase(Database db, string name) =>
            ((DBDictionary)db.objects[db.TableStyleDictionaryId.handle]).SetAt(name, this);
    }

    public class Cell
    {
        internal Table table;
        public string TextString { get; set; } = "";
        public CellAlignment Alignment { get; set; } = CellAlignment.TopLeft;
        public ObjectId TextStyleId { get; set; }
        /// <summary>The shown value: a field code is evaluated against the drawing.</summary>
        public string Value => Field.Evaluate(TextString, table.db ?? HostDatabases.Active);
    }

    public class Row
    {
        public double Height { get; set; }
        public double TextHeight { get; set; }
        public bool IsMergeAllEnabled { get; set; }
        public CellAlignment Alignment { get; set; }
    }

    public class Column { public double Width { get; set; } }

    public class CellRange
    {
        readonly Table table;
        internal CellRange(Table table) { this.table = table; }
        public Cell this[int row, int column] => table.cells[row][column];
    }

    public class Table : BlockReference
    {
        internal readonly List<List<Cell>> cells = new List<List<Cell>>();
        public Table() : base(Point3d.Origin, ObjectId.Null) { Cells = new CellRange(this); }
        public ObjectId TableStyle { get; set; }
        public List<Row> Rows { get; } = new List<Row>();
        public List<Column> Columns { get; } = new List<Column>();
        public CellRange Cells { get; }
        public void InsertRows(int row, double height, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Rows.Insert(row, new Row { Height = height });
                cells.Insert(row, Columns.Select(c => new Cell { table = this }).ToList());
            }
        }
        public void InsertColumns(int column, double width, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Columns.Insert(column, new Column { Width = width });
                foreach (var r in cells) r.Insert(column, new Cell { table = this });
            }
        }
        /// <summary>
        /// Both this and GenerateLayout do nothing in the stub, so no data link is read and no
        /// layout is recomputed as the host would do.
        /// </summary>
        public void UpdateDataLink(UpdateDirection direction, UpdateOption option) { }
        public void GenerateLayout() { }
        public override string Describe() => $"table {Rows.Count}x{Columns.Count} at {Position}" +
            string.Concat(cells.Select(r => "\n    | " + string.Join(" | ", r.Select(c => c.Value.Replace("\n", " ").Replace("\r", "")))));
    }

    public class Vertex : Entity { }

    public class PolyFaceMeshVertex : Vertex
    {
        public PolyFaceMeshVertex(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> KeyPoints() => new[] { Position };
    }

    public class FaceRecord : Vertex
    {
        public short[] Indices { get; }
        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3) { Indices = new[] { vertex0, vertex1, vertex2, vertex3 }; }
    }

    public class PolyFaceMesh : Entity, IEnumerable<ObjectId>
    {
        readonly List<ObjectId> items = new List<ObjectId>();
        IEnumerable<T> Items<T>() => items.Where(i => db.objects.ContainsKey(i.handle)).Select(i => db.objects[i.handle]).OfType<T>();
        public ObjectId AppendVertex(PolyFaceMeshVertex vertex) { var id = db.Register(vertex, ObjectId); items.Add(id); return id; }
        public ObjectId AppendFaceRecord(FaceRecord face) { var id = db.Register(face, ObjectId); items.Add(id); return id; }
        internal override void RemoveChild(long h) => items.RemoveAll(i => i.handle == h);
        internal override IEnumerable<DBObject> Children() => Items<DBObject>();
        internal override IEnumerable<Point3d> KeyPoints() => Items<PolyFaceMeshVertex>().Select(v => v.Position);
        public IEnumerator<ObjectId> GetEnumerator() => items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public override string Describe()
        {
            var material = MaterialId.IsNull ? "" : " material " + ((Material)db.objects[MaterialId.handle]).Name;
            return $"{Items<PolyFaceMeshVertex>().Count()} vertices {Items<FaceRecord>().Count()} faces{material} " +
                string.Join(" ", Items<FaceRecord>().Select(f => "[" + string.Join(",", f.Indices.Where(i => i != 0)) + "]"));
        }
    }

    public class Material : DBObject
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public MaterialDiffuseComponent Diffuse { get; set; }
    }
}

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    /// <summary>The host's spatial filter; named by a using of RoomManager, nothing calls it.</summary>
    public class SpatialFilter : DBObject { }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum Projection { InheritProjection, Planar, Box, Cylinder, Sphere }
    public enum Tiling { InheritTiling, Tile, Crop, Clamp, Mirror }
    public enum AutoTransform { InheritAutoTransform = 0, None = 1, TransformObject = 2, TransformModel = 4 }
    public enum Source { Scene, File, Procedural }

    public class MaterialTexture { }
    public class ImageFileTexture : MaterialTexture { public string SourceFileName { get; set; } }
    public class MaterialColor { }

    public class Mapper
    {
        public Projection Projection { get; }
        public Matrix3d Transform { get; }
        /// <summary>
        /// The U and V tiling and the auto-transform arguments are dropped here, while the host's
        /// mapper keeps them.
        /// </summary>
        public Mapper(Projection projection, Tiling uTiling, Tiling vTiling, AutoTransform autoTransform, Matrix3d transform) { Projection = projection; Transform = transform; }
    }

    public class MaterialMap
    {
        public MaterialTexture Texture { get; }
        public Mapper Mapper { get; }
        /// <summary>
        /// The source and blend factor arguments are dropped here, while the host's material map
        /// keeps them.
        /// </summary>
        public MaterialMap(Source source, MaterialTexture texture, double blendFactor, Mapper mapper) { Texture = texture; Mapper = mapper; }
    }

    public class MaterialDiffuseComponent
    {
        public MaterialMap Map { get; }
        /// <summary>
        /// The colour argument is dropped here, while the host's diffuse component keeps it.
        /// </summary>
        public MaterialDiffuseComponent(MaterialColor color, MaterialMap map) { Map = map; }
    }
}
