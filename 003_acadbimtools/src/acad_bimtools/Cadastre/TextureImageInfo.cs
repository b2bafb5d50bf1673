/*
 * Settings holder for a terrain texture: its path, its bottom-left corner and size in meters, and
 * its rotation in radians.
 */
namespace acad_bimtools.Cadastre
{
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
