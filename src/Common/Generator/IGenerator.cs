/*
 * Contract for builders that generate content into an AutoCAD document with a progress meter and a
 * transform point, then show a message.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using SolveRia_Common_CS;

namespace acad_bimtools.Common.Generator
{
    interface IGenerator
    {
        void Generate(Document targetDoc, ProgressMeter pm, Point2D transformPoint);
        void ShowMessage(Document targetDoc);
    }
}
