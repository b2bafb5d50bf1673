// Stand-in for the MIConvexHull package (not served by the registry): the 2D Delaunay triangulation that
// Cadastre.TerrainGenerator calls, by the Bowyer-Watson method. Called members only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIConvexHull
{
    public interface IVertex
    {
        double[] Position { get; }
    }

    public abstract class TriangulationCell<TVertex, TCell> where TVertex : IVertex where TCell : TriangulationCell<TVertex, TCell>
    {
        public TVertex[] Vertices { get; set; }
    }

    public class DelaunayTriangulation<TVertex, TCell> where TVertex : IVertex where TCell : TriangulationCell<TVertex, TCell>, new()
    {
        public IEnumerable<TCell> Cells { get; private set; }

        /// <summary>Triangulates the points in plan (Position[0], Position[1]); triangles are counter-clockwise.</summary>
        public static DelaunayTriangulation<TVertex, TCell> Create(IList<TVertex> data, double planeDistanceTolerance)
        {
            // Only Position[0] and Position[1] are read, so points are triangulated in plan;
            // MIConvexHull triangulates in as many dimensions as Position holds.
            var pts = data.Select(v => (x: v.Position[0], y: v.Position[1])).ToList();
            int n = pts.Count;
            var result = new DelaunayTriangulation<TVertex, TCell> { Cells = new List<TCell>() };
            if (n < 3) return result;
            double minX = pts.Min(p => p.x), minY = pts.Min(p => p.y), maxX = pts.Max(p => p.x), maxY = pts.Max(p => p.y);
            double d = Math.Max(maxX - minX, maxY - minY) * 20 + 1, mx = (minX + maxX) / 2, my = (minY + maxY) / 2;
            pts.Add((mx - d, my - d)); pts.Add((mx + d, my - d)); pts.Add((mx, my + d));
            var tris = new List<int[]> { new[] { n, n + 1, n + 2 } };
            for (int i = 0; i < n; i++)
            {
                var bad = tris.Where(t => InCircle(pts, t, pts[i], planeDistanceTolerance)).ToList();
                var edges = new List<(int a, int b)>();
                foreach (var t in bad)
                    for (int k = 0; k < 3; k++)
                    {
                        var e = (a: t[k], b: t[(k + 1) % 3]);
                        int twin = edges.FindIndex(o => o.a == e.b && o.b == e.a);
                        if (twin >= 0) edges.RemoveAt(twin); else edges.Add(e);
                    }
                tris.RemoveAll(bad.Contains);
                foreach (var e in edges) tris.Add(new[] { e.a, e.b, i });
            }
            result.Cells = tris.Where(t => t.All(k => k < n))
                .Select(t => new TCell { Vertices = t.Select(k => data[k]).ToArray() }).ToList();
            return result;
        }

        static bool InCircle(List<(double x, double y)> p, int[] t, (double x, double y) q, double tolerance)
        {
            var (a, b, c) = (p[t[0]], p[t[1]], p[t[2]]);
            double ax = a.x - q.x, ay = a.y - q.y, bx = b.x - q.x, by = b.y - q.y, cx = c.x - q.x, cy = c.y - q.y;
            double det = (ax * ax + ay * ay) * (bx * cy - cx * by) - (bx * bx + by * by) * (ax * cy - cx * ay) + (cx * cx + cy * cy) * (ax * by - bx * ay);
            double orient = (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);
            // The tolerance is used here as a margin on the in-circle determinant, not as
            // MIConvexHull's distance from a hull plane.
            return orient > 0 ? det > tolerance : det < -tolerance;
        }
    }
}
