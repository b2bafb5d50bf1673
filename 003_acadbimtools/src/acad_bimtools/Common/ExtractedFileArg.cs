/*
 * Event payload that bundles a downloaded file path, an XML file path, a tool type, name-value
 * parameters, extra file paths, a 2D transform point and a zoom flag. Every property is freely
 * settable, and none is checked.
 */
using BIMTech_Common_CS;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace acad_bimtools.Common
{
    public class ExtractedFileArg : EventArgs
    {
        public string DownloadFile { get; set; }
        public string XmlFile { get; set; }
        public AppToolType AppToolType { get; set; }
        public NameValueCollection Parameters { get; set; }
        public IEnumerable<string> AdditionalFiles { get; set; }
        public Point2D TransformPoint { get; set; }
        public bool UpdateZoom { get; set; }
        public ExtractedFileArg() { }
    }
}
