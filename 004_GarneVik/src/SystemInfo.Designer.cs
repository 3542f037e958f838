namespace GarneVik
{
    partial class SystemInfo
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
            System.ComponentModel.ComponentResourceManager resources = 
                new System.ComponentModel.ComponentResourceManager(typeof(SystemInfo));
            this.buttonCPU = new System.Windows.Forms.Button();
            this.textBoxInfoDisplay = new System.Windows.Forms.TextBox();
            this.buttonDrives = new System.Windows.Forms.Button();
            this.buttonSystem = new System.Windows.Forms.Button();
            this.buttonVideo = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // buttonCPU
            // 
            resources.ApplyResources(this.buttonCPU, "buttonCPU");
            this.buttonCPU.Name = "buttonCPU";
            this.buttonCPU.UseVisualStyleBackColor = true;
            this.buttonCPU.Click += new System.EventHandler(this.CPUButton_Click);
            // 
            // textBoxInfoDisplay
            // 
            resources.ApplyResources(this.textBoxInfoDisplay, "textBoxInfoDisplay");
            this.textBoxInfoDisplay.Name = "textBoxInfoDisplay";
            // 
            // buttonDrives
            // 
            resources.ApplyResources(this.buttonDrives, "buttonDrives");
            this.buttonDrives.Name = "buttonDrives";
            this.buttonDrives.UseVisualStyleBackColor = true;
            this.buttonDrives.Click += new System.EventHandler(this.buttonDrives_Click);
            // 
            // buttonSystem
            // 
            resources.ApplyResources(this.buttonSystem, "buttonSystem");
            this.buttonSystem.Name = "buttonSystem";
            this.buttonSystem.UseVisualStyleBackColor = true;
            this.buttonSystem.Click += new System.EventHandler(this.buttonSystem_Click);
            // 
            // buttonVideo
            // 
            resources.ApplyResources(this.buttonVideo, "buttonVideo");
            this.buttonVideo.Name = "buttonVideo";
            this.buttonVideo.UseVisualStyleBackColor = true;
            this.buttonVideo.Click += new System.EventHandler(this.buttonVideo_Click);
            // 
            // SystemInfo
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonVideo);
            this.Controls.Add(this.buttonSystem);
            this.Controls.Add(this.buttonDrives);
            this.Controls.Add(this.textBoxInfoDisplay);
            this.Controls.Add(this.buttonCPU);
            this.Name = "SystemInfo";
            this.Load += new System.EventHandler(this.SystemInfo_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button buttonCPU;
        private System.Windows.Forms.TextBox textBoxInfoDisplay;
        private System.Windows.Forms.Button buttonDrives;
        private System.Windows.Forms.Button buttonSystem;
        private System.Windows.Forms.Button buttonVideo;
    }
}
