/*
 * Checks the cadastral map commands from start to finish. Maps come from the default catalogue,
 * from a temporary catalogue folder written into config.ini, or from a VFK delivery. Each test
 * reads the LIST output and the entities left in model space. Parcel reads the parcel id that
 * MapGenerator keeps in each entity's extension dictionary, which ties boundaries and labels to
 * their parcels. Other checks cover terrain materials with two maps in one drawing, arc bulges,
 * decimal offsets under a comma-decimal culture, errors from broken deliveries, and Generate
 * called on an SVG without a progress meter.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Xunit;

public class CadastreTests
{
    /// <summary>
    /// Folder beside the test binaries that holds the sample deliveries.
    /// </summary>
    static readonly string resources = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources");

    /// <summary>Types the lines with config.ini's catalogue set to the folder (none: the default catalogue).</summary>
    static string TypeWithCatalogue(string catalogue, params string[] lines)
    {
        // A null catalogue writes no config, so the default catalogue is used. The finally removes
        // config.ini, so later tests start without one.
        if (catalogue != null) Host.WriteConfig("catalogue=" + catalogue + "\n");
        try { return Host.Type(lines); }
        finally { File.Delete(Host.ConfigFile); }
    }

    /// <summary>
    /// MapGenerator is built without a file only to reach GetExtensionDict, and the stored Int64
    /// value is converted to long.
    /// </summary>
    static long Parcel(Entity e) => Convert.ToInt64(new acad_bimtools.Cadastre.MapGenerator(null)
        .GetExtensionDict(Application.DocumentManager.MdiActiveDocument, "parcel", e.ObjectId, DxfCode.Int64));

    [Fact]
    public void KatastrDrawsTheDeliveredMapAtItsTransformWithParcelIdsImageAndTerrain()
    {
        string output = TypeWithCatalogue(null, "KATASTR", "LIST");
        Assert.Contains("Layers: 0, BT_ortofoto, BT_hranice_parcel, BT_text_parcel, BT_budovy, BT_znacky", output);
        // The square spans 510 to 550 by 310 to 350, so 40 x 40 gives an area of 1600.
        Assert.Contains("Polyline layer \"BT_hranice_parcel\" closed 4 vertices (510,310) (550,310) (550,350) (510,350) area 1600", output);
        Assert.Contains("Polyline layer \"BT_hranice_parcel\" closed 3 vertices (520,320) (530,320) (530,330)", output);
        Assert.Contains("DBText layer \"BT_text_parcel\" \"101/1\" at (540,340,0) height 2.5", output);
        Assert.Contains("Line layer \"BT_budovy\" from (500,355,0) to (600,355,0)", output);
        Assert.Contains("block \"BT_symbol_2001\" at (550,310,0)", output);
        Assert.Contains("image " + Path.Combine(SolveRia_Common_CS.Settings.Instance.FilesDir, "ortho_4a3fa9f53a7a8da7afe9f4ffa5b94620.png") + " at (500,300,0) size 100 x 100", output);
        Assert.Contains("PolyFaceMesh layer \"0\" 5 vertices 4 faces material TerrainTextureMaterial", output);
        Assert.Contains("Command: ._zoom _e", output);
        Assert.Contains(SolveRia_Common_CS.LocalizationManager.GetString("MsgCadastreDone"), output);
        var parcels = Host.Drawing.ModelSpaceEntities().Where(e => e.Layer == "BT_hranice_parcel" || e.Layer == "BT_text_parcel");
        // Both boundaries and labels carry ids in model-space order: parcel 1001 owns three of
        // these entities and parcel 1002 owns two.
        Assert.Equal(new long[] { 1001, 1001, 1002, 1001, 1002 }, parcels.Select(Parcel));

        // A second map with its terrain in the same drawing: both terrains' materials stay in the drawing's material dictionary.
        TypeWithCatalogue(null, "KATASTR", "KATASTR");
        using (var tr = Host.Drawing.TransactionManager.StartTransaction())
        {
            var materials = (DBDictionary)tr.GetObject(Host.Drawing.MaterialDictionaryId, OpenMode.ForRead);
            var meshes = Host.Drawing.ModelSpaceEntities().OfType<PolyFaceMesh>().ToList();
            Assert.Equal(2, meshes.Count);
            // Each mesh's material must be an entry of the material dictionary, so the second map
            // must not have dropped the first map's material.
            Assert.All(meshes, m => Assert.True(materials.Contains(m.MaterialId)));
        }

        // Arcs of the path data: a large one sweeps 300 degrees, not 60; radii too small for the chord give a half circle.
        var arc = new acad_bimtools.Cadastre.Objects.ArcParams { Rx = 10, Ry = 10, LargeArc = true, Sweep = true };
        arc.CalculateBulge(new acad_bimtools.Cadastre.Objects.Point(0, 0), new acad_bimtools.Cadastre.Objects.Point(10, 0));
        // A chord of 10 on radius 10 subtends 60 degrees; the large-arc flag takes 360 - 60 = 300,
        // and the bulge is tan(300/4) = tan(75°), about 3.732.
        Assert.Equal(Math.Tan(Math.PI * 300 / 180 / 4), arc.Bulge, 9);
        arc = new acad_bimtools.Cadastre.Objects.ArcParams { Rx = 2, Ry = 2, Sweep = true };
        arc.CalculateBulge(new acad_bimtools.Cadastre.Objects.Point(0, 0), new acad_bimtools.Cadastre.Objects.Point(10, 0));
        // Radius 2 cannot span a chord of 10, so the radius grows to half the chord, 5; a half
        // circle gives bulge tan(180/4) = 1.
        Assert.Equal(1, arc.Bulge, 9);
    }

    [Fact]
    public void MapsOfOneSizeOrInAnArchivesSubfolderAreAllDrawnAtTheirDecimalOffsetsOverALongPointFile()
    {
        // A unique folder keeps parallel or repeated runs apart.
        var dir = Path.Combine(Path.GetTempPath(), "cadastre_test_" + Guid.NewGuid().ToString("N"));
        string cadastre = Path.Combine(dir, "cadastre"), packed = Path.Combine(dir, "packed", "west");
        Directory.CreateDirectory(cadastre);
        Directory.CreateDirectory(packed);
        // Builds an SVG holding one triangle, whose path id is the parcel id that Parcel reads
        // back.
        string Map(int id) => "<svg xmlns=\"http://www.w3.org/2000/svg\" units=\"1\" viewBox=\"0 0 100 100\"><g layer=\"BT_hranice_parcel\" color=\"255,0,0\">" +
            "<path id=\"" + id + "\" d=\"M10,10 L20,10 L20,20 Z\" style=\"stroke:#ff0000\"/></g></svg>";
        var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
        string terrain = Path.Combine(SolveRia_Common_CS.Settings.Instance.FilesDir, "4a3fa9f53a7a8da7afe9f4ffa5b94620.txt");
        try
        {
            File.WriteAllText(Path.Combine(cadastre, "north.svg"), Map(3001));
            File.WriteAllText(Path.Combine(cadastre, "south.svg"), Map(3002));
            File.WriteAllText(Path.Combine(packed, "west.svg"), Map(3003));
            // The offset file of the archived map holds decimal values to shift it by.
            File.WriteAllText(Path.Combine(packed, "west.transform"), "100.5,200.25");
            // Zipping the folder that contains packed puts the map into a west subfolder inside
            // west.zip.
            System.IO.Compression.ZipFile.CreateFromDirectory(Path.GetDirectoryName(packed), Path.Combine(cadastre, "west.zip"));
            // 32770 terrain points: the five of the sample, surveyed again and again (as many distinct ones take minutes to triangulate here).
            File.WriteAllLines(Path.Combine(cadastre, Path.GetFileName(terrain)), Enumerable.Repeat(new[] { "500,300,250", "600,300,252", "600,360,255", "500,360,251", "550,330,258" }, 6554).SelectMany(p => p));
            // German culture writes decimals with a comma, so "100.5,200.25" must still be read as
            // two point-decimal numbers.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            string output = TypeWithCatalogue(dir, "BTCADASTRE", "LIST");
            // All three maps are drawn, both the loose ones and the one inside the archive.
            Assert.Equal(new long[] { 3001, 3002, 3003 }, Host.Drawing.ModelSpaceEntities().Where(e => e.Layer == "BT_hranice_parcel").Select(Parcel).OrderBy(id => id));
            // The archived triangle M10,10 L20,10 L20,20 moved by (100.5,200.25) becomes
            // (110.5,210.25) (120.5,210.25) (120.5,220.25).
            Assert.Contains("closed 3 vertices (110.5,210.25) (120.5,210.25) (120.5,220.25)", output);
            // One terrain mesh is drawn for each of the three maps.
            Assert.Equal(3, output.Split('\n').Count(l => l.Contains("PolyFaceMesh layer \"0\" 5 vertices 4 faces [")));
        }
        finally
        {
            // Restores the culture even when an assert fails, so later tests parse numbers as
            // before.
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            Directory.Delete(dir, true);
            File.Delete(terrain);
        }
    }

    [Fact]
    public void DeliveredVfkIsTurnedIntoSvgByTheNativeParserAndItsParcelsDrawn()
    {
        string output = TypeWithCatalogue(Path.Combine(resources, "samples", "vfk"), "BTCADASTRE", "LIST");
        Assert.Contains("Polyline layer \"BT_hranice_parcel\" closed 4 vertices (-744100,-1043200) (-744080,-1043200) (-744080,-1043230) (-744100,-1043230) area 600", output);
        Assert.Contains("Polyline layer \"BT_hranice_parcel\" closed 4 vertices (-744080,-1043200) (-744080,-1043230) (-744060,-1043230) (-744060,-1043200) area 600", output);
        Assert.Contains("DBText layer \"BT_text_parcel\" \"105/1\" at (-744090,-1043215,0)", output);
        Assert.Contains("DBText layer \"BT_text_parcel\" \"106\" at (-744070,-1043215,0)", output);
        // Each of parcels 2001 and 2002 has one 20 x 30 boundary (area 600) and one label.
        Assert.Equal(new long[] { 2001, 2002, 2001, 2002 }, Host.Drawing.ModelSpaceEntities().Select(Parcel));
    }

    [Fact]
    public void BadDeliveryEndsInAnErrorMessageAndAnEmptyOneDrawsNothing()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cadastre_test_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "cadastre"));
        try
        {
            // An empty cadastre folder prints nothing between the two prompts.
            Assert.Equal("Command: BTCADASTRE\nCommand:", TypeWithCatalogue(dir, "BTCADASTRE").Trim());
            // Cut-off XML that cannot be parsed.
            File.WriteAllText(Path.Combine(dir, "cadastre", "map.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\"><g layer=");
            // A VFK file with a header and no data records.
            File.WriteAllText(Path.Combine(dir, "cadastre", "map.vfk"), "&HVERZE;\"5.4\"\n&K\n");
            string output = TypeWithCatalogue(dir, "BTCADASTRE");
            string error = SolveRia_Common_CS.LocalizationManager.GetString("ErrDuringGen");
            // The broken SVG is reported with the XML parser's message.
            Assert.Contains(error + ":\nThere is an error in XML document", output);
            // The empty VFK gives the "data not generated" message and no drawing.
            Assert.Contains(error + ":\n\n" + SolveRia_Common_CS.LocalizationManager.GetString("ErrCadastreDataNotGenerated"), output);
            Assert.Empty(Host.Drawing.ModelSpaceEntities());
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void GenerateWithoutAProgressMeterDrawsPathsAndTwoNewSymbols()
    {
        var svg = Path.Combine(Path.GetTempPath(), "cadastre_test_" + Guid.NewGuid().ToString("N") + ".svg");
        // One path plus two symbols, each used once by its own use element.
        File.WriteAllText(svg, "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" units=\"1\"><g layer=\"BT_znacky\" color=\"0,128,0\">"
            + "<path d=\"M0,0 L4,0 L4,3 Z\" style=\"stroke:red\"/><symbol id=\"S1\"><circle cx=\"0\" cy=\"0\" r=\"1\"/></symbol><symbol id=\"S2\"><circle cx=\"0\" cy=\"0\" r=\"2\"/></symbol>"
            + "<use xlink:href=\"#S1\" x=\"1\" y=\"1\"/><use xlink:href=\"#S2\" x=\"2\" y=\"2\"/></g></svg>");
        try
        {
            Host.Type();
            // Generate is called directly on the SVG without the command's progress meter.
            new acad_bimtools.Cadastre.MapGenerator(new acad_bimtools.Common.ExtractedFileArg { DownloadFile = svg })
                .Generate(Application.DocumentManager.MdiActiveDocument);
            // The path becomes a polyline, and each symbol use becomes a block reference.
            Assert.Equal(new[] { "Polyline", "BlockReference", "BlockReference" }, Host.Drawing.ModelSpaceEntities().Select(e => e.GetType().Name));
        }
        finally { File.Delete(svg); }
    }
}
