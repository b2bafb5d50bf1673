using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    /// <summary>
    /// The delivered cadastre map. Units is the factor from file units to drawing units; the origin
    /// is the lower corner of the viewBox, which becomes the drawing's zero point.
    /// </summary>
    [XmlRoot("svg", Namespace = Ns)]
    public class Svg
    {
        public const string Ns = "http://www.w3.org/2000/svg";
        public const string XLinkNs = "http://www.w3.org/1999/xlink";

        [XmlAttribute("units")]
        public double Units { get; set; }

        [XmlAttribute("viewBox")]
        public string ViewBox { get; set; }

        [XmlElement("g", Namespace = Ns)]
        public List<Group> Groups { get; set; } = new List<Group>();

        public Point GetOrigin()
        {
            if (string.IsNullOrEmpty(ViewBox)) return new Point(0, 0);
            var parts = ViewBox.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return new Point(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// A group of the map: one drawing layer ("r,g,b" colour, line weight) and, for texts, one text style.
    /// </summary>
    public class Group : Transformable
    {
        [XmlAttribute("layer")]
        public string Layer { get; set; }

        [XmlAttribute("color")]
        public string Color { get; set; }

        [XmlAttribute("lineweight")]
        public int LineWeight { get; set; }

        [XmlAttribute("textstyle")]
        public string TextStyle { get; set; }

        [XmlAttribute("font-size")]
        public double FontSize { get; set; }

        [XmlAttribute("font-weight")]
        public string FontWeight { get; set; }

        [XmlAttribute("font-style")]
        public string FontStyle { get; set; }

        public bool IsBold => FontWeight == "bold";
        public bool IsItalic => FontStyle == "italic";

        [XmlElement("g", Namespace = Svg.Ns)]
        public List<Group> Groups { get; set; } = new List<Group>();

        [XmlElement("path", Namespace = Svg.Ns)]
        public List<Path> Paths { get; set; } = new List<Path>();

        [XmlElement("line", Namespace = Svg.Ns)]
        public List<Line> Lines { get; set; } = new List<Line>();

        [XmlElement("text", Namespace = Svg.Ns)]
        public List<Label> Labels { get; set; } = new List<Label>();

        [XmlElement("symbol", Namespace = Svg.Ns)]
        public List<Symbol> Symbols { get; set; } = new List<Symbol>();

        [XmlElement("use", Namespace = Svg.Ns)]
        public List<Use> Uses { get; set; } = new List<Use>();

        [XmlElement("image", Namespace = Svg.Ns)]
        public List<SvgImage> Images { get; set; } = new List<SvgImage>();
    }

    /// <summary>
    /// A map symbol, drawn as a block of the same name.
    /// </summary>
    public class Symbol
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlElement("desc", Namespace = Svg.Ns)]
        public string Description { get; set; }

        [XmlElement("path", Namespace = Svg.Ns)]
        public List<Path> Paths { get; set; }

        [XmlElement("circle", Namespace = Svg.Ns)]
        public List<Circle> Circles { get; set; }

        [XmlElement("line", Namespace = Svg.Ns)]
        public List<Line> Lines { get; set; }
    }

    /// <summary>
    /// An insert of a symbol (href "#symbol id") at x, y plus its translation.
    /// </summary>
    public class Use : Transformable
    {
        [XmlAttribute("href", Namespace = Svg.XLinkNs)]
        public string Href { get; set; }

        [XmlAttribute("x")]
        public double X { get; set; }

        [XmlAttribute("y")]
        public double Y { get; set; }

        public string GetSymbolId() => (Href ?? "").TrimStart('#');

        public Point GetPosition()
        {
            var translation = GetTranslation() ?? new Point(0, 0);
            return new Point(X + translation.X, Y + translation.Y);
        }
    }
}
