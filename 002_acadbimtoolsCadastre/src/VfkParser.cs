/*
 * Takes the fetched file path and optional units and origin settings from the argument, passes
 * them to a native routine, and returns that routine's success flag.
 */
using System;
using System.Runtime.InteropServices;
using acad_bimtools.Common;

namespace acad_bimtools.Cadastre
{
    public class VfkParser
    {
        /// <summary>
        /// The path is marshalled as a UTF-16 wide string.
        /// </summary>
        [DllImport("BIMTech_Common.dll", EntryPoint = "CadastreTools_ParseVfk", CallingConvention = CallingConvention.StdCall)]
        public static extern bool CadastreTools_ParseVfk(
            [MarshalAs(UnmanagedType.LPWStr)]string aVfkFileFullPath,
            int aUnits = 1,
            bool aOriginAtCentre = false);

        public bool CreateSvg(ExtractedFileArg vfkFile)
        {
            var file = vfkFile.DownloadFile;
            int units = 1;
            bool origin = false;

            if (vfkFile.Parameters != null)
            {
                var unitsParam = vfkFile.Parameters["units"];
                if (!Int32.TryParse(unitsParam, out units)) units = 1;

                var originParam = vfkFile.Parameters["origin"];
                // Only the exact string "1" centres the origin; any other value, including null,
                // leaves it off.
                origin = originParam == "1";
            }

            return CadastreTools_ParseVfk(file, units, origin);
        }
    }
}
