/*
 * Sign-in dialog for a name-and-password service. The Sign In handler checks that both fields are
 * filled and hands them to the base class's Login, which runs the login action and calls the
 * overrides around it. The fields and button are disabled while the action runs and re-enabled
 * before either failure handler runs. A refused sign-in clears the password for retyping, and
 * another error returns focus to Sign In.
 */
using System;
using System.Windows.Forms;

namespace CloudStoragePicker.CloudMe
{
    internal partial class CloudMeLoginForm : DialogLoginForm
    {
        public CloudMeLoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
            : base(loginAction)
        {
            InitializeComponent();
            WzFlatUtils.InitFlatForm(this);
        }

        protected override void OnBeginLogin()
        {
            this.textBoxUsername.Enabled = false;
            this.textBoxPassword.Enabled = false;
            this.buttonSignIn.Enabled = false;
        }

        /// <summary>
        /// Runs before the failure handlers, which could not focus a disabled box.
        /// </summary>
        protected override void OnEndLogin()
        {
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
            string username = this.textBoxUsername.Text;
            string password = this.textBoxPassword.Text;
            this.labelErrorMessage.Text = null;

            // Only the length is tested, so a name made of spaces passes; only the first missing
            // field is reported.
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

            Login(new string[] { username, password });
        }
    }
}
