/*
 * Plain data for one layer of a sandwich, read from the XML description.
 */
namespace acad_bimtools.Sandwich.Objects
{
    public class Material
    {
        public string Name { get; set; }
        public string Hatch { get; set; }
        public double Width { get; set; }
        public int Order { get; set; }
    }
}
