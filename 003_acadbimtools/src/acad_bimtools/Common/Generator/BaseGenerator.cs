/*
 * Abstract base for generators that holds a layer manager, a style manager and the extraction
 * arguments for subclasses to use. The constructors either take the managers from the caller or
 * create new ones. Generate and ShowMessage are empty virtual hooks, so a subclass that does not
 * override them does nothing. CreateLayer simply forwards to the layer manager.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using BIMTech_Common_CS;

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
        /// fileArgs stays null with this constructor, so a subclass must set it before reading it.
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

        public ObjectId CreateLayer(Document doc, string name, Color color, LineWeight lineWeight)
        {
            return this.layerManager.CreateLayer(doc, name, color, lineWeight);
        }
    }
}
