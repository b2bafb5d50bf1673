/*
 * Lists the kinds of content a download can produce and the handler type that receives each
 * extracted-file event.
 */
using SolveRia_Common_CS;


namespace acad_bimtools.Common
{
    public enum AppToolType
    {
        Cadastre,
        Vfk,
        Detail,
        Sandwich,
        Update
    }

    public delegate void ExtractedFileHandler(object sender, ExtractedFileArg e);
}
