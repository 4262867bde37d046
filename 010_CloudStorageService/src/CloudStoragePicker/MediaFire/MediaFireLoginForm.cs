/*
 * Collects a username and password in a dialog, rejects either one when empty, and passes them as
 * a two-element array to the inherited Login method. The DialogLoginForm hooks let this form lock
 * its inputs while a login runs, unlock them afterwards, and react to a rejected or failed
 * attempt. The link labels and sign-up button only start a process on a fixed web address.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker.MediaFire
{
    public partial class MediaFireLoginForm : DialogLoginForm
    {
        public MediaFireLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
            : base(loginAction)
        {
            InitializeComponent();
            WzFlatUtils.InitFlatForm(this);
        }

        /// <summary>
        /// Disables both text boxes and the login button; OnEndLogin re-enables the same three
        /// controls, so the two overrides must stay paired when controls are added.
        /// </summary>
        protected override void OnBeginLogin()
        {
            textBoxUsername.Enabled = false;
            textBoxPassword.Enabled = false;
            buttonLogin.Enabled = false;
        }

        protected override void OnEndLogin()
        {
            textBoxUsername.Enabled = true;
            textBoxPassword.Enabled = true;
            buttonLogin.Enabled = true;
        }

        /// <summary>
        /// Keeps the username, but clears the password and moves focus to it so only the password
        /// has to be retyped.
        /// </summary>
        protected override void OnLoginUnauthorized()
        {
            this.labelErrorMessage.Text = Resources.DIALOGLOGIN_INVALID_USERNAME_OR_PASSWORD;
            this.textBoxPassword.Clear();
            this.textBoxPassword.Focus();
        }

        /// <summary>
        /// After other login errors nothing is cleared; focus returns to the login button.
        /// </summary>
        protected override void OnLoginException()
        {
            this.buttonLogin.Focus();
        }

        private void loginButton_Click(object sender, EventArgs e)
        {
            string username = this.textBoxUsername.Text;
            string password = this.textBoxPassword.Text;
            // Clearing the old message first means an error from an earlier attempt does not stay
            // on screen.
            this.labelErrorMessage.Text = null;

            // Username is checked before password, so with both boxes empty only the username
            // message is shown.
            if (username.Length == 0)
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_USERNAME;
                this.textBoxUsername.Focus();
                return;
            }
            else if (password.Length == 0)
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_PASSWORD;
                this.textBoxPassword.Focus();
                return;
            }

            // The login action receives the username at index 0 and the password at index 1.
            this.Login(new string[] { username, password });
        }

        private void linkLabelToS_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.mediafire.com/policies/terms_of_service.php");
        }

        private void linkLabelPP_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.mediafire.com/policies/privacy_policy.php");
        }

        private void buttonSignUp_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.mediafire.com/upgrade/");
        }

        private void linkLabelAccess_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.mediafire.com/lost_password.php");
        }
	}
}
