/*
 * Asks the user what to do when a file or folder already exists, and leaves the answer in Value as
 * bits: MB_YES or MB_NO, with MB_ALWALYS OR-ed in when the checkbox is ticked. The constructor
 * fills in the text, icon and checkbox state, and each button handler sets Value and then closes
 * the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ClassicQuaneMex
{
   public  partial class RBMessageBox : Window
    {
       public const int MB_YES = 0x1;
       public const int MB_NO = 0x0;
       public const int MB_ALWALYS = 0x04;
       public int Value;
       /// <param name="isDirectory">是文件夹还是文件。true为文件夹，false为文件</param>
       /// <param name="count">需要操作的文件个数</param>
       public RBMessageBox(string FileName, bool isDirectory, BitmapSource icon, int count)
        {
            this.InitializeComponent();
            string desc = isDirectory
                ? Application.Current.FindResource("MB_FOLDER").ToString()
                : Application.Current.FindResource("MB_FILE").ToString();
            // The checkbox is shown for any count other than 1, including 0.
            if (count == 1)
            {
                this.cbAlways.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.cbAlways.Visibility = Visibility.Visible;
            }
            this.tbInfo.Text = string.Format(Application.Current.FindResource("MB_EXIST_FILE").ToString(), desc, FileName);
            this.Infoico.Source = icon;
            this.cbAlways.IsChecked = false;
            // If the window is closed without either button, Value stays at MB_NO.
            this.Value = MB_NO;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
	        /*YES*/
            Value = MB_YES;
            // Example: Yes with the box ticked gives 0x1 | 0x04 = 0x5, and No with the box ticked
            // gives 0x04.
            Value |= cbAlways.IsChecked.Value ? MB_ALWALYS : 0;
	        this.Close();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            /*NO*/
            this.Value = MB_NO;
            this.Value |= cbAlways.IsChecked.Value ? MB_ALWALYS : 0;
            this.Close();
        }
    }
}
