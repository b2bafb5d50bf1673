using System.IO;
using System.Xml.Serialization;
using SolveRia_Common_CS.Addon;

namespace acad_bimtools.Cadastre.Objects
{
    public class Line
    {
        [XmlAttribute("x1")] public double X1 { get; set; }
        [XmlAttribute("y1")] public double Y1 { get; set; }
        [XmlAttribute("x2")] public double X2 { get; set; }
        [XmlAttribute("y2")] public double Y2 { get; set; }

        public Point GetPoint1() => new Point(X1, Y1);
        public Point GetPoint2() => new Point(X2, Y2);
    }

    public class Circle
    {
        [XmlAttribute("cx")] public double Cx { get; set; }
        [XmlAttribute("cy")] public double Cy { get; set; }
        [XmlAttribute("r")] public double R { get; set; }

        public Point GetCenter() => new Point(Cx, Cy);
    }

    /// <summary>
    /// A text; its anchors are the SVG text-anchor (start, middle, end) and dominant-baseline
    /// (baseline, middle, hanging) keywords. Id holds the parcel number on parcel layers.
    /// </summary>
    public class Label : Transformable
    {
        [XmlAttribute("id")] public string Id { get; set; }
        [XmlAttribute("x")] public double X { get; set; }
        [XmlAttribute("y")] public double Y { get; set; }
        [XmlAttribute("font-size")] public double FontSize { get; set; }
        [XmlAttribute("text-anchor")] public string HorizontalAnchor { get; set; } = "start";
        [XmlAttribute("dominant-baseline")] public string VerticalAnchor { get; set; } = "baseline";
        [XmlText] public string Text { get; set; }
    }

    /// <summary>
    /// A raster image (orthophoto); its file is delivered beside the map into the add-on's files folder.
    /// </summary>
    public class SvgImage : Transformable
    {
        [XmlAttribute("href", Namespace = Svg.XLinkNs)] public string ImageFile { get; set; }
        [XmlAttribute("x")] public double X { get; set; }
        [XmlAttribute("y")] public double Y { get; set; }

        public string ImageFilePath => Settings.Instance.FilesDir + ImageFile;
        public bool ImageFilePathExists => !string.IsNullOrEmpty(ImageFile) && File.Exists(ImageFilePath);
    }
}
