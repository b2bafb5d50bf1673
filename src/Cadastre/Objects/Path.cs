/*
 * Reads the SVG path data into subpaths of absolute points, tokenizing Data afresh on every call,
 * so results follow any later change to it. Closed and GetPoints look only at the first subpath,
 * while GetSubPaths rewrites each subpath as a standalone path of M and L commands when there are
 * at least two. A command letter stays in force for the numbers after it, with a moveto turning
 * into a lineto. Arc segments keep their radii and flags plus a bulge worked out from the previous
 * point and the end point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    /// <summary>
    /// An SVG path. Its data (M, L, H, V, A and Z, absolute or relative) is read into segments; the
    /// main outline is the first subpath, and a path with several subpaths (a parcel with holes)
    /// gives each of them as a path of its own.
    /// </summary>
    public class Path
    {
        [XmlAttribute("id")] public string Id { get; set; }
        [XmlAttribute("d")] public string Data { get; set; }
        [XmlAttribute("style")] public string Style { get; set; }

        /// <summary>
        /// False also when Data is empty or null, since there is then no subpath.
        /// </summary>
        public bool Closed => GetSubPathSegments().FirstOrDefault()?.Closed ?? false;

        public IEnumerable<Point> GetPoints() =>
            GetSubPathSegments().FirstOrDefault()?.Segments.Select(s => s.Coords) ?? Enumerable.Empty<Point>();

        public IEnumerable<Path> GetSubPaths()
        {
            var subPaths = GetSubPathSegments();
            // A path with a single outline yields nothing here, not a copy of itself.
            if (subPaths.Count < 2) return Enumerable.Empty<Path>();
            // Relative subpaths start from the end of the one before, so each is written out with
            // absolute points.
            return subPaths.Select(sub => new Path
            {
                Id = Id,
                Style = Style,
                Data = "M" + string.Join(" L", sub.Segments.Select(s =>
                    s.Coords.X.ToString(CultureInfo.InvariantCulture) + "," + s.Coords.Y.ToString(CultureInfo.InvariantCulture))) + (sub.Closed ? " Z" : "")
            });
        }

        private class SubPath
        {
            public List<PathSegment> Segments = new List<PathSegment>();
            public bool Closed;
        }

        private List<SubPath> GetSubPathSegments()
        {
            var result = new List<SubPath>();
            // Commas and whitespace match nothing and drop out, while signs and exponents stay
            // with their number, so "M10,20l5-3" gives M, 10, 20, l, 5, -3.
            var tokens = Regex.Matches(Data ?? "", @"[MmLlHhVvAaZz]|[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?").Cast<Match>().Select(m => m.Value).ToList();
            var current = new Point(0, 0);
            var start = current;
            SubPath sub = null;
            char command = 'M';
            int i = 0;
            double Next() => double.Parse(tokens[i++], CultureInfo.InvariantCulture);
            while (i < tokens.Count)
            {
                // A number where a letter could stand repeats the last command, as SVG allows.
                if (char.IsLetter(tokens[i][0])) command = tokens[i++][0];
                bool relative = char.IsLower(command);
                var segment = new PathSegment();
                switch (char.ToUpper(command))
                {
                    case 'Z':
                        if (sub != null) sub.Closed = true;
                        current = start;
                        // No segment is stored for Z: the closing edge back to the subpath's start
                        // shows only through Closed. Because continue skips the moveto check, a Z
                        // before any M is ignored.
                        continue;
                    case 'M':
                        sub = new SubPath();
                        result.Add(sub);
                        // A relative first moveto counts from (0,0); a later one counts from the
                        // current point, which after Z is the previous subpath's start.
                        segment.Coords = relative ? new Point(current.X + Next(), current.Y + Next()) : new Point(Next(), Next());
                        start = segment.Coords;
                        // Further pairs after a moveto are lines.
                        command = relative ? 'l' : 'L';
                        break;
                    case 'L':
                        segment.Coords = relative ? new Point(current.X + Next(), current.Y + Next()) : new Point(Next(), Next());
                        break;
                    case 'H':
                        // From (10,20), h5 gives (15,20) and H5 gives (5,20).
                        segment.Coords = new Point(relative ? current.X + Next() : Next(), current.Y);
                        break;
                    case 'V':
                        segment.Coords = new Point(current.X, relative ? current.Y + Next() : Next());
                        break;
                    case 'A':
                        segment.IsArc = true;
                        segment.ArcParams = new ArcParams { Rx = Next(), Ry = Next(), Rotation = Next(), LargeArc = Next() != 0, Sweep = Next() != 0 };
                        segment.Coords = relative ? new Point(current.X + Next(), current.Y + Next()) : new Point(Next(), Next());
                        segment.ArcParams.CalculateBulge(current, segment.Coords);
                        break;
                    default:
                        throw new FormatException("Unsupported path command " + command + " in path " + Id);
                }

                if (sub == null) throw new FormatException("Path " + Id + " does not start with a moveto");
                sub.Segments.Add(segment);
                current = segment.Coords;
            }

            return result;
        }
    }
}
