/*
 * Abstract base for generators that keeps a layer manager, a style manager and the file arguments
 * for subclasses. Generate and ShowMessage are empty virtual hooks for subclasses to override.
 */
using BIMTech_Common_CS;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Colors;

namespace acad_bimtools.Common.Generator
{
    public abstract class BaseGenerator : IGenerator
    {
        protected LayerManager layerManager;
        protected StyleManager styleManager;
        protected ExtractedFileArg fileArgs;

        public BaseGenerator(LayerManager layerManager, StyleManager styleManager, ExtractedFileArg fileArgs)
        {
            this.layerManager = layerManager;
            this.styleManager = styleManager;
            this.fileArgs = fileArgs;
        }

        public BaseGenerator(ExtractedFileArg fileArgs)
        {
            this.layerManager = new LayerManager();
            this.styleManager = new StyleManager();
            this.fileArgs = fileArgs;
        }

        /// <summary>
        /// This constructor leaves fileArgs null, so a subclass built this way has no file
        /// arguments unless it sets them.
        /// </summary>
        public BaseGenerator()
        {
            this.layerManager = new LayerManager();
            this.styleManager = new StyleManager();
        }

        public virtual void Generate(Document targetDoc, ProgressMeter pm, Point2D transformPoint)
        {
        }

        public virtual void ShowMessage(Document targetDoc)
        {

        }

        /// <summary>
        /// Delegates to the held layer manager and always passes false for its two trailing flags.
        /// </summary>
        public ObjectId CreateLayer(Document doc, string name, Color color, LineWeight lineWeight)
        {
            return layerManager.CreateLayer(doc, name, color, lineWeight, false, false);
        }
    }
}
