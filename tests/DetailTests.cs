/*
 * Places a wall detail as a scaled block at a picked point, and checks that cancelling the point
 * adds nothing.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;

public class DetailTests
{
    [Fact]
    public void DetailIsPlacedAsScaledBlockWhereUserPoints()
    {
        // This detail goes into its own drawing, because Host.Type opens a new one for each call;
        // Single counts only the second placement.
        Host.Type("DETAILY", "0,0");
        string output = Host.Type("DETAILY", "100,200", "LIST");
        Assert.Single(Host.Drawing.ModelSpaceEntities());
        Assert.DoesNotContain(SolveRia_Common_CS.LocalizationManager.GetString("ErrDuringGen"), output);
        Assert.Contains("block \"Wall base detail\" at (100,200,0) scale 0.5", output);
        Assert.Contains("DBText layer \"DET_text\" \"Insulation 100 mm\"", output);
    }

    [Fact]
    public void CancelledPointLeavesDrawingUnchanged()
    {
        // An empty answer cancels the point prompt, and the detail's block definition is not added
        // either.
        Host.Type("BTDETAILS", "");
        Assert.Empty(Host.Drawing.ModelSpaceEntities());
        Assert.DoesNotContain(Host.Drawing.AllObjects.OfType<BlockTableRecord>(), b => b.Name == "Wall base detail");
    }
}
