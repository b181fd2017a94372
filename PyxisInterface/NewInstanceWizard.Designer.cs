namespace PyxisInterface
{
    partial class NewInstanceWizard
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NewInstanceWizard));
            this.btnOk = new System.Windows.Forms.Button();
            this.InstanceName = new System.Windows.Forms.Label();
            this.PyxisTypeBox = new System.Windows.Forms.ComboBox();
            this.NameLbl = new System.Windows.Forms.Label();
            this.PyxisType = new System.Windows.Forms.Label();
            this.ConnectionMethod = new System.Windows.Forms.Label();
            this.ConnectionMethodBox = new System.Windows.Forms.ComboBox();
            this.TestConnection = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.SetupBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // btnOk
            // 
            this.btnOk.Enabled = false;
            this.btnOk.Location = new System.Drawing.Point(100, 138);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(101, 33);
            this.btnOk.TabIndex = 0;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // InstanceName
            // 
            this.InstanceName.AutoSize = true;
            this.InstanceName.Location = new System.Drawing.Point(12, 22);
            this.InstanceName.Name = "InstanceName";
            this.InstanceName.Size = new System.Drawing.Size(82, 13);
            this.InstanceName.TabIndex = 1;
            this.InstanceName.Text = "Instance Name:";
            // 
            // PyxisTypeBox
            // 
            this.PyxisTypeBox.Enabled = false;
            this.PyxisTypeBox.FormattingEnabled = true;
            this.PyxisTypeBox.Location = new System.Drawing.Point(100, 47);
            this.PyxisTypeBox.Name = "PyxisTypeBox";
            this.PyxisTypeBox.Size = new System.Drawing.Size(101, 21);
            this.PyxisTypeBox.TabIndex = 2;
            // 
            // NameLbl
            // 
            this.NameLbl.AutoSize = true;
            this.NameLbl.Location = new System.Drawing.Point(97, 22);
            this.NameLbl.Name = "NameLbl";
            this.NameLbl.Size = new System.Drawing.Size(33, 13);
            this.NameLbl.TabIndex = 3;
            this.NameLbl.Text = "name";
            // 
            // PyxisType
            // 
            this.PyxisType.AutoSize = true;
            this.PyxisType.Location = new System.Drawing.Point(33, 50);
            this.PyxisType.Name = "PyxisType";
            this.PyxisType.Size = new System.Drawing.Size(61, 13);
            this.PyxisType.TabIndex = 4;
            this.PyxisType.Text = "Pyxis Type:";
            // 
            // ConnectionMethod
            // 
            this.ConnectionMethod.AutoSize = true;
            this.ConnectionMethod.Location = new System.Drawing.Point(28, 75);
            this.ConnectionMethod.Name = "ConnectionMethod";
            this.ConnectionMethod.Size = new System.Drawing.Size(66, 13);
            this.ConnectionMethod.TabIndex = 5;
            this.ConnectionMethod.Text = "Connect To:";
            // 
            // ConnectionMethodBox
            // 
            this.ConnectionMethodBox.Enabled = false;
            this.ConnectionMethodBox.FormattingEnabled = true;
            this.ConnectionMethodBox.Location = new System.Drawing.Point(100, 72);
            this.ConnectionMethodBox.Name = "ConnectionMethodBox";
            this.ConnectionMethodBox.Size = new System.Drawing.Size(101, 21);
            this.ConnectionMethodBox.TabIndex = 6;
            this.ConnectionMethodBox.SelectedIndexChanged += new System.EventHandler(this.ConnectionMethodBox_SelectedIndexChanged);
            // 
            // TestConnection
            // 
            this.TestConnection.Enabled = false;
            this.TestConnection.Location = new System.Drawing.Point(100, 99);
            this.TestConnection.Name = "TestConnection";
            this.TestConnection.Size = new System.Drawing.Size(101, 33);
            this.TestConnection.TabIndex = 7;
            this.TestConnection.Text = "Test Connection";
            this.TestConnection.UseVisualStyleBackColor = true;
            this.TestConnection.Click += new System.EventHandler(this.TestConnection_Click);
            // 
            // SetupBtn
            // 
            this.SetupBtn.Enabled = false;
            this.SetupBtn.Location = new System.Drawing.Point(15, 99);
            this.SetupBtn.Name = "SetupBtn";
            this.SetupBtn.Size = new System.Drawing.Size(68, 33);
            this.SetupBtn.TabIndex = 8;
            this.SetupBtn.Text = "Setup";
            this.SetupBtn.UseVisualStyleBackColor = true;
            this.SetupBtn.Click += new System.EventHandler(this.SetupDialog_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.Enabled = false;
            this.cancelBtn.Location = new System.Drawing.Point(15, 138);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(68, 33);
            this.cancelBtn.TabIndex = 9;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.UseVisualStyleBackColor = true;
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // NewInstanceWizard
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(223, 186);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.SetupBtn);
            this.Controls.Add(this.TestConnection);
            this.Controls.Add(this.ConnectionMethodBox);
            this.Controls.Add(this.ConnectionMethod);
            this.Controls.Add(this.PyxisType);
            this.Controls.Add(this.NameLbl);
            this.Controls.Add(this.PyxisTypeBox);
            this.Controls.Add(this.InstanceName);
            this.Controls.Add(this.btnOk);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "NewInstanceWizard";
            this.Text = "NewInstanceWizard";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Label InstanceName;
        private System.Windows.Forms.ComboBox PyxisTypeBox;
        private System.Windows.Forms.Label NameLbl;
        private System.Windows.Forms.Label PyxisType;
        private System.Windows.Forms.Label ConnectionMethod;
        private System.Windows.Forms.ComboBox ConnectionMethodBox;
        private System.Windows.Forms.Button TestConnection;
        private System.Windows.Forms.Button cancelBtn;
        private System.Windows.Forms.Button SetupBtn;
    }
}
