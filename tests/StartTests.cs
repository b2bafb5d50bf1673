/*
 * Checks what the add-in does at startup. The user hash is set, acad.pgp holds each alias once,
 * the menu and ribbon run BTCADASTRE, and rewriting the aliases keeps lines added after the alias
 * block.
 */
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
        // The user hash is 32 lowercase hex characters.
        Assert.Matches(@"^[0-9a-f]{32}$", acad_bimtools.App.userHash);

        string pgp = File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "support", "acad.pgp"));
        // The alias line appears exactly once, even after earlier starts.
        Assert.Single(Regex.Matches(pgp, @"^KATASTR,\s+\*BTCADASTRE$", RegexOptions.Multiline).Cast<Match>());
        Assert.Contains("macro \"Cadastral Maps\" ^C^C_BTCADASTRE", output);
        Assert.Contains("ribbon \"Katastrální mapy\" -> ^C^C_BTCADASTRE", output);
    }

    [Fact]
    public void NextStartKeepsWhatFollowsTheAliasBlockAndRewritesOnlyTheBlock()
    {
        Host.Type();
        string file = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "support", "acad.pgp");
        string pgp = File.ReadAllText(file);
        try
        {
            // Adds a line after the alias block, as a user might.
            File.AppendAllText(file, "XX,        *LIST\n");
            var writeAliases = typeof(acad_bimtools.App).GetMethod("ReloadLocalization", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Running the rewrite twice checks that a repeat neither duplicates the block nor
            // loses the added line.
            writeAliases.Invoke(acad_bimtools.App.mainApp, null);
            writeAliases.Invoke(acad_bimtools.App.mainApp, null);
            // The added line ends up before the localized-alias marker, with the rest of the file
            // unchanged.
            Assert.Equal(pgp.Insert(pgp.IndexOf("; SolveRia localized aliases"), "XX,        *LIST\n"), File.ReadAllText(file));
        }
        finally { File.WriteAllText(file, pgp); }
    }
}
