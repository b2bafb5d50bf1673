/*
 * Event data that bundles a downloaded file with the settings and side files a handler needs to
 * process it.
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
        /// <summary>
        /// VfkParser reads "units" and "origin" from this and uses defaults when it is null.
        /// </summary>
        public NameValueCollection Parameters { get; set; }
        public IEnumerable<string> AdditionalFiles { get; set; }
        public Point2D TransformPoint { get; set; }
        public bool UpdateZoom { get; set; }
    }
}
