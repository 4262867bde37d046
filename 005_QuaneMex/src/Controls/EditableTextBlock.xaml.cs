/*
 * Provides a label that switches into an in-place text editor. Text holds the committed value, and
 * EditText is the working copy while the editor is open. The IsInEditMode setter copies Text into
 * EditText and oldText on entry, and copies EditText back into Text on exit. The display and
 * editor event handlers drive that setter from clicks, Return, Escape and focus loss. The private
 * fields oldText and _bOnSelect carry state between these handlers.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace QuaneMex.Controls
{
    public partial class EditableTextBlock : UserControl
    {
        /// <summary>
        /// Value of Text captured on entering edit mode, which Escape restores after the commit
        /// made by leaving edit mode.
        /// </summary>
        string oldText;
        /// <summary>
        /// Armed by the first mouse down on the display and cleared by MouseLeave or Loaded, so
        /// only a later press on the same display enters edit mode.
        /// </summary>
        bool _bOnSelect;

        public static readonly DependencyProperty EditTextProperty = DependencyProperty.Register("EditText", typeof(string), typeof(EditableTextBlock), new PropertyMetadata(""));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(EditableTextBlock), new PropertyMetadata(""));
        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register("IsEditable", typeof(bool), typeof(EditableTextBlock), new PropertyMetadata(true));
        public static readonly DependencyProperty IsInEditModeProperty = DependencyProperty.Register("IsInEditMode", typeof(bool), typeof(EditableTextBlock), new PropertyMetadata(false));
        public static readonly DependencyProperty TextFormatProperty = DependencyProperty.Register("TextFormat", typeof(string), typeof(EditableTextBlock), new PropertyMetadata("{0}"));

        public EditableTextBlock()
        {
            this.InitializeComponent();
            // Focusable lets the control itself take keyboard focus, and a null FocusVisualStyle
            // removes the dashed focus rectangle WPF would otherwise draw around it.
            this.Focusable = true;
            this.FocusVisualStyle = null;
        }

        public String Text
        {
            get { return (String)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public String EditText
        {
            get { return (String)GetValue(EditTextProperty); }
            set { SetValue(EditTextProperty, value); }
        }

        public Boolean IsEditable
        {
            get { return (Boolean)GetValue(IsEditableProperty); }
            set { SetValue(IsEditableProperty, value); }
        }

        public Boolean IsInEditMode
        {
            get
            {
                // Reports false while IsEditable is false, whatever value is stored in the
                // dependency property.
                return this.IsEditable && (Boolean)GetValue(IsInEditModeProperty);
            }
            set
            {
                // When IsEditable is false the whole assignment is ignored, including the text
                // copies. A binding that writes IsInEditModeProperty directly through SetValue
                // skips this setter and its copies.
                if (this.IsEditable)
                {
                    if (value)
                    {
                        this.EditText = this.Text;
                        this.oldText = this.Text;
                    }
                    else
                    {
                        // Leaving edit mode commits the edited text, so any caller that sets false
                        // here accepts the edit unless it overwrites Text afterwards, as Escape
                        // does.
                        this.Text = this.EditText;
                    }
                    SetValue(IsInEditModeProperty, value);
                }
            }
        }
        public string TextFormat
        {
            get { return (string)GetValue(TextFormatProperty); }
            set
            {
                // An empty format is replaced by "{0}" so FormattedText still shows the text
                // unchanged.
                if (value == "")
                {
                    value = "{0}";
                }
                SetValue(TextFormatProperty, value);
            }
        }
        public string FormattedText
        {
            get
            {
                // For example, TextFormat "Item: {0}" with Text "A" gives "Item: A".
                return String.Format(this.TextFormat, this.Text);
            }
        }

        void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            textBox.Focus();

            // Refreshes the working copy when the editor appears, and SelectAll means the first
            // keystroke replaces the whole text.
            this.EditText = this.Text;
            textBox.SelectAll();
        }

        void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {                        
            // Leaving edit mode on focus loss commits EditText into Text, the same as Return.
            this.IsInEditMode = false;
            if (this.EditText != this.Text)
            {
                String txt = EditText.Trim();
                String eStr = @"[\\/:\*\?""<>\|]";
                
                Regex reg = new Regex(eStr);
                Match m = reg.Match(txt);
                if (txt != String.Empty && !m.Success)
                {
                    MessageBox.Show(String.Format(Application.Current.FindResource("MB_EXIST").ToString(), txt), "QuaneMex", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }
        void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return commits the edit, and marking it handled stops the key from reaching
                // other elements.
                this.IsInEditMode = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // This order matters: leaving edit mode first copies EditText into Text, and only
                // then is the text captured on entry put back, which undoes that commit.
                this.IsInEditMode = false;
                this.Text = this.oldText;
                e.Handled = true;
            }
        }

        void DisplayBox_MouseLeave(object sender, MouseEventArgs e)
        {
            _bOnSelect = false;
        }

        void DisplayBox_Loaded(object sender, RoutedEventArgs e)
        {
            _bOnSelect = false;
        }

        void DisplayBox_MouseDown(object sender, MouseButtonEventArgs e)
        {
             // For a slow second click, ClickCount 1 with the display already armed enters edit
             // mode.
             if (_bOnSelect)
             {
                 this.IsInEditMode = true;
             }
             else
             {
                 _bOnSelect = true;
             }

             // In a double-click the second press first enters edit mode and then leaves it at
             // once, committing EditText, which equals Text, so the text stays unchanged and the
             // editor closes.
             if (e.ClickCount == 2)
             {
                 this.IsInEditMode = false;
             }
        }

        
    }
}
