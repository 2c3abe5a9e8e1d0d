namespace DeviceFirmwareUpdaterPC
{
    partial class UpdaterForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.btnOpenFile = new System.Windows.Forms.Button();
            this.txtFile = new System.Windows.Forms.TextBox();
            this.cbxDevice = new System.Windows.Forms.ComboBox();
            this.cbxModel = new System.Windows.Forms.ComboBox();
            this.lblDevice = new System.Windows.Forms.Label();
            this.lblModel = new System.Windows.Forms.Label();
            this.lblComport = new System.Windows.Forms.Label();
            this.btnUpload = new System.Windows.Forms.Button();
            this.eventLog1 = new System.Diagnostics.EventLog();
            this.cbxPorts = new System.Windows.Forms.ComboBox();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOpenFile
            // 
            this.btnOpenFile.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnOpenFile.Location = new System.Drawing.Point(249, 86);
            this.btnOpenFile.Name = "btnOpenFile";
            this.btnOpenFile.Size = new System.Drawing.Size(75, 23);
            this.btnOpenFile.TabIndex = 2;
            this.btnOpenFile.Text = "Choose File";
            this.btnOpenFile.UseVisualStyleBackColor = true;
            this.btnOpenFile.Click += new System.EventHandler(this.OpenFileClick);
            // 
            // txtFile
            // 
            this.txtFile.ForeColor = System.Drawing.SystemColors.WindowFrame;
            this.txtFile.Location = new System.Drawing.Point(63, 60);
            this.txtFile.Name = "txtFile";
            this.txtFile.ReadOnly = true;
            this.txtFile.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.txtFile.Size = new System.Drawing.Size(261, 20);
            this.txtFile.TabIndex = 3;
            this.txtFile.Text = "Filepath";
            // 
            // cbxDevice
            // 
            this.cbxDevice.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxDevice.FormattingEnabled = true;
            this.cbxDevice.Items.AddRange(new object[] {
            "SDI",
            "AirTalk",
            "GOES",
            "Ubicom"});
            this.cbxDevice.Location = new System.Drawing.Point(63, 27);
            this.cbxDevice.Name = "cbxDevice";
            this.cbxDevice.Size = new System.Drawing.Size(75, 21);
            this.cbxDevice.TabIndex = 6;
            this.cbxDevice.SelectedIndexChanged += new System.EventHandler(this.CbDeviceSelectedIndexChanged);
            // 
            // cbxModel
            // 
            this.cbxModel.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxModel.FormattingEnabled = true;
            this.cbxModel.Location = new System.Drawing.Point(157, 27);
            this.cbxModel.Name = "cbxModel";
            this.cbxModel.Size = new System.Drawing.Size(75, 21);
            this.cbxModel.TabIndex = 7;
            this.cbxModel.SelectedIndexChanged += new System.EventHandler(this.CbModelSelectedIndexChanged);
            // 
            // lblDevice
            // 
            this.lblDevice.AutoSize = true;
            this.lblDevice.Location = new System.Drawing.Point(60, 11);
            this.lblDevice.Name = "lblDevice";
            this.lblDevice.Size = new System.Drawing.Size(41, 13);
            this.lblDevice.TabIndex = 8;
            this.lblDevice.Text = "Device";
            // 
            // lblModel
            // 
            this.lblModel.AutoSize = true;
            this.lblModel.Location = new System.Drawing.Point(153, 11);
            this.lblModel.Name = "lblModel";
            this.lblModel.Size = new System.Drawing.Size(36, 13);
            this.lblModel.TabIndex = 9;
            this.lblModel.Text = "Model";
            // 
            // lblComport
            // 
            this.lblComport.AutoSize = true;
            this.lblComport.Location = new System.Drawing.Point(246, 11);
            this.lblComport.Name = "lblComport";
            this.lblComport.Size = new System.Drawing.Size(53, 13);
            this.lblComport.TabIndex = 10;
            this.lblComport.Text = "COM Port";
            // 
            // btnUpload
            // 
            this.btnUpload.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnUpload.Location = new System.Drawing.Point(145, 117);
            this.btnUpload.Name = "btnUpload";
            this.btnUpload.Size = new System.Drawing.Size(99, 37);
            this.btnUpload.TabIndex = 11;
            this.btnUpload.Text = "Start Upload";
            this.btnUpload.UseVisualStyleBackColor = true;
            this.btnUpload.Click += new System.EventHandler(this.UploadClick);
            // 
            // eventLog1
            // 
            this.eventLog1.SynchronizingObject = this;
            // 
            // cbxPorts
            // 
            this.cbxPorts.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbxPorts.FormattingEnabled = true;
            this.cbxPorts.Location = new System.Drawing.Point(249, 27);
            this.cbxPorts.Name = "cbxPorts";
            this.cbxPorts.Size = new System.Drawing.Size(75, 21);
            this.cbxPorts.TabIndex = 12;
            // 
            // UpdaterForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.ClientSize = new System.Drawing.Size(389, 166);
            this.Controls.Add(this.cbxPorts);
            this.Controls.Add(this.btnUpload);
            this.Controls.Add(this.lblComport);
            this.Controls.Add(this.lblModel);
            this.Controls.Add(this.lblDevice);
            this.Controls.Add(this.cbxModel);
            this.Controls.Add(this.cbxDevice);
            this.Controls.Add(this.txtFile);
            this.Controls.Add(this.btnOpenFile);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(405, 205);
            this.MinimumSize = new System.Drawing.Size(405, 205);
            this.Name = "UpdaterForm";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Device Firmware Updater";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.UpdaterFormFormClosed);
            this.Load += new System.EventHandler(this.UpdaterFormLoad);
            ((System.ComponentModel.ISupportInitialize)(this.eventLog1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnOpenFile;
        private System.Windows.Forms.TextBox txtFile;
        private System.Windows.Forms.ComboBox cbxDevice;
        private System.Windows.Forms.ComboBox cbxModel;
        private System.Windows.Forms.Label lblDevice;
        private System.Windows.Forms.Label lblModel;
        private System.Windows.Forms.Label lblComport;
        private System.Windows.Forms.Button btnUpload;
        private System.Diagnostics.EventLog eventLog1;
        private System.Windows.Forms.ComboBox cbxPorts;
    }
}
