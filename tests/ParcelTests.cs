/*
 * Puts a temporary folder first on PATH with an xdg-open script that appends its argument to
 * opened.txt, so every page the add-in opens is recorded. It then picks a parcel boundary and a
 * building outline with PARCELA.
 */
using System;
using System.IO;
using Xunit;

public class ParcelTests
{
    [Fact]
    public void ParcelOpensLandRegisterPageOfPickedParcelAndNothingForOtherEntities()
    {
        var dir = Path.Combine(Path.GetTempPath(), "opener_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        string opened = Path.Combine(dir, "opened.txt"), path = Environment.GetEnvironmentVariable("PATH");
        File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
        // The script must be executable to be found and run.
        System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
        try
        {
            // 16: the first parcel's boundary (id 1001), 25: a building outline (no parcel id).
            Host.Type("KATASTR", "PARCELA", "16", "PARCELA", "25");
            // Exactly one line is recorded: the building outline has no parcel id and opens
            // nothing.
            Assert.Equal(new[] { "http://nahlizenidokn.cuzk.cz/ZobrazObjekt.aspx?&typ=parcela&id=1001" }, File.ReadAllLines(opened));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(dir, true); }
    }
}
