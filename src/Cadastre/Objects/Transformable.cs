using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace acad_bimtools.Cadastre.Objects
{
    /// <summary>
    /// An element with an SVG transform attribute: translate(x [y]), rotate(degrees) and scale(x [y]).
    /// </summary>
    public abstract class Transformable
    {
        [XmlAttribute("transform")]
        public string Transform { get; set; }

        /// <summary>
        /// The values of the first transform function of that name, or null when there is none.
        /// </summary>
        private double[] GetTransformValues(string name)
        {
            if (string.IsNullOrEmpty(Transform)) return null;
            var match = Regex.Match(Transform, name + @"\s*\(([^)]*)\)");
            if (!match.Success) return null;
            var parts = match.Groups[1].Value.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            return Array.ConvertAll(parts, p => double.Parse(p, CultureInfo.InvariantCulture));
        }

        public Point GetTranslation()
        {
            var values = GetTransformValues("translate");
            return values == null ? null : new Point(values[0], values.Length > 1 ? values[1] : 0);
        }

        /// <summary>
        /// The rotation in radians.
        /// </summary>
        public double GetRotation()
        {
            var values = GetTransformValues("rotate");
            return values == null ? 0 : values[0] * Math.PI / 180;
        }

        public Point GetScale()
        {
            var values = GetTransformValues("scale");
            return values == null ? null : new Point(values[0], values.Length > 1 ? values[1] : values[0]);
        }
    }
}
