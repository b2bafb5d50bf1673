using Autodesk.AutoCAD.ApplicationServices;
using Xunit;

public class SandwichTests
{
    [Fact]
    public void SandwichesDrawsDeliveredConstructionWithHatchFolderOnSupportPathOnce()
    {
        Host.Type("SENDVICE", "0,0");
        string output = Host.Type("BTSANDWICHES", "10,20", "LIST");
        Assert.Contains("Layers: 0, BT_Vrstvy_konstrukce, BT_Popis_konstrukce, BT_Srafy", output);
        Assert.Contains("BlockReference layer \"0\" block \"Sample wall\" at (10,20,0)", output);
        Assert.Contains("attribute CELKOVA_TLOUSTKA = \"Tloušťka 325 mm\"", output);
        Assert.Contains("Hatch layer \"BT_Srafy\" pattern SAMPLE_PLASTER scale 25 loops (0,0,0) (15,0,0) (15,1000,0) (0,1000,0)", output);
        Assert.Contains("pattern SAMPLE_BRICK scale 25 loops (15,0,0) (265,0,0)", output);
        Assert.Contains("pattern SAMPLE_INSULATION scale 25 loops (265,0,0) (325,0,0)", output);
        Assert.Contains("MText layer \"BT_Popis_konstrukce\" \"Insulation\" at (550,200,0)", output);
        Assert.Contains("MText layer \"BT_Popis_konstrukce\" \"250 mm\" at (1000,300,0)", output);

        var files = ((Autodesk.AutoCAD.Interop.AcadApplication)Application.AcadApplication).Preferences.Files;
        Assert.Single(files.SupportPath.Split(';'), d => d == SolveRia_Common_CS.Settings.Instance.HatchDir);
    }
}
