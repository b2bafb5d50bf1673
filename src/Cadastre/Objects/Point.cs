namespace acad_bimtools.Cadastre.Objects
{
    /// <summary>
    /// A point of the cadastre SVG in file units.
    /// </summary>
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }

        public Point()
        {
        }

        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
