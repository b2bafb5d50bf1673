using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using MIConvexHull;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;

namespace acad_bimtools.Cadastre
{
    internal class TerrainGenerator
    {
        private Document doc;

        public TerrainGenerator(Document doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Builds a polyface mesh in model space from a comma-separated X,Y,Z point file,
        /// triangulated in plan, with an optional texture; a terrain of more than 32767 vertices
        /// goes on in further meshes. Returns false on any exception; the transaction then aborts
        /// and nothing is kept.
        /// </summary>
        public bool Generate(string fileName, string texturePath, TextureImageInfo textureImageInfo)
        {
            try
            {
                using (Transaction tr = doc.TransactionManager.StartTransaction())
                {
                    BlockTable blockTable = (BlockTable)tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord blockTableRecord = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    // Create an empty PolyFaceMesh
                    PolyFaceMesh pMesh = new PolyFaceMesh();
                    blockTableRecord.AppendEntity(pMesh);
                    tr.AddNewlyCreatedDBObject(pMesh, true);
                    List<PolyFaceMesh> meshes = new List<PolyFaceMesh> { pMesh };

                    // Get Points from File
                    List<Point3d> points = GetPointsFromFile(fileName).ToList();

                    // Triangulate points
                    //Get Points set for triangulate data
                    List<PolyFaceMeshVertex> vertices = new List<PolyFaceMeshVertex>();
                    // Maps each point to its 1-based vertex index in the current mesh, which face
                    // records require.
                    Dictionary<Point3d, short> vertexIndexMap = new Dictionary<Point3d, short>();

                    // A short index limits a mesh to 32767 vertices; the points of a longer file
                    // are added below with the faces that use them.
                    short vertexIndex = 1;
                    foreach (var point in points.Count > short.MaxValue ? new List<Point3d>() : points)
                    {
                        // Add Vertex                
                        PolyFaceMeshVertex vertex = new PolyFaceMeshVertex(point);
                        vertices.Add(vertex);
                        pMesh.AppendVertex(vertex);
                        tr.AddNewlyCreatedDBObject(vertex, true);
                        // A repeated point overwrites its earlier index, so faces use the last
                        // copy while the earlier vertex stays in the mesh unused.
                        vertexIndexMap[point] = vertexIndex++;

                    }

                    // Triangulate the points using MIConvexHull
                    var delaunayTriangles = Triangulate(points.Select(p => new Point2d(p.X, p.Y)).ToList());

                    // Triangulation uses only X and Y, so each corner's Z is looked up again from
                    // the source points by exact coordinate match.
                    foreach (var triangle in delaunayTriangles)
                    {
                        Point3d p1 = new Point3d(triangle.Vertices[0].Position[0], triangle.Vertices[0].Position[1], points.First(p => p.X == triangle.Vertices[0].Position[0] && p.Y == triangle.Vertices[0].Position[1]).Z);
                        Point3d p2 = new Point3d(triangle.Vertices[1].Position[0], triangle.Vertices[1].Position[1], points.First(p => p.X == triangle.Vertices[1].Position[0] && p.Y == triangle.Vertices[1].Position[1]).Z);
                        Point3d p3 = new Point3d(triangle.Vertices[2].Position[0], triangle.Vertices[2].Position[1], points.First(p => p.X == triangle.Vertices[2].Position[0] && p.Y == triangle.Vertices[2].Position[1]).Z);

                        // Corners not yet in the mesh are added to it, and a face whose vertices
                        // would not fit in 32767 starts a further mesh.
                        Point3d[] corners = { p1, p2, p3 };
                        if (vertexIndexMap.Count + corners.Count(p => !vertexIndexMap.ContainsKey(p)) > short.MaxValue)
                        {
                            meshes.Add(pMesh = new PolyFaceMesh());
                            blockTableRecord.AppendEntity(pMesh);
                            tr.AddNewlyCreatedDBObject(pMesh, true);
                            vertexIndexMap.Clear();
                        }
                        foreach (var point in corners.Where(p => !vertexIndexMap.ContainsKey(p)))
                        {
                            // Add Vertex
                            PolyFaceMeshVertex vertex = new PolyFaceMeshVertex(point);
                            vertices.Add(vertex);
                            pMesh.AppendVertex(vertex);
                            tr.AddNewlyCreatedDBObject(vertex, true);
                            vertexIndexMap[point] = (short)(vertexIndexMap.Count + 1);
                        }

                        // Each face is an array of 3 vertex indexes
                        FaceRecord face = new FaceRecord(vertexIndexMap[p1], vertexIndexMap[p2], vertexIndexMap[p3], 0);
                        pMesh.AppendFaceRecord(face);
                        tr.AddNewlyCreatedDBObject(face, true);
                    }

                    // Apply texture after creating the mesh
                    if (textureImageInfo != null)
                    {
                        // Only reached when textureImageInfo is given; texturePath must then name
                        // a readable image.
                        double xScale, yScale, offsetX, offsetY;
                        CalculateTextureScalesAndOffsets(points, texturePath, textureImageInfo, out xScale, out yScale, out offsetX, out offsetY);
                        ApplyTexture(pMesh, texturePath, textureImageInfo.RotationAngleRad, xScale, yScale, offsetX, offsetY);
                        // The further meshes of the terrain share its material.
                        foreach (var mesh in meshes) mesh.MaterialId = pMesh.MaterialId;
                    }


                    tr.Commit();
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Reads lines lazily; blank lines are skipped and each other line must hold at least three
        /// invariant-culture numbers or an exception is thrown.
        /// </summary>
        private IEnumerable<Point3d> GetPointsFromFile(string file)
        {
            foreach (string line in System.IO.File.ReadLines(file))
            {
                if (string.IsNullOrEmpty(line))
                    continue;

                var split = line.Split(',');
                yield return new Point3d(Convert.ToDouble(split[0], System.Globalization.CultureInfo.InvariantCulture),
                                         Convert.ToDouble(split[1], System.Globalization.CultureInfo.InvariantCulture),
                                         Convert.ToDouble(split[2], System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        // Triangulate the points using MIConvexHull
        private IEnumerable<Triangle> Triangulate(List<Point2d> points)
        {
            var vertices = points.Select(p => new Vertex(p.X, p.Y)).ToList();
            // Two-dimensional Delaunay; 1e-10 is the plane-distance tolerance passed to the
            // library.
            var delaunay = DelaunayTriangulation<Vertex, Triangle>.Create(vertices, 1e-10);
            return delaunay.Cells;
        }

        // Vertex class for Delaunay Triangulation
        private class Vertex : IVertex
        {
            public Vertex(double x, double y)
            {
                Position = new double[] { x, y };
            }
            public double[] Position { get; set; }
        }

        // Triangle class for Delaunay Triangulation
        private class Triangle : TriangulationCell<Vertex, Triangle>
        { }

        // For Determine Mesh and Texture Offsets and Extents

        // Function to calculate offsets
        public static Point3d CalculateSimpleOffset(Point3d blTextureMeters, Point3d blMeshMeters, double rotationAngleRad)
        {
            // Compute offset
            double offsetX = blMeshMeters.X - blTextureMeters.X;
            double offsetY = blMeshMeters.Y - blTextureMeters.Y;
            Point3d unrotatedOffsets = new Point3d(-offsetX, -offsetY, 0);

            return unrotatedOffsets;
        }

        /// <summary>
        /// Offset from the mesh's lower-left corner to the texture's lower-left corner, negated.
        /// Example: mesh bottom-left (100,200), texture (90,180) gives (-10,-20).
        /// </summary>
        public static Point3d CalculateTextureOffsets(List<Point3d> meshPoints, TextureImageInfo textureInfo)
        {
            // Extract min/max for x and y
            double meshMinX = meshPoints.Min(p => p.X);
            double meshMaxX = meshPoints.Max(p => p.X);
            double meshMinY = meshPoints.Min(p => p.Y);
            double meshMaxY = meshPoints.Max(p => p.Y);

            Point3d textureBL = new Point3d(textureInfo.BLXmeters, textureInfo.BLYmeters, 0);
            Point3d meshBL = new Point3d(meshMinX, meshMinY, 0);

            // Compute offset
            Point3d simpleOffset = CalculateSimpleOffset(textureBL, meshBL, textureInfo.RotationAngleRad);

            return new Point3d(simpleOffset.X, simpleOffset.Y, 0);
        }

        /// <summary>
        /// Scales relate mesh extent to image pixels: a 500-unit-wide mesh and a 1000-pixel image
        /// give xScale 0.01*500/1000 = 0.005.
        /// </summary>
        private void CalculateTextureScalesAndOffsets(List<Point3d> points, string texturePath, TextureImageInfo textureImageInfo, out double xScale, out double yScale, out double offsetX, out double offsetY)
        {
            // Extract min/max for x and y
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);

            // Calculate mesh dimensions
            double meshWidth = maxX - minX;
            double meshHeight = maxY - minY;

            // Get original texture dimensions
            int textureWidth, textureHeight;
            GetImageSizeFromFile(texturePath, out textureWidth, out textureHeight);

            // Calculate scaling factors
            xScale = 0.01 * meshWidth / textureWidth;
            yScale = 0.01 * meshHeight / textureHeight;

            // Calculate texture offsets
            Point3d offset = CalculateTextureOffsets(points, textureImageInfo);
            offsetX = offset.X;
            offsetY = offset.Y;

        }

        /// <summary>
        /// Opens the image only to read its pixel size; disposing releases the file.
        /// </summary>
        private void GetImageSizeFromFile(string filePath, out int width, out int height)
        {
            using (var img = System.Drawing.Image.FromFile(filePath))
            {
                width = img.Width;
                height = img.Height;
            }
        }

        /// <summary>
        /// Creates a material with a planar, tiled image map and assigns it to the mesh, inside a
        /// nested transaction on the active document.
        /// </summary>
        private void ApplyTexture(PolyFaceMesh pMesh, string texturePath, double rotationRad, double xScale, double yScale, double offsetX, double offsetY)
        {
            // Apply texture to the mesh

            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                ImageFileTexture mapTexture = new ImageFileTexture();
                mapTexture.SourceFileName = texturePath; // Path to your texture image

                double rotationAngle = rotationRad;

                // Rotation combined with per-axis scale, with translation in the last column
                // scaled by the same factors.
                Matrix3d trans = new Matrix3d(new double[]
                {
                    xScale * Math.Cos(rotationAngle), -yScale * Math.Sin(rotationAngle), 0.0, xScale * offsetX,
                    xScale * Math.Sin(rotationAngle), yScale * Math.Cos(rotationAngle), 0.0, yScale * offsetY,
                    0.0, 0.0, 1.0, 0.0, 
                    0.0, 0.0, 0.0, 1.0 
                });

                // We'll apply manual transform, so use NoneTransform
                Mapper map = new Mapper(Projection.Planar,
                    Tiling.Tile,
                    Tiling.Tile,
                    AutoTransform.None,  // We manually scale and offset
                    trans
                );

                MaterialMap diffuseMap = new MaterialMap(
                    Source.File,
                    mapTexture,
                    1.0,
                    map
                );

                // Create and assign material
                Material mat = new Material();
                mat.Name = "TerrainTextureMaterial";
                mat.Description = "Texture applied to terrain";
                MaterialDiffuseComponent diffuse = new MaterialDiffuseComponent(new MaterialColor(), diffuseMap);
                mat.Diffuse = diffuse;

                // Add material to material dictionary
                DBDictionary matDict = (DBDictionary)tr.GetObject(db.MaterialDictionaryId, OpenMode.ForWrite);
                // SetAt would replace (and erase) an earlier terrain's material of the same name,
                // so a further one is numbered: TerrainTextureMaterial2, 3, ...
                for (int n = 2; matDict.Contains(mat.Name); n++) mat.Name = "TerrainTextureMaterial" + n;
                ObjectId matId = matDict.SetAt(mat.Name, mat);
                tr.AddNewlyCreatedDBObject(mat, true);

                // Apply material to the mesh
                pMesh.MaterialId = matId;

                foreach (ObjectId id in pMesh)
                {
                    DBObject Ent = tr.GetObject(id, OpenMode.ForWrite);
                    PolyFaceMeshVertex polyVertex = Ent as PolyFaceMeshVertex;

                    if (polyVertex != null)
                    {
                        double u = (polyVertex.Position.X - offsetX) / xScale;
                        double v = (polyVertex.Position.Y - offsetY) / yScale;
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Stores u and v in an Xrecord under "UVCoordinates" in the vertex's extension dictionary;
        /// needs a top transaction and a vertex open for write.
        /// </summary>
        private void SetTextureCoordinates(PolyFaceMeshVertex vertex, double u, double v)
        {
            // Ensure extension dictionary
            if (vertex.ExtensionDictionary == ObjectId.Null)
                vertex.CreateExtensionDictionary();

            DBDictionary extDict = (DBDictionary)vertex.ExtensionDictionary.GetObject(OpenMode.ForWrite);

            // Create a new Xrecord to hold the texture coordinates
            Xrecord xRec = new Xrecord();
            ResultBuffer rb = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "UV"),
                new TypedValue((int)DxfCode.ExtendedDataControlString, "{"),
                new TypedValue((int)DxfCode.ExtendedDataReal, u),
                new TypedValue((int)DxfCode.ExtendedDataReal, v),
                new TypedValue((int)DxfCode.ExtendedDataControlString, "}")
            );
            xRec.Data = rb;

            // Add to extension dictionary
            extDict.SetAt("UVCoordinates", xRec);

            // Notify the transaction manager about the new object
            vertex.Database.TransactionManager.TopTransaction.AddNewlyCreatedDBObject(xRec, true);
        }
    }

    // Helper class to store texture image info
    public class TextureImageInfo
    {
        public string TexturePath { get; set; }
        public double BLXmeters { get; set; }
        public double BLYmeters { get; set; }
        public double Widthmeters { get; set; }
        public double Heightmeters { get; set; }
        public double RotationAngleRad { get; set; }
    }
}
