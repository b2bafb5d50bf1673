/*
 * Shows a dialog that edits the add-in's persisted settings. The constructor collects the
 * installed font names and sets the localized captions. The Load handler binds the three combo
 * boxes to fixed or collected lists and fills every control from Settings.Default. Save writes the
 * controls back, persists them and closes the form, but any exception shows its message and leaves
 * the form open. Cancel closes the form without writing anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BIMTech_Common_CS;
using Settings = acad_bimtools.Properties.Settings;

namespace acad_bimtools.Setting
{
    public partial class SettingForm : Form
    {
        /// <summary>
        /// Installed font family names. They are filled in the constructor, so they exist before
        /// the Load handler binds them.
        /// </summary>
        private List<string> fonts;

        public SettingForm()
        {
            InitializeComponent();

            // load fonts
            LoadFonts();


            // localize
            gbCommon.Text = LocalizationManager.GetString("generic");
            lblFont.Text = LocalizationManager.GetString("Font");
            lblWidthFactor.Text = LocalizationManager.GetString("WidthFactor");

            gbRoom.Text = LocalizationManager.GetString("Room2");
            lblScale.Text = LocalizationManager.GetString("Scale");
            gbRoomTag.Text = LocalizationManager.GetString("BtnRoomTag").Replace("\n", " ");
            gbRoomTable.Text = LocalizationManager.GetString("BtnRoomTable").Replace("\n", " ");
            chbRoomName.Text = LocalizationManager.GetString("VisibleRoomName");
            chbRoomArea.Text = LocalizationManager.GetString("VisibleRoomArea");
            chbFloor.Text = LocalizationManager.GetString("VisibleFloorCol");
            chbWall.Text = LocalizationManager.GetString("VisibleWallCol");
            chbCeiling.Text = LocalizationManager.GetString("VisibleCeilingCol");
            chbNote.Text = LocalizationManager.GetString("VisibleNoteCol");

            btnSave.Text = LocalizationManager.GetString("btn.save");
            btnCancel.Text = LocalizationManager.GetString("BtnCancel");

        }

        private void SettingForm_Load(object sender, EventArgs e)
        {
            Settings settings = Settings.Default;
            Icon = Properties.Resources.settings;

            Text = $"TalriTor | {LocalizationManager.GetString("BtnSettingsLocal")}";

            // fonts
            cbbFonts.DataSource = fonts;
            // Uses exact name equality. If the saved font is not installed, the lookup yields
            // null.
            cbbFonts.SelectedItem = fonts
                .Where(x => x == settings.Font)
                .FirstOrDefault();

            // scale
            string[] scaleOptions = { "1:50", "1:100" };
            cbbScale.DataSource = scaleOptions;
            // Matches by substring of the stored number. For example, a scale of 100 gives "100",
            // which is found only in "1:100", and 50 gives "50", which is found only in "1:50".
            cbbScale.SelectedItem = scaleOptions
                .Where(x => x.Contains(settings.Scale.ToString()))
                .FirstOrDefault();

            // width factor
            double[] widthFactorOptions = { 1.0, 0.9, 0.8, 0.7, 0.6 };
            cbbWidthFactor.DataSource = widthFactorOptions;
            // Compares doubles exactly. This works because the saved value was itself taken from
            // this same list.
            cbbWidthFactor.SelectedItem = widthFactorOptions
                .Where(x => x == settings.WidthFactor)
                .FirstOrDefault();

            // visible room tag elements
            chbRoomName.Checked = settings.RName;
            chbRoomArea.Checked = settings.RArea;

            // visible schedule columns
            chbFloor.Checked = settings.RFloor;
            chbWall.Checked = settings.RWall;
            chbCeiling.Checked = settings.RCeiling;
            chbNote.Checked = settings.RNote;
        }

        private void LoadFonts()
        {
            fonts = new List<string>();
            // Enumerates the font families installed on the machine, not the text styles in the
            // drawing.
            using (InstalledFontCollection installedFontCollection = new InstalledFontCollection())
            {
                FontFamily[] fontFamilies = installedFontCollection.Families;

                foreach (var item in fontFamilies)
                {
                    fonts.Add(item.Name);
                }
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            Settings settings = Settings.Default;

            // If no scale is selected, the string cast gives null, Replace throws, and the catch
            // below shows the message instead of saving.
            try
            {
                settings.Font = (string)cbbFonts.SelectedItem;
                // SelectedItem is a boxed double, so the invariant culture only matters if a
                // string ever arrives here.
                settings.WidthFactor = System.Convert.ToDouble(cbbWidthFactor.SelectedItem, CultureInfo.InvariantCulture.NumberFormat);
                // Removes the "1:" prefix and parses the rest; for example "1:50" becomes 50.
                settings.Scale = System.Convert.ToDouble(((string)cbbScale.SelectedItem).Replace("1:", String.Empty));

                settings.RName = chbRoomName.Checked;
                settings.RArea = chbRoomArea.Checked;

                settings.RFloor = chbFloor.Checked;
                settings.RWall = chbWall.Checked;
                settings.RCeiling = chbCeiling.Checked;
                settings.RNote = chbNote.Checked;

                // Without Save, the changed values last only for the current session.
                settings.Save();
                MessageBox.Show(LocalizationManager.GetString("MsgSettingsSaved"), LocalizationManager.GetString("STR_INFO"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                // Closing happens only after a successful save, so the user can correct an error
                // and try again.
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, LocalizationManager.GetString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
