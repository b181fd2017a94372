namespace PyxisInterface
{
    partial class InstanceControl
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
            this.CurrentLbl = new System.Windows.Forms.Label();
            this.CurrentNameLbl = new System.Windows.Forms.Label();
            this.InstanceList = new System.Windows.Forms.ListBox();
            this.NewNameLbl = new System.Windows.Forms.Label();
            this.NewNameBox = new System.Windows.Forms.TextBox();
            this.NewBtn = new System.Windows.Forms.Button();
            this.RemoveBtn = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.cancelBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // CurrentLbl
            // 
            this.CurrentLbl.AutoSize = true;
            this.CurrentLbl.Location = new System.Drawing.Point(12, 15);
            this.CurrentLbl.Name = "CurrentLbl";
            this.CurrentLbl.Size = new System.Drawing.Size(85, 13);
            this.CurrentLbl.TabIndex = 0;
            this.CurrentLbl.Text = "Current Instance:";
            // 
            // CurrentNameLbl
            // 
            this.CurrentNameLbl.AutoSize = true;
            this.CurrentNameLbl.Location = new System.Drawing.Point(103, 15);
            this.CurrentNameLbl.Name = "CurrentNameLbl";
            this.CurrentNameLbl.Size = new System.Drawing.Size(33, 13);
            this.CurrentNameLbl.TabIndex = 1;
            this.CurrentNameLbl.Text = "None";
            // 
            // InstanceList
            // 
            this.InstanceList.FormattingEnabled = true;
            this.InstanceList.Location = new System.Drawing.Point(15, 38);
            this.InstanceList.Name = "InstanceList";
            this.InstanceList.Size = new System.Drawing.Size(186, 95);
            this.InstanceList.TabIndex = 2;
            this.InstanceList.SelectedIndexChanged += new System.EventHandler(this.InstanceList_SelectedIndexChanged);
            // 
            // NewNameLbl
            // 
            this.NewNameLbl.AutoSize = true;
            this.NewNameLbl.Location = new System.Drawing.Point(12, 146);
            this.NewNameLbl.Name = "NewNameLbl";
            this.NewNameLbl.Size = new System.Drawing.Size(61, 13);
            this.NewNameLbl.TabIndex = 3;
            this.NewNameLbl.Text = "New Name:";
            // 
            // NewNameBox
            // 
            this.NewNameBox.Location = new System.Drawing.Point(79, 143);
            this.NewNameBox.Name = "NewNameBox";
            this.NewNameBox.Size = new System.Drawing.Size(122, 20);
            this.NewNameBox.TabIndex = 4;
            // 
            // NewBtn
            // 
            this.NewBtn.Location = new System.Drawing.Point(15, 169);
            this.NewBtn.Name = "NewBtn";
            this.NewBtn.Size = new System.Drawing.Size(89, 33);
            this.NewBtn.TabIndex = 5;
            this.NewBtn.Text = "New";
            this.NewBtn.UseVisualStyleBackColor = true;
            this.NewBtn.Click += new System.EventHandler(this.NewBtn_Click);
            // 
            // RemoveBtn
            // 
            this.RemoveBtn.Location = new System.Drawing.Point(112, 169);
            this.RemoveBtn.Name = "RemoveBtn";
            this.RemoveBtn.Size = new System.Drawing.Size(89, 33);
            this.RemoveBtn.TabIndex = 6;
            this.RemoveBtn.Text = "Remove";
            this.RemoveBtn.UseVisualStyleBackColor = true;
            this.RemoveBtn.Click += new System.EventHandler(this.RemoveBtn_Click);
            // 
            // btnOk
            // 
            this.btnOk.Enabled = false;
            this.btnOk.Location = new System.Drawing.Point(112, 208);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(89, 33);
            this.btnOk.TabIndex = 7;
            this.btnOk.Text = "Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
            // 
            // cancelBtn
            // 
            this.cancelBtn.Location = new System.Drawing.Point(15, 208);
            this.cancelBtn.Name = "cancelBtn";
            this.cancelBtn.Size = new System.Drawing.Size(89, 33);
            this.cancelBtn.TabIndex = 8;
            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.UseVisualStyleBackColor = true;
            this.cancelBtn.Click += new System.EventHandler(this.cancelBtn_Click);
            // 
            // InstanceControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(216, 253);
            this.Controls.Add(this.cancelBtn);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.RemoveBtn);
            this.Controls.Add(this.NewBtn);
            this.Controls.Add(this.NewNameBox);
            this.Controls.Add(this.NewNameLbl);
            this.Controls.Add(this.InstanceList);
            this.Controls.Add(this.CurrentNameLbl);
            this.Controls.Add(this.CurrentLbl);
            this.Name = "InstanceControl";
            this.Text = "Pyxis Instances";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label CurrentLbl;
        private System.Windows.Forms.Label CurrentNameLbl;
        private System.Windows.Forms.ListBox InstanceList;
        private System.Windows.Forms.Label NewNameLbl;
        private System.Windows.Forms.TextBox NewNameBox;
        private System.Windows.Forms.Button NewBtn;
        private System.Windows.Forms.Button RemoveBtn;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button cancelBtn;
    }
}
