/*
 * Data for one sandwich construction, filled by deserializing the XML file; SandwichGenerator
 * reads its Scale, SandwichType, UValue, TotalWidth, Name and Materials to draw the block.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace acad_bimtools.Sandwich.Objects
{
    public class Sandwich
    {
        public string Name { get; set; }
        public string Guid { get; set; }
        public string Manufacturer { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string UValue { get; set; }
        public int SandwichType { get; set; }
        public string Xml { get; set; }
        public double TotalWidth { get; set; }
        public double Scale { get; set; }

        /// <summary>
        /// On XML serialization the list becomes a Materials element containing one Material
        /// element per item.
        /// </summary>
        [XmlArray("Materials")]
        [XmlArrayItem("Material")]
        public List<Material> Materials { get; set; }
    }
}
