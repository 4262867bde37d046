/*
 * Collects an access key and a secret key, checks that both are filled in, and hands them to the
 * base DialogLoginForm's Login. The form overrides the base login hooks to lock its inputs while a
 * login runs and to show the outcome.
 */
using System;
using System.Windows.Forms;

namespace CloudStoragePicker.AmazonS3
{
    internal partial class AmazonS3LoginForm : DialogLoginForm
    {
        public AmazonS3LoginForm(Func<string[], System.Threading.CancellationToken, System.Threading.Tasks.Task<string>> loginAction)
            : base(loginAction)
        {
            InitializeComponent();
            WzFlatUtils.InitFlatForm(this);
        }

        protected override void OnBeginLogin()
        {
            // Disabling the fields and the button keeps a second sign-in from starting while one
            // is in progress.
            this.textBoxAccessKey.Enabled = false;
            this.textBoxSecretKey.Enabled = false;
            this.buttonSignIn.Enabled = false;
        }

        protected override void OnEndLogin()
        {
            this.textBoxAccessKey.Enabled = true;
            this.textBoxSecretKey.Enabled = true;
            this.buttonSignIn.Enabled = true;
        }

        protected override void OnLoginUnauthorized()
        {
            this.labelErrorMessage.Text = Resources.DIALOGLOGIN_INVALID_ACCESSKEY_OR_SECRETKEY;
            // Only the secret key is cleared, so the access key stays for a retry.
            this.textBoxSecretKey.Clear();
            this.textBoxSecretKey.Focus();
        }

        protected override void OnLoginException()
        {
            this.buttonSignIn.Focus();
        }

        private void buttonSignIn_Click(object sender, EventArgs e)
        {
            string accessKey = this.textBoxAccessKey.Text;
            string secretKey = this.textBoxSecretKey.Text;
            // Any earlier error message is cleared before checking again. The access key is
            // checked first, so when both are empty only its message shows.
            this.labelErrorMessage.Text = null;

            if (accessKey.Length == 0)
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_ACCESSKEY;
                this.textBoxAccessKey.Focus();
                return;
            }
            if (secretKey.Length == 0)
            {
                this.labelErrorMessage.Text = Resources.DIALOGLOGIN_REQUIRE_SECRETKEY;
                this.textBoxSecretKey.Focus();
                return;
            }

            // Order matters: the login action receives the access key at index 0 and the secret
            // key at index 1.
            Login(new string[] { accessKey, secretKey });
        }
    }
}
