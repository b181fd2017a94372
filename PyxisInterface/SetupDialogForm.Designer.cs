namespace PyxisInterface
{
    partial class SetupDialogForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.InstanceName = new System.Windows.Forms.Label();
            this.NameLbl = new System.Windows.Forms.Label();
            this.ConnectionLbl = new System.Windows.Forms.Label();
            this.ConnectionBox = new System.Windows.Forms.ComboBox();
            this.SkyPAOffsetLbl = new System.Windows.Forms.Label();
            this.SkyPAOffsetBox = new System.Windows.Forms.NumericUpDown();
            this.ParkPositionLbl = new System.Windows.Forms.Label();
            this.ParkPositionBox = new System.Windows.Forms.NumericUpDown();
            this.HomeOnStartBox = new System.Windows.Forms.CheckBox();
            this.btnOk = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.SkyPAOffsetBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ParkPositionBox)).BeginInit();
            this.SuspendLayout();
            // 
            // InstanceName
            // 
            this.InstanceName.AutoSize = true;
            this.InstanceName.Location = new System.Drawing.Point(12, 22);
            this.InstanceName.Name = "InstanceName";
            this.InstanceName.Size = new System.Drawing.Size(82, 13);
            this.InstanceName.TabIndex = 0;
            this.InstanceName.Text = "Instance Name:";
            // 
            // NameLbl
            // 
            this.NameLbl.AutoSize = true;
            this.NameLbl.Location = new System.Drawing.Point(107, 22);
            this.NameLbl.Name = "NameLbl";
            this.NameLbl.Size = new System.Drawing.Size(33, 13);
            this.NameLbl.TabIndex = 1;
            this.NameLbl.Text = "name";
            // 
            // ConnectionLbl
            // 
            this.ConnectionLbl.AutoSize = true;
            this.ConnectionLbl.Location = new System.Drawing.Point(28, 50);
            this.ConnectionLbl.Name = "ConnectionLbl";
            this.ConnectionLbl.Size = new System.Drawing.Size(66, 13);
            this.ConnectionLbl.TabIndex = 2;
            this.ConnectionLbl.Text = "Connect To:";
            // 
            // ConnectionBox
            // 
            this.ConnectionBox.FormattingEnabled = true;
            this.ConnectionBox.Location = new System.Drawing.Point(110, 47);
            this.ConnectionBox.Name = "ConnectionBox";
            this.ConnectionBox.Size = new System.Drawing.Size(101, 21);
            this.ConnectionBox.TabIndex = 3;
            // 
            // SkyPAOffsetLbl
            // 
            this.SkyPAOffsetLbl.AutoSize = true;
            this.SkyPAOffsetLbl.Location = new System.Drawing.Point(19, 76);
            this.SkyPAOffsetLbl.Name = "SkyPAOffsetLbl";
            this.SkyPAOffsetLbl.Size = new System.Drawing.Size(75, 13);
            this.SkyPAOffsetLbl.TabIndex = 4;
            this.SkyPAOffsetLbl.Text = "Sky PA Offset:";
            // 
            // SkyPAOffsetBox
            // 
            this.SkyPAOffsetBox.DecimalPlaces = 2;
            this.SkyPAOffsetBox.Location = new System.Drawing.Point(110, 74);
            this.SkyPAOffsetBox.Maximum = new decimal(new int[] { 35999, 0, 0, 131072 });
            this.SkyPAOffsetBox.Name = "SkyPAOffsetBox";
            this.SkyPAOffsetBox.Size = new System.Drawing.Size(101, 20);
            this.SkyPAOffsetBox.TabIndex = 5;
            // 
            // ParkPositionLbl
            // 
            this.ParkPositionLbl.AutoSize = true;
            this.ParkPositionLbl.Location = new System.Drawing.Point(22, 102);
            this.ParkPositionLbl.Name = "ParkPositionLbl";
            this.ParkPositionLbl.Size = new System.Drawing.Size(72, 13);
            this.ParkPositionLbl.TabIndex = 6;
            this.ParkPositionLbl.Text = "Park Position:";
            // 
            // ParkPositionBox
            // 
            this.ParkPositionBox.DecimalPlaces = 2;
            this.ParkPositionBox.Location = new System.Drawing.Point(110, 100);
            this.ParkPositionBox.Maximum = new decimal(new int[] { 35999, 0, 0, 131072 });
            this.ParkPositionBox.Name = "ParkPositionBox";
            this.ParkPositionBox.Size = new System.Drawing.Size(101, 20);
            this.ParkPositionBox.TabIndex = 7;
            // 
            // HomeOnStartBox
            // 
            this.HomeOnStartBox.AutoSize = true;
            this.HomeOnStartBox.Location = new System.Drawing.Point(110, 126);
            this.HomeOnStartBox.Name = "HomeOnStartBox";
            this.HomeOnStartBox.Size = new System.Drawing.Size(95, 17);
            this.HomeOnStartBox.TabIndex = 8;
            this.HomeOnStartBox.Text = "Home on Start";
            this.HomeOnStartBox.UseVisualStyleBackColor = true;
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(110, 152);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(101, 33);
            this.btnOk.TabIndex = 9;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.Location = new System.Drawing.Point(15, 152);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(79, 33);
            this.cancelBtn.TabIndex = 10;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.UseVisualStyleBackColor = true;
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // SetupDialogForm
            // 
            this.AcceptButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelBtn;
            this.ClientSize = new System.Drawing.Size(233, 200);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.HomeOnStartBox);
            this.Controls.Add(this.ParkPositionBox);
            this.Controls.Add(this.ParkPositionLbl);
            this.Controls.Add(this.SkyPAOffsetBox);
            this.Controls.Add(this.SkyPAOffsetLbl);
            this.Controls.Add(this.ConnectionBox);
            this.Controls.Add(this.ConnectionLbl);
            this.Controls.Add(this.NameLbl);
            this.Controls.Add(this.InstanceName);
            this.Name = "SetupDialogForm";
            this.Text = "Pyxis Setup";
            ((System.ComponentModel.ISupportInitialize)(this.SkyPAOffsetBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ParkPositionBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label InstanceName;
        private System.Windows.Forms.Label NameLbl;
        private System.Windows.Forms.Label ConnectionLbl;
        private System.Windows.Forms.ComboBox ConnectionBox;
        private System.Windows.Forms.Label SkyPAOffsetLbl;
        private System.Windows.Forms.NumericUpDown SkyPAOffsetBox;
        private System.Windows.Forms.Label ParkPositionLbl;
        private System.Windows.Forms.NumericUpDown ParkPositionBox;
        private System.Windows.Forms.CheckBox HomeOnStartBox;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button cancelBtn;
    }
}
