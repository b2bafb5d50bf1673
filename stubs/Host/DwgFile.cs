// Stand-in for the CAD host's reading of drawing files (Database.ReadDwgFile, Database.Insert). A .dwg file is, for
// this stand-in, a plain text form of its own: one item a line, coordinates x,y in invariant culture, '#' starts a
// comment line:
//   LAYER name r,g,b
//   LINE layer x1,y1 x2,y2
//   CIRCLE layer cx,cy radius
//   PLINE layer open|closed x1,y1 x2,y2 ...
//   TEXT layer x,y height text to the end of the line
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        static Point3d ParsePoint(string s)
        {
            if (!EditorInput.Editor.TryParsePoint(s, out var p)) throw new FormatException("Not a point: " + s);
            return p;
        }

        static double ParseNumber(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Reads the text form into this database's model space.</summary>
        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, fileName);
            var layers = (LayerTable)objects[LayerTableId.handle];
            var ms = (BlockTableRecord)objects[CurrentSpaceId.handle];
            int lineNo = 0;
            foreach (var raw in File.ReadAllLines(fileName))
            {
                lineNo++;
                var line = raw.Trim();
                if (line == "" || line.StartsWith("#")) continue;
                var f = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    Entity ent;
                    switch (f[0].ToUpperInvariant())
                    {
                        case "LAYER":
                            var rgb = f[2].Split(',').Select(byte.Parse).ToArray();
                            if (!layers.Has(f[1])) layers.Add(new LayerTableRecord { Name = f[1], Color = Color.FromRgb(rgb[0], rgb[1], rgb[2]) });
                            continue;
                        case "LINE": ent = new Line(ParsePoint(f[2]), ParsePoint(f[3])); break;
                        case "CIRCLE": ent = new Circle(ParsePoint(f[2]), Vector3d.ZAxis, ParseNumber(f[3])); break;
                        case "PLINE":
                            var pl = new Polyline { Closed = f[2] == "closed" };
                            for (int i = 3; i < f.Length; i++) pl.AddVertexAt(i - 3, ParsePoint(f[i]).Convert2d(), 0, 0, 0);
                            ent = pl;
                            break;
                        case "TEXT":
                            ent = new DBText { Position = ParsePoint(f[2]), Height = ParseNumber(f[3]), TextString = string.Join(" ", f.Skip(4)) };
                            break;
                        default: throw new FormatException("Unknown item " + f[0]);
                    }
                    if (!layers.Has(f[1])) layers.Add(new LayerTableRecord { Name = f[1] });
                    ent.Layer = f[1];
                    ms.AppendEntity(ent);
                }
                catch (Exception e) when (!(e is Runtime.Exception))
                {
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, $"{fileName} line {lineNo}: {e.Message}");
                }
            }
            Filename = fileName;
        }

        /// <summary>Copies the source's model space into a new block of that name (and the layers it uses); returns the block.</summary>
        public ObjectId Insert(string blockName, Database source, bool preserveSourceDatabase)
        {
            var layers = (LayerTable)objects[LayerTableId.handle];
            foreach (var id in (LayerTable)source.objects[source.LayerTableId.handle])
            {
                var layer = (LayerTableRecord)source.objects[id.handle];
                if (!layers.Has(layer.Name)) layers.Add(new LayerTableRecord { Name = layer.Name, Color = layer.Color, LineWeight = layer.LineWeight });
            }
            var block = new BlockTableRecord { Name = blockName };
            var blockId = ((BlockTable)objects[BlockTableId.handle]).Add(block);
            foreach (var ent in source.ModelSpaceEntities())
            {
                var layerName = ent.Layer;
                var copy = (Entity)ent.MemberwiseCloneForCopy();
                copy.Layer = layerName;
                block.AppendEntity(copy);
            }
            return blockId;
        }
    }

    public partial class DBObject
    {
        /// <summary>A copy of the object outside any database.</summary>
        internal DBObject MemberwiseCloneForCopy()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.db = null; copy.handle = 0; copy.owner = ObjectId.Null;
            return copy;
        }
    }
}
