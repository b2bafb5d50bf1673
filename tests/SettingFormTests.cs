/*
 * While BTSETTINGS_LOCAL runs, a timer polls the open forms. The first SettingForm is set to 1:100
 * with the floor box checked and then saved. Any other form is closed. The test checks the saved
 * settings and a room tag drawn afterwards.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class SettingFormTests
{
    [Fact]
    public void LocalSettingsSavePersistsChosenScaleAndColumns()
    {
        var settings = Host.Settings;
        settings["Scale"] = 1.0; settings["RFloor"] = false;
        bool saved = false;
        var timer = new Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (form is acad_bimtools.Setting.SettingForm)
                {
                    // The flag stops a form that is still open on later ticks from being filled in
                    // and saved again.
                    if (saved) continue;
                    saved = true;
                    ((ComboBox)form.Controls.Find("cbbScale", true)[0]).SelectedItem = "1:100";
                    ((CheckBox)form.Controls.Find("chbFloor", true)[0]).Checked = true;
                    // BeginInvoke posts the click, so the save runs after this tick handler
                    // returns.
                    form.BeginInvoke((System.Action)((Button)form.Controls.Find("btnSave", true)[0]).PerformClick);
                }
                else form.Close();
            }
        };
        timer.Start();
        string output;
        try { output = Host.Type("BTSETTINGS_LOCAL", "PLINE", "0,0", "4000,0", "4000,3000", "C", "MISTNOST", "L", "Pokoj", "1", "5,5", "LIST"); } finally { timer.Dispose(); }
        Assert.Equal(100.0, settings["Scale"]);
        Assert.Equal(true, settings["RFloor"]);
        // The room tag block name carries the saved scale of 100.
        Assert.Contains("block \"BT_mistnost_popisek_100\"", output);
    }
}
