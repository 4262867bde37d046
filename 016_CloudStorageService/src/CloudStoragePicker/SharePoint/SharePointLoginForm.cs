/*
 * Collects a SharePoint site URL, user name and password, checks them locally, and hands them to
 * the base dialog's Login as one array. The overridden hooks lock the inputs during a login,
 * unlock them afterwards, and handle rejected credentials or other failures.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker.SharePoint
{
    internal partial class SharePointLoginForm : DialogLoginForm
    {
        public SharePointLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
            : base(loginAction)
        {
            InitializeComponent();
            WzFlatUtils.InitFlatForm(this);
        }

        /// <summary>
        /// Disables all three fields and the sign-in button so a second sign-in cannot start
        /// mid-login; OnEndLogin re-enables exactly these four.
        /// </summary>
        protected override void OnBeginLogin()
        {
            this.textBoxSiteUrl.Enabled = false;
            this.textBoxUsername.Enabled = false;
            this.textBoxPassword.Enabled = false;
            this.buttonSignIn.Enabled = false;
        }

        protected override void OnEndLogin()
        {
            this.textBoxSiteUrl.Enabled = true;
            this.textBoxUsername.Enabled = true;
            this.textBoxPassword.Enabled = true;
            this.buttonSignIn.Enabled = true;
        }

        protected override void OnLoginUnauthorized()
        {
            // Only the password is cleared and focused, so the user retypes that field and keeps
            // the URL and user name.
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
            string siteUrl = this.textBoxSiteUrl.Text;
            string username = this.textBoxUsername.Text;
            string password = this.textBoxPassword.Text;
            this.labelErrorMessage.Text = null;

            // StartsWith here is case-sensitive and runs first, so a URL without the scheme, or
            // with an upper-case one, is rejected before the other fields are checked.
            if (!siteUrl.StartsWith("http://") && !siteUrl.StartsWith("https://"))
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_INVALID_SITEURL;
                this.textBoxSiteUrl.Focus();
                return;
            }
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

            // Order is site URL, user name, password; a slash is always appended, so a URL already
            // ending in "/" arrives with two.
            Login(new string[] { siteUrl + "/", username, password });
        }
    }
}
