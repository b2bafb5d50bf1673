using acad_bimtools.Common;
using BIMTech_Common_CS;
using System.Runtime.InteropServices;

namespace acad_bimtools.Cadastre
{
    public class VfkParser
    {
        [DllImport("BIMTech_Common.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CadastreTools_ParseVfk([MarshalAs(UnmanagedType.LPWStr)] string aVfkFileFullPath, int aUnits = 1, bool aOriginAtCentre = false);

        /// <summary>
        /// Passes the downloaded file to the native parser; units defaults to 1 and origin to false
        /// unless parameters are present.
        /// </summary>
        public bool CreateSvg(ExtractedFileArg vfkFile)
        {

            var inputFile = vfkFile.DownloadFile;
            int iUnits = 1;
            bool isOrigin = false;

            if (vfkFile.Parameters != null)
            {
                var unitsStr = vfkFile.Parameters["units"];
                // On a missing or non-numeric value TryParse sets iUnits to 0, not back to 1.
                int.TryParse(unitsStr, out iUnits);

                var origin = vfkFile.Parameters["origin"];
                // Only the exact text "1" turns on origin at centre.
                isOrigin = origin == "1";
            }

            return CadastreTools_ParseVfk(inputFile, iUnits, isOrigin);
        }
    }
}
