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
        /// unless the parameters give them.
        /// </summary>
        public bool CreateSvg(ExtractedFileArg vfkFile)
        {

            var inputFile = vfkFile.DownloadFile;
            int iUnits = 1;
            bool originAtCentre = false;

            if (vfkFile.Parameters != null)
            {
                var unitsStr = vfkFile.Parameters["units"];
                // A missing or non-numeric value keeps the default of 1.
                if (!int.TryParse(unitsStr, out iUnits)) iUnits = 1;

                var origin = vfkFile.Parameters["origin"];
                // Only the exact text "1" turns on origin at centre.
                originAtCentre = origin == "1";
            }

            return CadastreTools_ParseVfk(inputFile, iUnits, originAtCentre);
        }
    }
}
