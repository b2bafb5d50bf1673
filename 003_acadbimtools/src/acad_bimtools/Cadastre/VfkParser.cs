/*
 * Reads units and origin settings from the file's optional parameters, then passes them with the
 * downloaded file's path to a native parsing function and returns its boolean result.
 */
using acad_bimtools.Common;
using System.Runtime.InteropServices;

namespace acad_bimtools.Cadastre
{
    public class VfkParser
    {
        [DllImport("BIMTech_Common.dll", EntryPoint = "CadastreTools_ParseVfk", CallingConvention = CallingConvention.StdCall)]
        public extern static bool CadastreTools_ParseVfk([MarshalAs(UnmanagedType.LPWStr)] string aVfkFileFullPath, int aUnits = 1, bool aOriginAtCentre = false);

        public bool CreateSvg(ExtractedFileArg vfkFile)
        {
            string vfkFileFullPath = vfkFile.DownloadFile;
            int units = 1;
            bool originAtCentre = false;
            if (vfkFile.Parameters != null)
            {
                if (!int.TryParse(vfkFile.Parameters["units"], out units)) units = 1;
                // Only the exact value "1" sets the origin-at-centre flag; any other value leaves
                // it false.
                originAtCentre = (vfkFile.Parameters["origin"] == "1");
            }
            return CadastreTools_ParseVfk(vfkFileFullPath, units, originAtCentre);
        }
    }
}
