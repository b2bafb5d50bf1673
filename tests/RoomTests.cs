using Xunit;

public class RoomTests
{
    [Fact]
    public void RoomTagShowsAreaOfPickedPolylineAndRoomTableListsIt()
    {
        Host.Settings["RFloor"] = false;
        string output = Host.Type("PLINE", "0,0", "4000,0", "4000,3000", "C",
            "MISTNOST", "L", "Kuchyne", "1", "5,5", "TABMISTNOST", "1", "100,100", "LIST");
        Assert.Contains("attribute CISLO_MISTNOSTI = \"1.01\"", output);
        Assert.Contains("attribute PLOCHA_MISTNOSTI = \"6,00 m²\"", output);
        Assert.Contains("table 3x3", output);
        Assert.Contains("| 1.01 | Kuchyne | 6.00", output);
    }

    [Fact]
    public void OpenPolylineIsRefusedForRoomTag()
    {
        string output = Host.Type("PLINE", "0,0", "4000,0", "4000,3000", "", "MISTNOST", "L");
        Assert.Contains("Křivka není uzavřená.", output);
        Assert.Single(Host.Drawing.ModelSpaceEntities());
    }
}
