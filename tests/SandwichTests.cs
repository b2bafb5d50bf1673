/*
 * BTSANDWICHES, also reached as SENDVICE, places a catalogue construction as a block with hatched
 * layers and labels. It puts the hatch folder on the support path. A copy of the catalogue at
 * scale 50 moves the labels.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;

public class SandwichTests
{
    [Fact]
    public void SandwichesDrawsDeliveredConstructionWithHatchFolderOnSupportPathOnce()
    {
        // The first run is in a separate drawing, so the hatch folder is offered to the support
        // path twice, and Single checks that it was added only once.
        Host.Type("SENDVICE", "0,0");
        string output = Host.Type("BTSANDWICHES", "10,20", "LIST");
        Assert.Contains("Layers: 0, BT_Vrstvy_konstrukce, BT_Popis_konstrukce, BT_Srafy", output);
        Assert.Contains("BlockReference layer \"0\" block \"Sample wall\" at (10,20,0)", output);
        Assert.Contains("attribute CELKOVA_TLOUSTKA = \"Tloušťka 325 mm\"", output);
        // The layer widths of 15, 250 and 60 add up to the 325 mm in the thickness attribute, as
        // the hatch loops from 0 to 15, 265 and 325 show.
        Assert.Contains("Hatch layer \"BT_Srafy\" pattern SAMPLE_PLASTER scale 25 loops (0,0,0) (15,0,0) (15,1000,0) (0,1000,0)", output);
        Assert.Contains("pattern SAMPLE_BRICK scale 25 loops (15,0,0) (265,0,0)", output);
        Assert.Contains("pattern SAMPLE_INSULATION scale 25 loops (265,0,0) (325,0,0)", output);
        Assert.Contains("MText layer \"BT_Popis_konstrukce\" \"Insulation\" at (550,200,0)", output);
        Assert.Contains("MText layer \"BT_Popis_konstrukce\" \"250 mm\" at (1000,300,0)", output);

        var files = ((Autodesk.AutoCAD.Interop.AcadApplication)Application.AcadApplication).Preferences.Files;
        Assert.Single(files.SupportPath.Split(';'), d => d == SolveRia_Common_CS.Settings.Instance.HatchDir);
    }

    [Fact]
    public void AtScale50TheThicknessColumnEndsOneNameWidthRightOfTheNames()
    {
        var dir = Path.Combine(Path.GetTempPath(), "sandwich_test_" + Guid.NewGuid().ToString("N"));
        var sandwiches = Path.Combine(dir, "sandwiches");
        Directory.CreateDirectory(sandwiches);
        try
        {
            // Copies each catalogue file with only its scale changed from 25 to 50.
            foreach (var f in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "catalogue", "sandwiches")))
                File.WriteAllText(Path.Combine(sandwiches, Path.GetFileName(f)), File.ReadAllText(f).Replace("<Scale>25</Scale>", "<Scale>50</Scale>"));
            Host.WriteConfig("catalogue=" + dir + "\n");
            string output = Host.Type("BTSANDWICHES", "0,0", "LIST");
            // Compared with the scale 25 run, the label positions double: (550,200) becomes
            // (1100,400) and (1000,300) becomes (2000,600).
            Assert.Contains("MText layer \"BT_Popis_konstrukce\" \"Insulation\" at (1100,400,0) height 100", output);
            Assert.Contains("MText layer \"BT_Popis_konstrukce\" \"250 mm\" at (2000,600,0) height 100", output);
        }
        finally { File.Delete(Host.ConfigFile); Directory.Delete(dir, true); }
    }
}
