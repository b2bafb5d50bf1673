using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartWritesAliasesLoadsMenuAndRunsTypedCommands()
    {
        string output = Host.Type("PLINE", "0,0", "4,0", "4,3", "C", "LIST", "MENUS");
        Assert.Contains("Polyline layer \"0\" closed 3 vertices (0,0) (4,0) (4,3) area 6", output);
        Assert.Matches(@"^[0-9a-f]{32}$", acad_bimtools.App.userHash);

        string pgp = File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "support", "acad.pgp"));
        Assert.Single(Regex.Matches(pgp, @"^KATASTR,\s+\*BTCADASTRE$", RegexOptions.Multiline).Cast<Match>());
        Assert.Contains("macro \"Cadastral Maps\" ^C^C_BTCADASTRE", output);
        Assert.Contains("ribbon \"Katastrální mapy\" -> ^C^C_BTCADASTRE", output);
    }
}
