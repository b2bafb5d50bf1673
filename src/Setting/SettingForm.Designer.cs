namespace acad_bimtools.Setting
{
    partial class SettingForm
    {
        /// <summary>
        /// Vyžaduje se proměnná návrháře.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Uvolněte všechny používané prostředky.
        /// </summary>
        /// <param name="disposing">hodnota true, když by se spravované prostředky měly odstranit; jinak false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Kód vygenerovaný pomocí Návrháře Windows Form

        /// <summary>
        /// Metoda vyžadovaná pro podporu Návrháře - neupravovat
        /// obsah této metody v editoru kódu.
        /// </summary>
        private void InitializeComponent()
        {
            this.gbCommon = new System.Windows.Forms.GroupBox();
            this.lblWidthFactor = new System.Windows.Forms.Label();
            this.cbbWidthFactor = new System.Windows.Forms.ComboBox();
            this.lblFont = new System.Windows.Forms.Label();
            this.cbbFonts = new System.Windows.Forms.ComboBox();
            this.gbRoom = new System.Windows.Forms.GroupBox();
            this.gbRoomTable = new System.Windows.Forms.GroupBox();
            this.chbNote = new System.Windows.Forms.CheckBox();
            this.chbCeiling = new System.Windows.Forms.CheckBox();
            this.chbWall = new System.Windows.Forms.CheckBox();
            this.chbFloor = new System.Windows.Forms.CheckBox();
            this.gbRoomTag = new System.Windows.Forms.GroupBox();
            this.chbRoomArea = new System.Windows.Forms.CheckBox();
            this.chbRoomName = new System.Windows.Forms.CheckBox();
            this.cbbScale = new System.Windows.Forms.ComboBox();
            this.lblScale = new System.Windows.Forms.Label();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.gbCommon.SuspendLayout();
            this.gbRoom.SuspendLayout();
            this.gbRoomTable.SuspendLayout();
            this.gbRoomTag.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbCommon
            // 
            this.gbCommon.Controls.Add(this.lblWidthFactor);
            this.gbCommon.Controls.Add(this.cbbWidthFactor);
            this.gbCommon.Controls.Add(this.lblFont);
            this.gbCommon.Controls.Add(this.cbbFonts);
            this.gbCommon.Location = new System.Drawing.Point(16, 15);
            this.gbCommon.Margin = new System.Windows.Forms.Padding(4);
            this.gbCommon.Name = "gbCommon";
            this.gbCommon.Padding = new System.Windows.Forms.Padding(4);
            this.gbCommon.Size = new System.Drawing.Size(312, 126);
            this.gbCommon.TabIndex = 0;
            this.gbCommon.TabStop = false;
            this.gbCommon.Text = "Obecné";
            // 
            // lblWidthFactor
            // 
            this.lblWidthFactor.AutoSize = true;
            this.lblWidthFactor.Location = new System.Drawing.Point(24, 78);
            this.lblWidthFactor.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblWidthFactor.Name = "lblWidthFactor";
            this.lblWidthFactor.Size = new System.Drawing.Size(81, 17);
            this.lblWidthFactor.TabIndex = 3;
            this.lblWidthFactor.Text = "Faktor šířky";
            // 
            // cbbWidthFactor
            // 
            this.cbbWidthFactor.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbbWidthFactor.FormattingEnabled = true;
            this.cbbWidthFactor.Location = new System.Drawing.Point(141, 74);
            this.cbbWidthFactor.Margin = new System.Windows.Forms.Padding(4);
            this.cbbWidthFactor.Name = "cbbWidthFactor";
            this.cbbWidthFactor.Size = new System.Drawing.Size(143, 24);
            this.cbbWidthFactor.TabIndex = 2;
            // 
            // lblFont
            // 
            this.lblFont.AutoSize = true;
            this.lblFont.Location = new System.Drawing.Point(24, 34);
            this.lblFont.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblFont.Name = "lblFont";
            this.lblFont.Size = new System.Drawing.Size(46, 17);
            this.lblFont.TabIndex = 1;
            this.lblFont.Text = "Písmo";
            // 
            // cbbFonts
            // 
            this.cbbFonts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbbFonts.FormattingEnabled = true;
            this.cbbFonts.Location = new System.Drawing.Point(92, 31);
            this.cbbFonts.Margin = new System.Windows.Forms.Padding(4);
            this.cbbFonts.Name = "cbbFonts";
            this.cbbFonts.Size = new System.Drawing.Size(192, 24);
            this.cbbFonts.TabIndex = 0;
            // 
            // gbRoom
            // 
            this.gbRoom.Controls.Add(this.gbRoomTable);
            this.gbRoom.Controls.Add(this.gbRoomTag);
            this.gbRoom.Controls.Add(this.cbbScale);
            this.gbRoom.Controls.Add(this.lblScale);
            this.gbRoom.Location = new System.Drawing.Point(16, 148);
            this.gbRoom.Margin = new System.Windows.Forms.Padding(4);
            this.gbRoom.Name = "gbRoom";
            this.gbRoom.Padding = new System.Windows.Forms.Padding(4);
            this.gbRoom.Size = new System.Drawing.Size(312, 352);
            this.gbRoom.TabIndex = 1;
            this.gbRoom.TabStop = false;
            this.gbRoom.Text = "Místnost";
            // 
            // gbRoomTable
            // 
            this.gbRoomTable.Controls.Add(this.chbNote);
            this.gbRoomTable.Controls.Add(this.chbCeiling);
            this.gbRoomTable.Controls.Add(this.chbWall);
            this.gbRoomTable.Controls.Add(this.chbFloor);
            this.gbRoomTable.Location = new System.Drawing.Point(28, 175);
            this.gbRoomTable.Margin = new System.Windows.Forms.Padding(4);
            this.gbRoomTable.Name = "gbRoomTable";
            this.gbRoomTable.Padding = new System.Windows.Forms.Padding(4);
            this.gbRoomTable.Size = new System.Drawing.Size(257, 154);
            this.gbRoomTable.TabIndex = 3;
            this.gbRoomTable.TabStop = false;
            this.gbRoomTable.Text = "Tabulka místnosti";
            // 
            // chbNote
            // 
            this.chbNote.AutoSize = true;
            this.chbNote.Checked = true;
            this.chbNote.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chbNote.Location = new System.Drawing.Point(23, 117);
            this.chbNote.Margin = new System.Windows.Forms.Padding(4);
            this.chbNote.Name = "chbNote";
            this.chbNote.Size = new System.Drawing.Size(204, 21);
            this.chbNote.TabIndex = 3;
            this.chbNote.Text = "Zobrazit sloupec poznámek";
            this.chbNote.UseVisualStyleBackColor = true;
            // 
            // chbCeiling
            // 
            this.chbCeiling.AutoSize = true;
            this.chbCeiling.Checked = true;
            this.chbCeiling.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chbCeiling.Location = new System.Drawing.Point(23, 89);
            this.chbCeiling.Margin = new System.Windows.Forms.Padding(4);
            this.chbCeiling.Name = "chbCeiling";
            this.chbCeiling.Size = new System.Drawing.Size(179, 21);
            this.chbCeiling.TabIndex = 2;
            this.chbCeiling.Text = "Zobrazit sloupec stropů";
            this.chbCeiling.UseVisualStyleBackColor = true;
            // 
            // chbWall
            // 
            this.chbWall.AutoSize = true;
            this.chbWall.Checked = true;
            this.chbWall.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chbWall.Location = new System.Drawing.Point(23, 60);
            this.chbWall.Margin = new System.Windows.Forms.Padding(4);
            this.chbWall.Name = "chbWall";
            this.chbWall.Size = new System.Drawing.Size(166, 21);
            this.chbWall.TabIndex = 1;
            this.chbWall.Text = "Zobrazit sloupec stěn";
            this.chbWall.UseVisualStyleBackColor = true;
            // 
            // chbFloor
            // 
            this.chbFloor.AutoSize = true;
            this.chbFloor.Checked = true;
            this.chbFloor.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chbFloor.Location = new System.Drawing.Point(23, 32);
            this.chbFloor.Margin = new System.Windows.Forms.Padding(4);
            this.chbFloor.Name = "chbFloor";
            this.chbFloor.Size = new System.Drawing.Size(182, 21);
            this.chbFloor.TabIndex = 0;
            this.chbFloor.Text = "Zobrazit sloupec podlah";
            this.chbFloor.UseVisualStyleBackColor = true;
            // 
            // gbRoomTag
            // 
            this.gbRoomTag.Controls.Add(this.chbRoomArea);
            this.gbRoomTag.Controls.Add(this.chbRoomName);
            this.gbRoomTag.Location = new System.Drawing.Point(28, 74);
            this.gbRoomTag.Margin = new System.Windows.Forms.Padding(4);
            this.gbRoomTag.Name = "gbRoomTag";
            this.gbRoomTag.Padding = new System.Windows.Forms.Padding(4);
            this.gbRoomTag.Size = new System.Drawing.Size(257, 94);
            this.gbRoomTag.TabIndex = 2;
            this.gbRoomTag.TabStop = false;
            this.gbRoomTag.Text = "Popiska místnosti";
            // 
            // chbRoomArea
            // 
            this.chbRoomArea.AutoSize = true;
            this.chbRoomArea.Checked = true;
            this.chbRoomArea.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chbRoomArea.Location = new System.Drawing.Point(23, 59);
            this.chbRoomArea.Margin = new System.Windows.Forms.Padding(4);
            this.chbRoomArea.Name = "chbRoomArea";
            this.chbRoomArea.Size = new System.Drawing.Size(187, 21);
            this.chbRoomArea.TabIndex = 1;
            this.chbRoomArea.Text = "Zobrazit plochu místnosti";
            this.chbRoomArea.UseVisualStyleBackColor = true;
            // 
            // chbRoomName
            // 
            this.chbRoomName.AutoSize = true;
            this.chbRoomName.Checked = true;
            this.chbRoomName.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chbRoomName.Location = new System.Drawing.Point(23, 31);
            this.chbRoomName.Margin = new System.Windows.Forms.Padding(4);
            this.chbRoomName.Name = "chbRoomName";
            this.chbRoomName.Size = new System.Drawing.Size(183, 21);
            this.chbRoomName.TabIndex = 0;
            this.chbRoomName.Text = "Zobrazit název místnosti";
            this.chbRoomName.UseVisualStyleBackColor = true;
            // 
            // cbbScale
            // 
            this.cbbScale.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbbScale.FormattingEnabled = true;
            this.cbbScale.Location = new System.Drawing.Point(119, 31);
            this.cbbScale.Margin = new System.Windows.Forms.Padding(4);
            this.cbbScale.Name = "cbbScale";
            this.cbbScale.Size = new System.Drawing.Size(165, 24);
            this.cbbScale.TabIndex = 1;
            // 
            // lblScale
            // 
            this.lblScale.AutoSize = true;
            this.lblScale.Location = new System.Drawing.Point(24, 34);
            this.lblScale.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblScale.Name = "lblScale";
            this.lblScale.Size = new System.Drawing.Size(54, 17);
            this.lblScale.TabIndex = 0;
            this.lblScale.Text = "Meřítko";
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(238)));
            this.btnSave.Location = new System.Drawing.Point(69, 518);
            this.btnSave.Margin = new System.Windows.Forms.Padding(4);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(115, 42);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "Uložit";
            this.btnSave.UseVisualStyleBackColor = true;
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(201, 518);
            this.btnCancel.Margin = new System.Windows.Forms.Padding(4);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(127, 42);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Zrušit";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // SettingForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(345, 585);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.gbRoom);
            this.Controls.Add(this.gbCommon);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SettingForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.SettingForm_Load);
            this.gbCommon.ResumeLayout(false);
            this.gbCommon.PerformLayout();
            this.gbRoom.ResumeLayout(false);
            this.gbRoom.PerformLayout();
            this.gbRoomTable.ResumeLayout(false);
            this.gbRoomTable.PerformLayout();
            this.gbRoomTag.ResumeLayout(false);
            this.gbRoomTag.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.GroupBox gbCommon;
        private System.Windows.Forms.GroupBox gbRoom;
        private System.Windows.Forms.ComboBox cbbFonts;
        private System.Windows.Forms.Label lblFont;
        private System.Windows.Forms.GroupBox gbRoomTag;
        private System.Windows.Forms.CheckBox chbRoomArea;
        private System.Windows.Forms.CheckBox chbRoomName;
        private System.Windows.Forms.ComboBox cbbScale;
        private System.Windows.Forms.Label lblScale;
        private System.Windows.Forms.GroupBox gbRoomTable;
        private System.Windows.Forms.CheckBox chbNote;
        private System.Windows.Forms.CheckBox chbCeiling;
        private System.Windows.Forms.CheckBox chbWall;
        private System.Windows.Forms.CheckBox chbFloor;
        private System.Windows.Forms.Button btnSave;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Label lblWidthFactor;
        private System.Windows.Forms.ComboBox cbbWidthFactor;
    }
}
