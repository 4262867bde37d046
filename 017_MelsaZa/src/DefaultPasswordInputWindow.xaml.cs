using System.Windows;

namespace MelsaZa
{
    /// <summary>
    /// Asks for the default password twice; OK closes it with DialogResult true, Cancel with false.
    /// </summary>
    public partial class DefaultPasswordInputWindow : Window
    {
        public DefaultPasswordInputWindow()
        {
            InitializeComponent();
            StringLoader str = (StringLoader)this.Resources["LocalizedStrings"];
            this.Title = str.OptionPasswordBtnName;
        }

        public string Password()
        {
            return passwordBox.Password;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // OK is offered only once both boxes hold the same, non-empty password.
            OkButton.IsEnabled = passwordBox.Password.Length > 0 && passwordBox.Password == confirmPasswordBox.Password;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
