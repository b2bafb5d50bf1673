// Stand-in for the CAD host's entities (Autodesk.AutoCAD.DatabaseServices): they keep the geometry and text the
// code sets, and describe themselves for the runner's LIST command.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight, BaseLeft, BaseCenter, BaseRight, BaseAlign, BottomAlign, MiddleAlign, TopAlign, BaseFit, BottomFit, MiddleFit, TopFit, BaseMid, BottomMid, MiddleMid, TopMid }
    public enum TextHorizontalMode { TextLeft, TextCenter, TextRight, TextAlign, TextMid, TextFit }
    public enum TextVerticalMode { TextBase, TextBottom, TextVerticalMid, TextTop }

    public abstract class Entity : DBObject
    {
        string layer;
        ObjectId layerId;
        public string Layer
        {
            get => layer ?? (layerId.IsNull ? "0" : ((SymbolTableRecord)layerId.db.objects[layerId.handle]).Name);
            set { layer = value; layerId = ObjectId.Null; }
        }
        public ObjectId LayerId
        {
            get => layerId.IsNull && db != null ? ((LayerTable)db.objects[db.LayerTableId.handle])[Layer] : layerId;
            set { layerId = value; layer = null; }
        }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public int ColorIndex { get => Color.ColorIndex; set => Color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId MaterialId { get; set; }
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Both overloads do nothing in this stub, so a new entity keeps the defaults set above.
        /// AutoCAD instead copies the database's current layer, color, linetype and similar
        /// settings onto the entity.
        /// </summary>
        public void SetDatabaseDefaults() { }
        public void SetDatabaseDefaults(Database db) { }
        public virtual void TransformBy(Matrix3d m) { }
        /// <summary>Annotation scale contexts apply to annotative objects alone: a block reference to a non-annotative block refuses one.</summary>
        public void AddContext(ObjectContext context)
        {
            if (this is BlockReference br && ((BlockTableRecord)db.objects[br.BlockTableRecord.handle]).Annotative != AnnotativeStates.True)
                throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "eNotApplicable");
        }
        internal virtual IEnumerable<Point3d> KeyPoints() { yield break; }
        /// <summary>One line of the drawing listing.</summary>
        public virtual string Describe() => "";
    }

    public abstract class Curve : Entity
    {
        public virtual double Area => 0;
        public virtual bool Closed { get; set; }
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
    }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public double Length => (EndPoint - StartPoint).Length;
        public override void TransformBy(Matrix3d m) { StartPoint = StartPoint.TransformBy(m); EndPoint = EndPoint.TransformBy(m); }
        internal override IEnumerable<Point3d> KeyPoints() => new[] { StartPoint, EndPoint };
        public override string Describe() => $"from {StartPoint} to {EndPoint}";
    }

    public class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal argument is ignored in this stub, and Normal stays the Z axis. AutoCAD's
        /// Circle takes the given normal.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override double Area => Math.PI * Radius * Radius;
        public override void TransformBy(Matrix3d m) { Radius *= m.GetScale(); Center = Center.TransformBy(m); }
        internal override IEnumerable<Point3d> KeyPoints() => new[] { Center };
        public override string Describe() => $"center {Center} radius {Radius:0.###}";
    }

    public class Polyline : Curve
    {
        readonly List<Point2d> points = new List<Point2d>();
        readonly List<double> bulges = new List<double>();
        public Polyline() { }
        public Polyline(int vertices) { }
        public int NumberOfVertices => points.Count;
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double ConstantWidth { get; set; }
        /// <summary>
        /// This stub drops the start and end widths; AutoCAD's Polyline keeps a width pair for each
        /// vertex.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) { points.Insert(index, pt); bulges.Insert(index, bulge); }
        public void RemoveVertexAt(int index) { points.RemoveAt(index); bulges.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) => points[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(points[index].X, points[index].Y, Elevation);
        public double GetBulgeAt(int index) => bulges[index];
        public void SetBulgeAt(int index, double bulge) => bulges[index] = bulge;
        public override Point3d StartPoint => points.Count == 0 ? Point3d.Origin : GetPoint3dAt(0);
        public override Point3d EndPoint => points.Count == 0 ? Point3d.Origin : GetPoint3dAt(points.Count - 1);
        /// <summary>
        /// This area treats every segment as straight, so bulges add or remove nothing. AutoCAD's
        /// Polyline area counts the arc segments.
        /// </summary>
        public override double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < points.Count; i++) { var p = points[i]; var q = points[(i + 1) % points.Count]; a += p.X * q.Y - q.X * p.Y; }
                return Math.Abs(a) / 2;
            }
        }
        /// <summary>
        /// This length sums straight chords only and ignores bulges. AutoCAD measures arc segments
        /// along the arc.
        /// </summary>
        public double Length
        {
            get
            {
                double l = 0;
                for (int i = 0; i + 1 < points.Count; i++) l += points[i].GetDistanceTo(points[i + 1]);
                if (Closed && points.Count > 1) l += points[points.Count - 1].GetDistanceTo(points[0]);
                return l;
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            for (int i = 0; i < points.Count; i++) { var p = new Point3d(points[i].X, points[i].Y, Elevation).TransformBy(m); points[i] = new Point2d(p.X, p.Y); }
        }
        internal override IEnumerable<Point3d> KeyPoints() => points.Select(p => new Point3d(p.X, p.Y, Elevation));
        public override string Describe() => $"{(Closed ? "closed" : "open")} {points.Count} vertices {string.Join(" ", points)} area {Area:0.###}";
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Rotation { get; set; }
        public double Oblique { get; set; }
        public ObjectId TextStyleId { get; set; }
        public ObjectId TextStyle { get => TextStyleId; set => TextStyleId = value; }
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsMirroredInX { get; set; }
        public bool IsDefaultAlignment => Justify == AttachmentPoint.BaseLeft;
        /// <summary>
        /// This stub leaves the text unchanged. AutoCAD recomputes the text's placement from its
        /// justification and alignment point.
        /// </summary>
        public void AdjustAlignment(Database db) { }
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m); Height *= m.GetScale(); }
        internal override IEnumerable<Point3d> KeyPoints() => new[] { Position };
        public override string Describe() => $"\"{TextString}\" at {Position} height {Height:0.###}";
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => Contents;
        public Point3d Location { get; set; }
        public double TextHeight { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public override void TransformBy(Matrix3d m) { Location = Location.TransformBy(m); TextHeight *= m.GetScale(); }
        internal override IEnumerable<Point3d> KeyPoints() => new[] { Location };
        public override string Describe() => $"\"{Contents}\" at {Location} height {TextHeight:0.###}";
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; }
        public string Prompt { get; set; }
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        public bool Verifiable { get; set; }
        public bool Preset { get; set; }
        public bool LockPositionInBlock { get; set; }
        public override string Describe() => $"{Tag} \"{TextString}\" at {Position}";
    }

    /// <summary>A field: the code text of a %&lt;\AcObjProp ... Object(%&lt;\_ObjId n&gt;%).Prop ...&gt;% expression and its value.</summary>
    public class Field : DBObject
    {
        readonly string code;
        public Field() : this("") { }
        public Field(string code) { this.code = code; }
        public string Value { get; private set; } = "";
        public string GetFieldCode() => code;
        public void Evaluate() { Value = Evaluate(code, Database ?? HostDatabases.Active); }
        public override string ToString() => Value;

        internal static string Evaluate(string code, Database db)
        {
            if (code == null || !code.Contains("\\_ObjId")) return code;
            var id = Regex.Match(code, @"_ObjId (\d+)");
            var prop = Regex.Match(code, @"\)\.(\w+)");
            if (!id.Success || !prop.Success || db == null || !db.objects.TryGetValue(long.Parse(id.Groups[1].Value), out var obj)) return "####";
            var value = obj.GetType().GetProperty(prop.Groups[1].Value)?.GetValue(obj);
            if (value is double d)
            {
                var factor = Regex.Match(code, @"%ct8\[([^\]]+)\]");
                if (factor.Success) d *= double.Parse(factor.Groups[1].Value, CultureInfo.InvariantCulture);
                var pr = Regex.Match(code, @"%pr(\d+)");
                var nf = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                if (code.Contains("%ds44")) nf.NumberDecimalSeparator = ",";
                string s = d.ToString("F" + (pr.Success ? pr.Groups[1].Value : "4"), nf);
                var ps = Regex.Match(code, @"%ps\[([^,\]]*),([^\]]*)\]");
                return ps.Success ? ps.Groups[1].Value + s + ps.Groups[2].Value : s;
            }
            return value?.ToString() ?? "";
        }
    }

    public class AttributeReference : DBText
    {
        internal Field fieldObj;
        public string Tag { get; set; }
        public bool Invisible { get; set; }
        public bool HasFields => fieldObj != null;
        public new string TextString { get => fieldObj != null ? Field.Evaluate(fieldObj.GetFieldCode(), db) : base.TextString; set { base.TextString = value; } }
        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d blockTransform)
        {
            Tag = def.Tag; Invisible = def.Invisible; Height = def.Height; WidthFactor = def.WidthFactor; Justify = def.Justify;
            TextStyleId = def.TextStyleId; LayerId = def.LayerId;
            Position = def.Position.TransformBy(blockTransform); AlignmentPoint = def.AlignmentPoint.TransformBy(blockTransform);
            base.TextString = def.TextString;
        }
        public void SetField(Field f) { fieldObj = f; if (db != null && f.Database == null) db.Register(f, ObjectId); }
        public ObjectId GetField() => fieldObj?.ObjectId ?? ObjectId.Null;
        public override string Describe() => $"{Tag} = \"{TextString}\"{(Invisible ? " (hidden)" : "")}";
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference owner;
        internal readonly List<ObjectId> ids = new List<ObjectId>();
        internal AttributeCollection(BlockReference owner) { this.owner = owner; }
        public int Count => ids.Count;
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var id = owner.Database.Register(attribute, owner.ObjectId);
            if (attribute.HasFields && attribute.GetField().IsNull) attribute.SetField(attribute.fieldObj);
            ids.Add(id);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => ids.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; AttributeCollection = new AttributeCollection(this); }
        public Point3d Position { get; set; }
        public ObjectId BlockTableRecord { get; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public double Rotation { get; set; }
        /// <summary>
        /// Always 1 in this stub. AutoCAD gives the factor between the block's insertion units and
        /// the drawing's units.
        /// </summary>
        public double UnitFactor => 1;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public AttributeCollection AttributeCollection { get; }
        public string Name => BlockTableRecord.IsNull ? "" : ((BlockTableRecord)BlockTableRecord.db.objects[BlockTableRecord.handle]).Name;
        /// <summary>
        /// Only the X scale factor is used here, and Normal is ignored. AutoCAD builds the
        /// transform from all three scale factors and the normal.
        /// </summary>
        public Matrix3d BlockTransform => Matrix3d.Displacement(Position.GetAsVector()) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(ScaleFactors.X, Point3d.Origin);
        /// <summary>
        /// Only the insertion point moves in this stub; rotation, scale factors and attributes stay
        /// as they were. AutoCAD applies the whole matrix to the reference.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); }
        internal override void RemoveChild(long h) => AttributeCollection.ids.RemoveAll(i => i.handle == h);
        internal override IEnumerable<DBObject> Children() => AttributeCollection.ids.Select(i => db.objects[i.handle]);
        internal override IEnumerable<Point3d> KeyPoints() => new[] { Position };
        public override string Describe() => $"block \"{Name}\" at {Position} scale {ScaleFactors.X:0.###} rotation {Rotation:0.###}";
    }
}
