namespace CloudStoragePicker.MediaFire
{
	partial class MediaFireLoginForm
	{
		/// <summary> 
		/// 必要なデザイナー変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region コンポーネント デザイナーで生成されたコード

		/// <summary> 
		/// デザイナー サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディターで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MediaFireLoginForm));
            this.labelUsername = new System.Windows.Forms.Label();
            this.textBoxUsername = new System.Windows.Forms.TextBox();
            this.labelPassword = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.buttonLogin = new System.Windows.Forms.Button();
            this.pictureBoxLogo = new System.Windows.Forms.PictureBox();
            this.buttonSignUp = new System.Windows.Forms.Button();
            this.pictureBoxLine1 = new System.Windows.Forms.PictureBox();
            this.labelLogin = new System.Windows.Forms.Label();
            this.linkLabelAccess = new System.Windows.Forms.LinkLabel();
            this.pictureBoxLine2 = new System.Windows.Forms.PictureBox();
            this.linkLabelToS = new System.Windows.Forms.LinkLabel();
            this.linkLabelPP = new System.Windows.Forms.LinkLabel();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.labelErrorMessage = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLine1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLine2)).BeginInit();
            this.SuspendLayout();
            // 
            // labelUsername
            // 
            resources.ApplyResources(this.labelUsername, "labelUsername");
            this.labelUsername.Name = "labelUsername";
            // 
            // textBoxUsername
            // 
            resources.ApplyResources(this.textBoxUsername, "textBoxUsername");
            this.textBoxUsername.Name = "textBoxUsername";
            // 
            // labelPassword
            // 
            resources.ApplyResources(this.labelPassword, "labelPassword");
            this.labelPassword.Name = "labelPassword";
            // 
            // textBoxPassword
            // 
            resources.ApplyResources(this.textBoxPassword, "textBoxPassword");
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.UseSystemPasswordChar = true;
            // 
            // buttonLogin
            // 
            resources.ApplyResources(this.buttonLogin, "buttonLogin");
            this.buttonLogin.Name = "buttonLogin";
            this.buttonLogin.UseVisualStyleBackColor = true;
            this.buttonLogin.Click += new System.EventHandler(this.loginButton_Click);
            // 
            // pictureBoxLogo
            // 
            resources.ApplyResources(this.pictureBoxLogo, "pictureBoxLogo");
            this.pictureBoxLogo.Name = "pictureBoxLogo";
            this.pictureBoxLogo.TabStop = false;
            // 
            // buttonSignUp
            // 
            resources.ApplyResources(this.buttonSignUp, "buttonSignUp");
            this.buttonSignUp.BackColor = System.Drawing.Color.Blue;
            this.buttonSignUp.ForeColor = System.Drawing.SystemColors.ButtonFace;
            this.buttonSignUp.Name = "buttonSignUp";
            this.buttonSignUp.UseVisualStyleBackColor = false;
            this.buttonSignUp.Click += new System.EventHandler(this.buttonSignUp_Click);
            // 
            // pictureBoxLine1
            // 
            resources.ApplyResources(this.pictureBoxLine1, "pictureBoxLine1");
            this.pictureBoxLine1.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.pictureBoxLine1.Name = "pictureBoxLine1";
            this.pictureBoxLine1.TabStop = false;
            // 
            // labelLogin
            // 
            resources.ApplyResources(this.labelLogin, "labelLogin");
            this.labelLogin.Name = "labelLogin";
            // 
            // linkLabelAccess
            // 
            resources.ApplyResources(this.linkLabelAccess, "linkLabelAccess");
            this.linkLabelAccess.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.linkLabelAccess.Name = "linkLabelAccess";
            this.linkLabelAccess.TabStop = true;
            this.linkLabelAccess.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelAccess_LinkClicked);
            // 
            // pictureBoxLine2
            // 
            resources.ApplyResources(this.pictureBoxLine2, "pictureBoxLine2");
            this.pictureBoxLine2.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.pictureBoxLine2.Name = "pictureBoxLine2";
            this.pictureBoxLine2.TabStop = false;
            // 
            // linkLabelToS
            // 
            resources.ApplyResources(this.linkLabelToS, "linkLabelToS");
            this.linkLabelToS.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.linkLabelToS.Name = "linkLabelToS";
            this.linkLabelToS.TabStop = true;
            this.linkLabelToS.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelToS_LinkClicked);
            // 
            // linkLabelPP
            // 
            resources.ApplyResources(this.linkLabelPP, "linkLabelPP");
            this.linkLabelPP.LinkColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.linkLabelPP.Name = "linkLabelPP";
            this.linkLabelPP.TabStop = true;
            this.linkLabelPP.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelPP_LinkClicked);
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // labelErrorMessage
            // 
            resources.ApplyResources(this.labelErrorMessage, "labelErrorMessage");
            this.labelErrorMessage.ForeColor = System.Drawing.Color.Red;
            this.labelErrorMessage.Name = "labelErrorMessage";
            // 
            // MediaFireLoginForm
            // 
            this.AcceptButton = this.buttonLogin;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.CancelButton = this.buttonCancel;
            this.Controls.Add(this.labelErrorMessage);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.linkLabelPP);
            this.Controls.Add(this.linkLabelToS);
            this.Controls.Add(this.pictureBoxLine2);
            this.Controls.Add(this.linkLabelAccess);
            this.Controls.Add(this.labelLogin);
            this.Controls.Add(this.pictureBoxLine1);
            this.Controls.Add(this.buttonSignUp);
            this.Controls.Add(this.pictureBoxLogo);
            this.Controls.Add(this.buttonLogin);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.labelPassword);
            this.Controls.Add(this.textBoxUsername);
            this.Controls.Add(this.labelUsername);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MediaFireLoginForm";
            this.ShowInTaskbar = false;
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLine1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBoxLine2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

        private System.Windows.Forms.Label labelUsername;
        private System.Windows.Forms.TextBox textBoxUsername;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.Button buttonLogin;
        private System.Windows.Forms.PictureBox pictureBoxLogo;
        private System.Windows.Forms.Button buttonSignUp;
        private System.Windows.Forms.PictureBox pictureBoxLine1;
        private System.Windows.Forms.Label labelLogin;
        private System.Windows.Forms.LinkLabel linkLabelAccess;
        private System.Windows.Forms.PictureBox pictureBoxLine2;
        private System.Windows.Forms.LinkLabel linkLabelToS;
        private System.Windows.Forms.LinkLabel linkLabelPP;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Label labelErrorMessage;
	}
}
