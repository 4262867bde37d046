/*
 * Code-behind for a modal password prompt whose DialogResult tells the caller whether OK or Cancel
 * was chosen.
 */
using System.Windows;
using System.Windows.Controls;

namespace ClassicQuaneMex
{
    /// <summary>
    /// Interaction logic for RBPWBox.xaml
    /// </summary>
    public partial class RBPWBox : Window
    {
        public RBPWBox()
        {
            InitializeComponent();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cleared on cancel, so a caller reading passwordBox afterwards finds no password.
            passwordBox.Password = string.Empty;
            DialogResult = false;
            Close();
        }

        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
