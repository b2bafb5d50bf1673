/*
 * Runs add-in commands through Host.Type and checks three things. BTSETTINGS stores the delivered
 * project settings in the drawing and shows them on the next run. RAZITKO opens a page. A proxy
 * set in config.ini brings up a login form. AnswerProxyLogin watches the open forms on a WinForms
 * timer while a command runs. It fills in the login form and closes it with OK or Cancel, so a
 * test can count how many times the form was shown and then read what the add-in's saved settings
 * kept.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class AddonTests
{
    [Fact]
    public void SettingsPageStoresDeliveredProjectSettingsInDrawingAndShowsThemAgain()
    {
        // Each echoed "Command: BTSETTINGS" starts a new chunk, so pages[0] is the first run's
        // output, from before anything was saved, and pages[1] is the second run's.
        var pages = Host.Type("BTSETTINGS", "BTSETTINGS").Split(new[] { "Command: BTSETTINGS" }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Contains("Project settings: (none)", pages[0]);
        Assert.Contains("Project settings: {", pages[1]);
        // Splitting at the save message keeps only the text printed before saving, so the project
        // name must come from settings already stored in the drawing.
        Assert.Contains("\"project\": \"Family house Brno\"", pages[1].Split(new[] { "Project settings saved" }, StringSplitOptions.None)[0]);
    }

    [Fact]
    public void ElectronicSignatureOpensSigningTool()
    {
        Assert.Contains("Opened page: ", Host.Type("RAZITKO"));
    }

    /// <summary>Answers the proxy login form when it shows: OK with "remember", or Cancel; counts how often it showed.</summary>
    static int AnswerProxyLogin(bool ok, Action run)
    {
        int shown = 0;
        // The form timer ticks only while messages are pumped, as they are during the modal login
        // dialog that run opens.
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var form = Application.OpenForms.OfType<TalriTor.Catalogues.Forms.ProxyLoginForm>().FirstOrDefault();
            if (form == null) return;
            shown++;
            form.Controls["Username"].Text = "jan";
            form.Controls["Password"].Text = "secret";
            ((CheckBox)form.Controls["Remember"]).Checked = true;
            // Setting DialogResult on a modal form closes it and ends its ShowDialog.
            form.DialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
        };
        timer.Start();
        // Disposing in finally stops the timer, so it cannot answer forms raised by later tests.
        try { run(); } finally { timer.Dispose(); }
        return shown;
    }

    [Fact]
    public void ProxyCredentialsAreAskedRememberedUsedOnceAndCancelStopsDelivery()
    {
        Host.Type();
        Host.WriteConfig("proxy=http://proxy.test:3128\n");
        var settings = Host.Settings;
        // Clearing the stored proxy values makes the first BTDETAILS ask for a login.
        settings["ProxyAddress"] = settings["ProxyUsername"] = settings["ProxyPassword"] = "";
        try
        {
            Assert.Equal(1, AnswerProxyLogin(true, () => Host.Type("BTDETAILS", "")));
            Assert.Equal("jan", settings["ProxyUsername"]);
            // The password must not be stored as it was typed.
            Assert.DoesNotContain("secret", (string)settings["ProxyPassword"]);
            // The remembered credentials are reused, so no form is shown.
            Assert.Equal(0, AnswerProxyLogin(true, () => Host.Type("BTDETAILS", "")));
            string output = null;
            // After Cancel the login fails with -1, and the typed point draws nothing.
            Assert.Equal(1, AnswerProxyLogin(false, () => output = Host.Type("BTDETAILS", "1,1")));
            Assert.Contains("proxy login failed (-1)", output);
            Assert.Empty(Host.Drawing.ModelSpaceEntities());
        }
        finally { File.Delete(Host.ConfigFile); }
    }
}
