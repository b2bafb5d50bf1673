/*
 * Builds a polyface mesh in model space from a file of comma-separated X,Y,Z points. The points
 * become mesh vertices, and a 2D Delaunay triangulation of their X,Y positions gives the faces.
 * Each triangle corner is matched back to its elevation and its 1-based vertex index; a terrain
 * of more than 32767 vertices goes on in further meshes. When texture info is given, scales come
 * from the point extent and the image's pixel size, and offsets come from the texture's
 * bottom-left corner. A planar-mapped material is then created and assigned to
 * the mesh. Any exception in Generate leaves its transaction uncommitted and makes it return
 * false.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using MIConvexHull;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Windows.Interop;

namespace acad_bimtools.Cadastre
{
    internal class TerrainGenerator
    {
        private Autodesk.AutoCAD.ApplicationServices.Document doc;

        public TerrainGenerator(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Returns true only after the commit. An exception from file reading, triangulation or
        /// texturing is swallowed, and the disposed transaction leaves the drawing unchanged.
        /// </summary>
        public bool Generate(string fileName, string texturePath, TextureImageInfo textureImageInfo)
        {
            try
            {
                using (Transaction tx = doc.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)tx.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord btr = (BlockTableRecord)tx.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    PolyFaceMesh pMesh = new PolyFaceMesh();
                    // AppendVertex needs the mesh to be in the database first, so the mesh is
                    // added to model space and to the transaction before any vertex is added.
                    btr.AppendEntity(pMesh);
                    tx.AddNewlyCreatedDBObject(pMesh, true);
                    List<PolyFaceMesh> meshes = new List<PolyFaceMesh> { pMesh };

                    // The points are read into a list once, because the list is enumerated again
                    // for triangulation, for the elevation lookup and for the extents.
                    var points = GetPointsFromFile(fileName).ToList();

                    List<PolyFaceMeshVertex> faceVertices = new List<PolyFaceMeshVertex>();
                    // Points are keyed by their exact coordinates, and map to their vertex number
                    // in the current mesh. A point that appears twice in the file maps to the index
                    // of its last occurrence.
                    Dictionary<Autodesk.AutoCAD.Geometry.Point3d, Int16> pointIndexes = new Dictionary<Autodesk.AutoCAD.Geometry.Point3d, Int16>();

                    // Vertex numbers start at 1, as face records expect. Because they are Int16,
                    // a mesh can address at most 32767 vertices; the points of a longer file are
                    // added below with the faces that use them.
                    Int16 i = 1;
                    foreach (Autodesk.AutoCAD.Geometry.Point3d pt in points.Count > Int16.MaxValue ? new List<Point3d>() : points)
                    {
                        PolyFaceMeshVertex pfmVertex = new PolyFaceMeshVertex(pt);
                        faceVertices.Add(pfmVertex);
                        pMesh.AppendVertex(pfmVertex);
                        tx.AddNewlyCreatedDBObject(pfmVertex, true);
                        pointIndexes[pt] = i++;
                    }

                    // Triangulation uses only X and Y. Each corner's elevation is recovered below.
                    using (var triangles = Triangulate(points.Select(p => new Point2d(p.X, p.Y)).ToList()).GetEnumerator())
                    {
                        while (triangles.MoveNext())
                        {
                            var triangle = triangles.Current;

                            // Each corner takes its Z from the first file point with exactly the
                            // same X and Y. For example, the corner (10, 20) with the file point
                            // (10, 20, 5.3) becomes a = (10, 20, 5.3), and a is then looked up in
                            // pointIndexes. When points share X and Y, the first one's Z is used.
                            Point3d a = new Point3d(triangle.Vertices[0].Position[0], triangle.Vertices[0].Position[1], points.First(p => p.X == triangle.Vertices[0].Position[0] && p.Y == triangle.Vertices[0].Position[1]).Z);
                            Point3d b = new Point3d(triangle.Vertices[1].Position[0], triangle.Vertices[1].Position[1], points.First(p => p.X == triangle.Vertices[1].Position[0] && p.Y == triangle.Vertices[1].Position[1]).Z);
                            Point3d c = new Point3d(triangle.Vertices[2].Position[0], triangle.Vertices[2].Position[1], points.First(p => p.X == triangle.Vertices[2].Position[0] && p.Y == triangle.Vertices[2].Position[1]).Z);

                            // Corners not yet in the mesh are added to it, and a face whose
                            // vertices would not fit in 32767 starts a further mesh.
                            Point3d[] corners = { a, b, c };
                            if (pointIndexes.Count + corners.Count(pt => !pointIndexes.ContainsKey(pt)) > Int16.MaxValue)
                            {
                                meshes.Add(pMesh = new PolyFaceMesh());
                                btr.AppendEntity(pMesh);
                                tx.AddNewlyCreatedDBObject(pMesh, true);
                                pointIndexes.Clear();
                            }
                            foreach (Point3d pt in corners.Where(pt => !pointIndexes.ContainsKey(pt)))
                            {
                                PolyFaceMeshVertex pfmVertex = new PolyFaceMeshVertex(pt);
                                faceVertices.Add(pfmVertex);
                                pMesh.AppendVertex(pfmVertex);
                                tx.AddNewlyCreatedDBObject(pfmVertex, true);
                                pointIndexes[pt] = (Int16)(pointIndexes.Count + 1);
                            }

                            // A fourth index of 0 leaves that slot unused, which makes the face a
                            // triangle.
                            FaceRecord face = new FaceRecord(pointIndexes[a], pointIndexes[b], pointIndexes[c], 0);
                            pMesh.AppendFaceRecord(face);
                            tx.AddNewlyCreatedDBObject(face, true);
                        }
                    }

                    // When textureImageInfo is present, texturePath must point to a readable
                    // image, because its size is loaded from disk.
                    if (textureImageInfo != null)
                    {
                        CalculateTextureScalesAndOffsets(points, texturePath, textureImageInfo, out var xScale, out var yScale, out var offsetX, out var offsetY);
                        ApplyTexture(pMesh, texturePath, textureImageInfo.RotationAngleRad, xScale, yScale, offsetX, offsetY);
                        // The further meshes of the terrain share its material.
                        foreach (PolyFaceMesh m in meshes) m.MaterialId = pMesh.MaterialId;
                    }

                    tx.Commit();
                }

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A lazy iterator over the file's lines. Blank lines are skipped. Each line needs at least
        /// three comma-separated numbers in invariant format, so a dot is the decimal separator,
        /// and any further fields are ignored. For example, "100.5,200.25,12.0" yields (100.5,
        /// 200.25, 12.0). A malformed line throws, and Generate catches the exception.
        /// </summary>
        private IEnumerable<Autodesk.AutoCAD.Geometry.Point3d> GetPointsFromFile(string file)
        {
            foreach (string line in File.ReadLines(file))
            {
                if (!string.IsNullOrEmpty(line))
                {
                    string[] coords = line.Split(',');

                    IFormatProvider culture = CultureInfo.InvariantCulture;
                    yield return new Autodesk.AutoCAD.Geometry.Point3d(
                        Convert.ToDouble(coords[0], culture),
                        Convert.ToDouble(coords[1], culture),
                        Convert.ToDouble(coords[2], culture));
                }
            }
        }

        private IEnumerable<Triangle> Triangulate(List<Point2d> points)
        {
            // Each resulting cell is a triangle whose three vertices carry the X,Y positions
            // passed in. The second argument is the library's numeric tolerance.
            return MIConvexHull.DelaunayTriangulation<Vertex, Triangle>.Create(points.Select(p => new Vertex(p.X, p.Y)).ToList(), 1e-10).Cells;
        }

        /// <summary>
        /// Adapts a 2D point to MIConvexHull. Position[0] is X and Position[1] is Y, which is how
        /// Generate reads the corners back.
        /// </summary>
        private class Vertex : IVertex
        {
            public double[] Position { get; set; }

            public Vertex(double x, double y)
            {
                Position = new double[] { x, y };
            }
        }

        private class Triangle : TriangulationCell<Vertex, Triangle>
        {
            public Triangle() : base() { }
        }

        /// <summary>
        /// The offset is the negated difference between the mesh and texture bottom-left corners,
        /// and the rotation argument does not enter the result. For example, texture corner (1000,
        /// 2000) and mesh corner (1010, 2005) give (-10, -5, 0).
        /// </summary>
        public static Point3d CalculateSimpleOffset(Point3d blTextureMeters, Point3d blMeshMeters, double rotationAngleRad)
        {
            double dx = blMeshMeters.X - blTextureMeters.X;
            double dy = blMeshMeters.Y - blTextureMeters.Y;

            return new Point3d(-dx, -dy, 0);
        }

        public static Point3d CalculateTextureOffsets(List<Point3d> meshPoints, TextureImageInfo textureInfo)
        {
            double meshMinX = meshPoints.Min(p => p.X);
            double meshMaxX = meshPoints.Max(p => p.X);
            double meshMinY = meshPoints.Min(p => p.Y);
            double meshMaxY = meshPoints.Max(p => p.Y);

            // The mesh's corner is the minimum X and Y of the points and is compared directly with
            // the texture's corner, so both must be in the same units.
            Point3d blTextureMeters = new Point3d(textureInfo.BLXmeters, textureInfo.BLYmeters, 0);
            Point3d blMeshMeters = new Point3d(meshMinX, meshMinY, 0);

            Point3d simpleOffset = CalculateSimpleOffset(blTextureMeters, blMeshMeters, textureInfo.RotationAngleRad);

            return new Point3d(simpleOffset.X, simpleOffset.Y, 0);
        }

        private void CalculateTextureScalesAndOffsets(List<Point3d> points, string texturePath, TextureImageInfo textureImageInfo, out double xScale, out double yScale, out double offsetX, out double offsetY)
        {
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);

            double xDim = maxX - minX;
            double yDim = maxY - minY;

            // The image is loaded from disk only to read its pixel size. A missing or unreadable
            // file throws.
            GetImageSizeFromFile(texturePath, out int imgWidth, out int imgHeight);

            // Scale is 1% of the extent per pixel. For example, a 500-unit extent across a
            // 1000-pixel-wide image gives xScale 0.005.
            xScale = (0.01 * xDim) / imgWidth;
            yScale = (0.01 * yDim) / imgHeight;

            Point3d textureOffsets = CalculateTextureOffsets(points, textureImageInfo);
            offsetX = textureOffsets.X;
            offsetY = textureOffsets.Y;
        }

        private void GetImageSizeFromFile(string filePath, out int width, out int height)
        {
            using (System.Drawing.Image img = System.Drawing.Image.FromFile(filePath))
            {
                width = img.Width;
                height = img.Height;
            }
        }

        private void ApplyTexture(PolyFaceMesh pMesh, string texturePath, double rotationRad, double xScale, double yScale, double offsetX, double offsetY)
        {
            // Uses the active document's database and starts its own transaction. When this is the
            // same database that Generate's transaction is open on, this transaction nests inside
            // it, so the material is kept only if the outer transaction commits.
            Database acCurDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

            using (Transaction tr = acCurDb.TransactionManager.StartTransaction())
            {
                ImageFileTexture texture = new ImageFileTexture();
                texture.SourceFileName = texturePath;

                double cosTheta = Math.Cos(rotationRad);
                double sinTheta = Math.Sin(rotationRad);

                // Each axis is rotated by rotationRad and scaled separately. The translations are
                // scale times offset. For example, with rotation 0, xScale 0.005 and offsetX -10,
                // the first row is (0.005, 0, 0, -0.05).
                Matrix3d ucsMatrix = new Matrix3d(new double[] {
                    xScale * cosTheta, -yScale * sinTheta, 0, xScale * offsetX,
                    xScale * sinTheta, yScale * cosTheta, 0, yScale * offsetY,
                    0, 0, 1, 0,
                    0, 0, 0, 1
                });

                // The mapping is planar, tiles in both directions and is applied relative to the
                // UCS.
                Mapper mapper = new Mapper(Projection.Planar, Tiling.Tile, Tiling.Tile, AutoTransform.UCS, ucsMatrix);
                MaterialMap materialMap = new MaterialMap(Source.File, texture, 1.0, mapper);
                Material material = new Material();
                material.Name = "TerrainTextureMaterial";
                material.Description = "Texture applied to terrain";

                MaterialDiffuseComponent diffuseComponent = new MaterialDiffuseComponent(new MaterialColor(), materialMap);
                material.Diffuse = diffuseComponent;

                // SetAt would replace (and erase) an earlier terrain's material of the same name, so
                // a further one is numbered: TerrainTextureMaterial2, 3, ...
                DBDictionary materials = (DBDictionary)tr.GetObject(acCurDb.MaterialDictionaryId, OpenMode.ForWrite);
                for (int n = 2; materials.Contains(material.Name); n++) material.Name = "TerrainTextureMaterial" + n;
                ObjectId materialId = materials.SetAt(material.Name, material);
                tr.AddNewlyCreatedDBObject(material, true);

                // Assign the material to the mesh
                pMesh.MaterialId = materialId;

                foreach(ObjectId vId in pMesh)
                {
                    var vertex = tr.GetObject(vId, OpenMode.ForWrite) as PolyFaceMeshVertex;

                    if(vertex != null)
                    {
                        double x = (vertex.Position.X - offsetX) / xScale;
                        double y = (vertex.Position.Y - offsetY) / yScale;
                    }
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Stores u and v in an Xrecord named "UVCoordinates" in the vertex's extension dictionary,
        /// wrapped as a "UV" label between brace control strings. The vertex must be open for
        /// write, and a top transaction must be active. A later call replaces the earlier record.
        /// </summary>
        private void SetTextureCoordinates(PolyFaceMeshVertex vertex, double u, double v)
        {
            if (vertex.ExtensionDictionary == ObjectId.Null)
            {
                vertex.CreateExtensionDictionary();
            }

            DBDictionary extDict = (DBDictionary)vertex.ExtensionDictionary.GetObject(OpenMode.ForWrite);

            Xrecord xRecord = new Xrecord();
            ResultBuffer rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "UV"),
                new TypedValue((int)DxfCode.ExtendedDataControlString, "{"),
                new TypedValue((int)DxfCode.ExtendedDataReal, u),
                new TypedValue((int)DxfCode.ExtendedDataReal, v),
                new TypedValue((int)DxfCode.ExtendedDataControlString, "}")
            );

            xRecord.Data = rb;
            extDict.SetAt("UVCoordinates", xRecord);
            vertex.Database.TransactionManager.TopTransaction.AddNewlyCreatedDBObject(xRecord, true);
        }
    }
}
