/*
 * Carries the tag, prompt, default text, visibility and text sizing from which CreateAttribute
 * builds one attribute definition.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace acad_bimtools.Utils
{
    public class BlockAttribute
    {
        public string Prompt { get; set; }
        public string Tag { get; set; }
        public string Text { get; set; }
        public Field Field { get; set; }
        public bool IsHidden { get; set; }
        public bool AbsolutelyHidden { get; set; }
        public double TextHeight { get; set; }
        public double WidthFactor { get; set; }
    }
}
