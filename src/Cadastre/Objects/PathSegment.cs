using System;

namespace acad_bimtools.Cadastre.Objects
{
    public class PathSegment
    {
        public Point Coords { get; set; }
        public bool IsArc { get; set; }
        public ArcParams ArcParams { get; set; }

        public PathSegment()
        {
        }
    }

    public class ArcParams
    {
        public double Rx { get; set; }
   
        public double Ry { get; set; }

        public double Rotation { get; set; }

        public bool LargeArc { get; set; }

        public bool Sweep { get; set; }

        public double Bulge { get; private set; }

        public void CalculateBulge(Point start, Point end)
        {
            //如果x和y半径不同，则使用半径值的平均值作为圆弧的半径值
            double r = (this.Rx + this.Ry) / 2;
            //计算圆弧起点与终点的距离
            double a = Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2));
            // Chord a and radius r give the swept angle, e.g. a = r gives theta = 2*asin(0.5) = 60
            // degrees; a chord longer than 2r scales the radius up to a/2, a half circle.
            double theta = 2 * Math.Asin(Math.Min(1, a / 2 / r));
            // LargeArc takes the other way round the circle, e.g. 360 - 60 = 300 degrees.
            if (LargeArc)
                theta = 2 * Math.PI - theta;
            // Bulge is tan(theta/4), so a 180 degree arc gives 1.
            this.Bulge = Math.Tan(theta / 4);
            // A false Sweep flips the bulge sign to reverse the arc direction.
            if (!Sweep)
                Bulge = -Bulge;
        }

        public ArcParams()
        {
        }
    }
}
