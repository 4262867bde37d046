using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CloudStoragePicker
{
    /// <summary>
    /// Base of the login forms. A form checks what was typed and calls Login, which runs the
    /// service's loginAction; on success the form closes with OK and LoginResult holds its
    /// result. Closing the form cancels a running login.
    /// </summary>
    public class DialogLoginForm : Form
    {
        private readonly Func<string[], CancellationToken, Task<string>> _loginAction;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public DialogLoginForm(Func<string[], CancellationToken, Task<string>> loginAction)
        {
            _loginAction = loginAction;
        }

        public string LoginResult { get; private set; }

        /// <summary>
        /// OnBeginLogin, then loginAction; back on the form's thread OnEndLogin comes first (it
        /// enables the controls the handlers focus), then OnLoginUnauthorized for a refused
        /// sign-in, or the error and OnLoginException for any other failure.
        /// </summary>
        protected async void Login(string[] loginData)
        {
            OnBeginLogin();
            try
            {
                LoginResult = await _loginAction(loginData, _cancellation.Token);
            }
            catch (Exception e)
            {
                if (IsDisposed)
                    return;
                OnEndLogin();
                if (Picker.Unwrap(e) is UnauthorizedAccessException)
                    OnLoginUnauthorized();
                else if (!(e is OperationCanceledException))
                {
                    MessageBox.Show(this, Picker.Unwrap(e).Message, Text);
                    OnLoginException();
                }
                return;
            }
            if (IsDisposed)
                return;
            OnEndLogin();
            DialogResult = DialogResult.OK;
        }

        protected virtual void OnBeginLogin()
        {
        }

        protected virtual void OnEndLogin()
        {
        }

        protected virtual void OnLoginUnauthorized()
        {
        }

        protected virtual void OnLoginException()
        {
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _cancellation.Cancel();
            base.OnFormClosed(e);
        }
    }
}
