/*
 * Draws closed outlines with PLINE, tags them with MISTNOST, lists them with TABMISTNOST, and
 * checks the attributes, the table rows and the messages.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

public class RoomTests
{
    [Fact]
    public void RoomTagShowsAreaOfPickedPolylineAndRoomTableListsIt()
    {
        // Saved settings persist between tests, so RFloor is set explicitly.
        Host.Settings["RFloor"] = false;
        string output = Host.Type("PLINE", "0,0", "4000,0", "4000,3000", "C",
            "MISTNOST", "L", "Kuchyne", "1", "5,5", "TABMISTNOST", "1", "100,100", "LIST");
        Assert.Contains("attribute CISLO_MISTNOSTI = \"1.01\"", output);
        // The closed triangle has an area of half of 4000 x 3000 = 6,000,000, shown as 6,00 m².
        Assert.Contains("attribute PLOCHA_MISTNOSTI = \"6,00 m²\"", output);
        Assert.Contains("table 3x3", output);
        // The table prints the area with a decimal point, while the tag uses a comma.
        Assert.Contains("| 1.01 | Kuchyne | 6.00", output);
    }

    [Fact]
    public void RoomsOfLevel10AreNotNumberedOrListedOnLevel1AndARoomWithoutOutlineIsReported()
    {
        Host.Settings["RFloor"] = false;
        string output = Host.Type("PLINE", "0,0", "4000,0", "4000,3000", "C", "MISTNOST", "L", "Sal", "10", "5,5",
            "PLINE", "0,0", "2000,0", "2000,3000", "C", "MISTNOST", "L", "Pokoj", "1", "5,5", "TABMISTNOST", "1", "100,100", "LIST");
        Assert.Contains("attribute CISLO_MISTNOSTI = \"10.01\"", output);
        Assert.Contains("attribute CISLO_MISTNOSTI = \"1.01\"", output);
        Assert.Contains("table 3x3", output);
        // Only the level-1 room counts: half of 2000 x 3000 gives 3,00.
        Assert.Contains("| Celkem | 3,00", output);
        using (var tx = Host.Drawing.TransactionManager.StartTransaction())
        {
            var outline = Host.Drawing.ModelSpaceEntities().OfType<Polyline>().Last();
            // Erases the last polyline, the outline of room 1.01.
            tx.GetObject(outline.ObjectId, OpenMode.ForWrite).Erase();
            tx.Commit();
        }
        // TypeMore keeps the same drawing, so the tag remains while its outline is gone.
        Assert.Contains("Obrys místnosti 1.01 nebyl nalezen", Host.TypeMore("TABMISTNOST", "1", "100,100"));
    }

    [Fact]
    public void OpenPolylineIsRefusedForRoomTag()
    {
        // The empty line ends PLINE without closing it.
        string output = Host.Type("PLINE", "0,0", "4000,0", "4000,3000", "", "MISTNOST", "L");
        Assert.Contains("Křivka není uzavřená.", output);
        // Only the open polyline remains, so no room tag was added.
        Assert.Single(Host.Drawing.ModelSpaceEntities());
    }
}
