/*
 * Sign-in dialog for an FTP site. Sign In trims the host, checks host, user name and password in
 * that order, turns the host into an address and passes all the fields to the base class's Login.
 * The overrides disable the inputs while the login action runs and re-enable them afterwards. They
 * clear the password after a refused sign-in and focus Sign In after another error.
 */
using System;
using System.Windows.Forms;

namespace CloudStoragePicker.FTP
{
    internal partial class FTPLoginForm : DialogLoginForm
    {
        public FTPLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
            : base(loginAction)
        {
            InitializeComponent();
            WzFlatUtils.InitFlatForm(this);
        }

        protected override void OnBeginLogin()
        {
            this.textBoxHost.Enabled = false;
            this.textBoxUsername.Enabled = false;
            this.textBoxPassword.Enabled = false;
            this.buttonSignIn.Enabled = false;
        }

        protected override void OnEndLogin()
        {
            // Runs before the failure handlers, which focus controls that must be enabled again.
            this.textBoxHost.Enabled = true;
            this.textBoxUsername.Enabled = true;
            this.textBoxPassword.Enabled = true;
            this.buttonSignIn.Enabled = true;
        }

        protected override void OnLoginUnauthorized()
        {
            this.labelErrorMessage.Text = Resources.DIALOGLOGIN_INVALID_USERNAME_OR_PASSWORD;
            this.textBoxPassword.Clear();
            this.textBoxPassword.Focus();
        }

        protected override void OnLoginException()
        {
            this.buttonSignIn.Focus();
        }

        private void buttonSignIn_Click(object sender, EventArgs e)
        {
            // Trim comes first so a slash before trailing spaces goes too: "abc/ " becomes "abc/",
            // then "abc"; a host made only of slashes ends up empty and is rejected below.
            string host = this.textBoxHost.Text.Trim().TrimEnd('/');
            string username = this.textBoxUsername.Text;
            string password = this.textBoxPassword.Text;
            this.labelErrorMessage.Text = null;

            if (host.Length == 0)
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_HOST;
                this.textBoxHost.Focus();
                return;
            }
            // User name and password are not trimmed; only an empty field stops the login.
            if (username.Length == 0)
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_USERNAME;
                this.textBoxUsername.Focus();
                return;
            }
            if (password.Length == 0)
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_PASSWORD;
                this.textBoxPassword.Focus();
                return;
            }

            // The service takes [site, user, password, start folder, one more field]: the site is
            // an ftp:// address, and the picker starts at its root.
            Login(new string[] { host.Contains("://") ? host : "ftp://" + host, username, password, string.Empty, string.Empty });
        }
    }
}
