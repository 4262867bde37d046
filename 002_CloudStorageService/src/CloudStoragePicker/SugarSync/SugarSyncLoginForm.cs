/*
 * Shows the SugarSync sign-in dialog. The Sign In button checks that email and password are not
 * empty, then passes both to the base form's Login. The login action given to the constructor goes
 * straight to the base form. The overrides react to the stages of a login by locking and unlocking
 * the inputs and reporting failures. The remaining links and the sign-up button only open web
 * pages in the default browser.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CloudStorageService.SugarSync;

namespace CloudStoragePicker.SugarSync {
    class SugarSyncLoginForm : DialogLoginForm {
        #region Windows Framework Designers Generated Code
        private IContainer components;
        private PictureBox pictureBoxLogo;
        private PictureBox pictureBoxLine1;
        private Label labelEmail;
        private TextBox textBoxEmail;
        private TextBox textBoxPassword;
        private Label labelPassword;
        private Button buttonSignIn;
        private LinkLabel linkLabelAccess;
        private PictureBox pictureBoxLine2;
        private LinkLabel linkLabelToS;
        private LinkLabel linkLabelPP;
        private Button buttonSignUp;
        private Label labelErrorMessage;

        /// <summary>
        /// Disposes the designer container only when disposing is true; during finalization only
        /// the base runs.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SugarSyncLoginForm));
            pictureBoxLogo = new PictureBox();
            pictureBoxLine1 = new PictureBox();
            labelEmail = new Label();
            textBoxEmail = new TextBox();
            textBoxPassword = new TextBox();
            labelPassword = new Label();
            buttonSignIn = new Button();
            linkLabelAccess = new LinkLabel();
            pictureBoxLine2 = new PictureBox();
            linkLabelToS = new LinkLabel();
            linkLabelPP = new LinkLabel();
            buttonSignUp = new Button();
            labelErrorMessage = new Label();
            ((ISupportInitialize)(pictureBoxLogo)).BeginInit();
            ((ISupportInitialize)(pictureBoxLine1)).BeginInit();
            ((ISupportInitialize)(pictureBoxLine2)).BeginInit();
            SuspendLayout();
            // 
            // pictureBoxLogo
            // 
            resources.ApplyResources(pictureBoxLogo, "pictureBoxLogo");
            pictureBoxLogo.Name = "pictureBoxLogo";
            pictureBoxLogo.TabStop = false;
            // 
            // pictureBoxLine1
            // 
            resources.ApplyResources(pictureBoxLine1, "pictureBoxLine1");
            pictureBoxLine1.BackColor = Color.FromArgb(0, 192, 0);
            pictureBoxLine1.Name = "pictureBoxLine1";
            pictureBoxLine1.TabStop = false;
            // 
            // labelEmail
            // 
            resources.ApplyResources(labelEmail, "labelEmail");
            labelEmail.Name = "labelEmail";
            // 
            // textBoxEmail
            // 
            resources.ApplyResources(textBoxEmail, "textBoxEmail");
            textBoxEmail.Name = "textBoxEmail";
            // 
            // textBoxPassword
            // 
            resources.ApplyResources(textBoxPassword, "textBoxPassword");
            textBoxPassword.Name = "textBoxPassword";
            textBoxPassword.UseSystemPasswordChar = true;
            // 
            // labelPassword
            // 
            resources.ApplyResources(labelPassword, "labelPassword");
            labelPassword.Name = "labelPassword";
            // 
            // buttonSignIn
            // 
            resources.ApplyResources(buttonSignIn, "buttonSignIn");
            buttonSignIn.BackColor = Color.CornflowerBlue;
            buttonSignIn.ForeColor = Color.White;
            buttonSignIn.Name = "buttonSignIn";
            buttonSignIn.UseVisualStyleBackColor = false;
            buttonSignIn.Click += new EventHandler(buttonSignIn_Click);
            // 
            // linkLabelAccess
            // 
            resources.ApplyResources(linkLabelAccess, "linkLabelAccess");
            linkLabelAccess.LinkBehavior = LinkBehavior.NeverUnderline;
            linkLabelAccess.Name = "linkLabelAccess";
            linkLabelAccess.TabStop = true;
            linkLabelAccess.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabelAccess_LinkClicked);
            // 
            // pictureBoxLine2
            // 
            resources.ApplyResources(pictureBoxLine2, "pictureBoxLine2");
            pictureBoxLine2.BackColor = Color.Silver;
            pictureBoxLine2.Name = "pictureBoxLine2";
            pictureBoxLine2.TabStop = false;
            // 
            // linkLabelToS
            // 
            resources.ApplyResources(linkLabelToS, "linkLabelToS");
            linkLabelToS.LinkBehavior = LinkBehavior.NeverUnderline;
            linkLabelToS.LinkColor = Color.FromArgb(64, 64, 64);
            linkLabelToS.Name = "linkLabelToS";
            linkLabelToS.TabStop = true;
            linkLabelToS.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabelToS_LinkClicked);
            // 
            // linkLabelPP
            // 
            resources.ApplyResources(linkLabelPP, "linkLabelPP");
            linkLabelPP.LinkBehavior = LinkBehavior.NeverUnderline;
            linkLabelPP.LinkColor = Color.FromArgb(64, 64, 64);
            linkLabelPP.Name = "linkLabelPP";
            linkLabelPP.TabStop = true;
            linkLabelPP.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabelPP_LinkClicked);
            // 
            // buttonSignUp
            // 
            resources.ApplyResources(buttonSignUp, "buttonSignUp");
            buttonSignUp.BackColor = Color.IndianRed;
            buttonSignUp.ForeColor = Color.White;
            buttonSignUp.Name = "buttonSignUp";
            buttonSignUp.UseVisualStyleBackColor = false;
            buttonSignUp.Click += new EventHandler(buttonSignUp_Click);
            // 
            // labelErrorMessage
            // 
            resources.ApplyResources(labelErrorMessage, "labelErrorMessage");
            labelErrorMessage.ForeColor = Color.Red;
            labelErrorMessage.Name = "labelErrorMessage";
            // 
            // SugarSyncLoginForm
            // 
            AcceptButton = buttonSignIn;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(pictureBoxLogo);
            Controls.Add(pictureBoxLine1);
            Controls.Add(labelEmail);
            Controls.Add(textBoxEmail);
            Controls.Add(labelPassword);
            Controls.Add(textBoxPassword);
            Controls.Add(buttonSignIn);
            Controls.Add(linkLabelAccess);
            Controls.Add(pictureBoxLine2);
            Controls.Add(linkLabelToS);
            Controls.Add(linkLabelPP);
            Controls.Add(buttonSignUp);
            Controls.Add(labelErrorMessage);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SugarSyncLoginForm";
            ShowInTaskbar = false;
            ((ISupportInitialize)(pictureBoxLogo)).EndInit();
            ((ISupportInitialize)(pictureBoxLine1)).EndInit();
            ((ISupportInitialize)(pictureBoxLine2)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
        #endregion

        /// <summary>
        /// InitializeComponent creates and adds every control before the form is passed to
        /// WzFlatUtils.InitFlatForm.
        /// </summary>
        public SugarSyncLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction) {
            InitializeComponent();
            WzFlatUtils.InitFlatForm(this);
        }

        /// <summary>
        /// Turns off the inputs and the Sign In button while a login is under way, so a second
        /// attempt can't start. Because Sign In is also the AcceptButton, Enter does nothing until
        /// OnEndLogin turns them back on.
        /// </summary>
        protected override void OnBeginLogin() {
            textBoxEmail.Enabled = false;
            textBoxPassword.Enabled = false;
            buttonSignIn.Enabled = false;
        }

        protected override void OnEndLogin() {
            textBoxEmail.Enabled = true;
            textBoxPassword.Enabled = true;
            buttonSignIn.Enabled = true;
        }

        /// <summary>
        /// Shows the invalid-credentials message and empties only the password box, so the email
        /// stays and just the password has to be retyped.
        /// </summary>
        protected override void OnLoginUnauthorized() {
            labelErrorMessage.Text = Resources.DIALOGLOGIN_INVALID_EMAIL_OR_PASSWORD;
            textBoxPassword.Clear();
            textBoxPassword.Focus();
        }

        protected override void OnLoginException() {
            buttonSignIn.Focus();
        }

        private void buttonSignIn_Click(object sender, EventArgs e) {
            string email = textBoxEmail.Text;
            string password = textBoxPassword.Text;

            // Clears any earlier error first. Email is checked before password, so when both are
            // empty only the email message shows and focus goes to the email box.
            labelErrorMessage.Text = null;
            if (email.Length == 0) {
                labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_EMAIL;
                textBoxEmail.Focus();
                return;
            }
            if (password.Length == 0) {
                labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_PASSWORD;
                textBoxPassword.Focus();
                return;
            }

            // Login gets the credentials as a two-item array, with the email at index 0 and the
            // password at index 1.
            Login(new string[] { email, password });
        }

        private void linkLabelAccess_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            Process.Start("https://www.sugarsync.com/forgot-password");
        }

        private void linkLabelToS_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            Process.Start("https://www.sugarsync.com/terms.html");
        }

        private void linkLabelPP_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            Process.Start("https://www.sugarsync.com/privacy.html");
        }

        private void buttonSignUp_Click(object sender, EventArgs e) {
            Process.Start("https://www.sugarsync.com/login");
        }
    }
}
