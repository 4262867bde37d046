/*
 * A templated WPF spinner for a small whole-number count that it also reports to a native window.
 * Value is kept as text so that one configured text can stand in for a number, and every value is
 * coerced into 1..Maximum. The template's buttons step the value through class-level commands
 * whose CanExecute keeps each step within Minimum..Maximum. The template's text box is cut to at
 * most two digits as the user types and normalized when focus comes and goes. Clamping, stepping
 * and a changed edit each send the count with SendMessage, using a window handle and message id
 * that are static and shared by every spinner, so MainHandle and MsgResetBurnOrCopyNumber should
 * be set first.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace QuaneMex.Global.Controls
{
    /// <summary>
    /// User Control that enables the user the ablity to enter a decimal and 
    /// use up and down arrow buttons to increment and decrement its value.
    /// </summary>
    public class NumericSpinner : Control
    {
        #region Fields

        /// <summary>
        /// Identifies the Minimum dependency property.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty;
        /// <summary>
        /// Identifies the Maximum dependency property.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty;
        /// <summary>
        /// Identifies the Value dependency property.
        /// </summary>
        public static readonly DependencyProperty ValueProperty;
        /// <summary>
        /// Identifies the Increment dependency property.
        /// </summary>
        public static readonly DependencyProperty IncrementProperty;
        /// <summary>
        /// Identifies the EditCapability dependency property.
        /// </summary>
        public static readonly DependencyProperty EditCapabilityProperty;
        /// <summary>
        /// Identifies the ValueChanged routed event.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent;

        // Commands supported by the control
        private static RoutedCommand _increaseCommand = null;
        private static RoutedCommand _decreaseCommand = null;
        private ButtonBase _increaseButton;
        private ButtonBase _decreaseButton;
        private TextBox _editField;

        /// <summary>
        /// The handle to the main window.
        /// </summary>
        private static IntPtr _mainHandle = IntPtr.Zero;
        /// <summary>
        /// Native SendMessage, used to report a count to MainHandle with the count in wParam and 0
        /// in lParam.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        /// <summary>
        /// Text that Value may hold in place of a number; while it is null, no text mapping
        /// applies.
        /// </summary>
        private string _outofRangeDisplayString = null;
        /// <summary>
        /// Number that the display text stands for whenever Value is read or ValueChanged is
        /// raised.
        /// </summary>
        private int _outofRangeDisplayStringID = 3;
        /// <summary>
        /// Message id for SendMessage; it is static, so the last spinner to set it decides it for
        /// all of them.
        /// </summary>
        private static int _nMsgResetBurnOrCopyNumber;
        /// <summary>
        /// Value recorded when the edit box gains focus; it is compared on focus loss to decide
        /// whether to send a message.
        /// </summary>
        private decimal _preValue = 1;
        #endregion

        #region Constructors
        /// <summary>Static ctor to register CommandBindings to implement the UpDown behavior.</summary>
        static NumericSpinner()
        {
            // Initialize dependency properties
            MinimumProperty = DependencyProperty.Register("Minimum", typeof(decimal), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(decimal.MinValue, new PropertyChangedCallback(OnMinimumChanged),
                new CoerceValueCallback(ConstrainToRange)));
            // Maximum defaults to decimal.MaxValue and is coerced to at least 1. Minimum,
            // registered above, goes through the same 1..Maximum clamp as Value.
            MaximumProperty = DependencyProperty.Register("Maximum", typeof(decimal), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(decimal.MaxValue, new PropertyChangedCallback(OnMaximumChanged),
                new CoerceValueCallback(ConstrainMaximum)));
            // Value is a string so that the display text can be stored in it. It binds two-way by
            // default, and every assignment passes through StrConstrainToRange.
            ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(0.0.ToString(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault |
                    FrameworkPropertyMetadataOptions.Journal,
                    new PropertyChangedCallback(OnValueChanged), new CoerceValueCallback(StrConstrainToRange)));
            // Increment defaults to 1; IsValidIncrement makes the property system reject zero or
            // negative steps.
            IncrementProperty = DependencyProperty.Register("Increment", typeof(decimal), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(1M), new ValidateValueCallback(IsValidIncrement));
            EditCapabilityProperty = DependencyProperty.Register("EditCapability", typeof(bool), typeof(NumericSpinner), new FrameworkPropertyMetadata(false));


            // Register routed events
            ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
                typeof(RoutedPropertyChangedEventHandler<decimal>), typeof(NumericSpinner));

            _increaseCommand = null;
            _decreaseCommand = null;

            // Set the default style key
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericSpinner), new FrameworkPropertyMetadata(typeof(NumericSpinner)));

            // Register command bindings
            _decreaseCommand = new RoutedCommand("DecreaseCommand", typeof(NumericSpinner));
            // The command properties return these fields, so both must exist before the bindings
            // below are built.
            _increaseCommand = new RoutedCommand("IncreaseCommand", typeof(NumericSpinner));

            // Class bindings let every spinner handle these commands when they are raised from
            // inside it. The CanExecute handlers decide when each command is available.
            CommandManager.RegisterClassCommandBinding(typeof(NumericSpinner), new CommandBinding(DecreaseCommand,
                new ExecutedRoutedEventHandler(OnExecuteDecreaseCommand), new CanExecuteRoutedEventHandler(OnQueryDecreaseCommand)));
            CommandManager.RegisterClassCommandBinding(typeof(NumericSpinner), new CommandBinding(IncreaseCommand,
                new ExecutedRoutedEventHandler(OnExecuteIncreaseCommand), new CanExecuteRoutedEventHandler(OnQueryIncreaseCommand)));

            // The control itself is not a tab stop; its template parts take focus instead.
            IsTabStopProperty.OverrideMetadata(typeof(NumericSpinner), new FrameworkPropertyMetadata(false));
        }

        /// <summary>Instantiate a new instance of NumericSpinner.</summary>
        public NumericSpinner()
        {
        }

        #region Overrides
        /// <summary>Called when the template is applied.</summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Template parts are looked up only here, so button visibility and edit-box handling
            // do nothing before the template is applied.
            AttachToVisualTree();
        }

        /// <summary>
        /// Provides string version of object.
        /// </summary>
        /// <returns>Debug string for this object.</returns>
        public override string ToString()
        {
            return base.ToString() + " Maximum:" + Maximum.ToString() + " Minimum:" + Minimum.ToString() + " Value:" + Value.ToString();
        }
        #endregion
        /// <summary>
        /// Example: with text T and id 5, assigning Value = 5 stores T, and reading Value back
        /// gives 5. The current Value is not re-evaluated here, so call this before assigning
        /// values.
        /// </summary>
        public void SetOutofRangeDisplayString(string description, int id)
        {
            _outofRangeDisplayString = description;
            _outofRangeDisplayStringID = id;
        }
        #endregion

        #region Dependency property callbacks
        /// <summary>
        /// The minimum value for Value.
        /// </summary>
        public decimal Minimum
        {
            get { return (decimal)GetValue(MinimumProperty); }
            set
            {
                // Captured before the change. If Value sat on the old minimum, it follows the
                // minimum whether the minimum rises or falls. Example: with Minimum 1 and Value 1,
                // setting Minimum 3 gives Value 3; then setting Minimum 2 gives Value 2, while a
                // Value of 5 would stay. These steps run only for assignments through this
                // property, not when bindings, styles or XAML set the dependency property
                // directly.
                bool fIsValueAtMinimum = (Value == Minimum);
                SetValue(MinimumProperty, value);
                if (Value < Minimum)
                {
                    Value = Minimum;
                }
                if (fIsValueAtMinimum)
                {
                    Value = Minimum;
                }

                // Pairs with the Maximum setter, which lowers Minimum whenever Maximum drops below
                // it.
                if (Minimum > Maximum)
                {
                    Maximum = Minimum;
                }
            }
        }

        private static void OnMinimumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// The maximum value for Value.
        /// </summary>
        public decimal Maximum
        {
            get { return (decimal)GetValue(MaximumProperty); }
            set 
            {
                // The value is coerced to at least 1 first, so the comparison below uses the
                // stored value. Example: with Minimum 5, setting Maximum 3 stores 3 and then
                // lowers Minimum to 3.
                SetValue(MaximumProperty, value); 

                if (Minimum > Maximum)
                {
                    Minimum = Maximum;
                }
            }
        }

        private static void OnMaximumChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Coerces Value's text. The display text passes through unchanged; anything else is parsed
        /// as a decimal in the current culture, clamped, and returned as text. Example: with
        /// Maximum 10, "15" becomes "10" and "0" becomes "1". While no display text is set,
        /// CompareTo(null) is never 0, so every value is parsed.
        /// </summary>
        private static object StrConstrainToRange(DependencyObject d, object value)
        {
            NumericSpinner spinner = (NumericSpinner)d;

            if (value.ToString().CompareTo(spinner._outofRangeDisplayString) == 0)
            {
                return spinner._outofRangeDisplayString;
            }

            return ConstrainToRange(d, Convert.ToDecimal(value)).ToString();
        }

        /// <summary>Coerce value to be within the min/max range.</summary>
        /// <param name="d">The NumericSpinner.</param>
        /// <param name="value">The value to test.</param>
        private static object ConstrainToRange(DependencyObject d, object value)
        {
            // Coercion for Minimum, so Minimum is also held within 1..Maximum and can send the
            // same message.
            return ConstrainToRange(d, Convert.ToDecimal(value));
        }

        /// <summary>Coerce Maximum to be at least 1.</summary>
        private static object ConstrainMaximum(DependencyObject d, object value)
        {
            decimal decValue = Convert.ToDecimal(value);
            // Example: 0 or -5 becomes 1, so Maximum stays at or above the lower bound that
            // ConstrainToRange enforces.
            return decValue < 1 ? 1M : decValue;
        }

        /// <summary>
        /// Clamps to [1, Maximum]. The lower bound is always 1, not Minimum. Clamping at the top
        /// also sends the main window Maximum + 1; for example, 15 with Maximum 10 yields 10 and a
        /// wParam of 11. This runs on every coercion of Value and Minimum.
        /// </summary>
        private static decimal ConstrainToRange(DependencyObject d, decimal value)
        {
            NumericSpinner spinner = (NumericSpinner)d;
            decimal decValue = value;

            if (value > spinner.Maximum)
            {
                decValue = spinner.Maximum;
                // Sent during coercion, before the clamped value is stored.
                SendMessage(_mainHandle, _nMsgResetBurnOrCopyNumber, (int)decValue +1, 0);
            }

            if (value < 1)
            {
                decValue = 1;
            }

            return decValue;
        }

        /// <summary>
        /// Value to diplay and modiy.
        /// </summary>
        public decimal Value
        {
            get 
            {
                // CompareTo returns 0 only on an exact match, so a stored display text reads back
                // as its id; any other text is parsed as a number.
                if (((string)GetValue(ValueProperty)).CompareTo(_outofRangeDisplayString) == 0)
                {
                    return _outofRangeDisplayStringID;
                }

                return Convert.ToDecimal(GetValue(ValueProperty)); 
            }
            set 
            {
                // Exactly the id is shown as the display text, once one is set, rather than as a
                // number. Every other value is stored as its decimal string and then coerced.
                if ((decimal)value == _outofRangeDisplayStringID && _outofRangeDisplayString != null)
                {
                    SetValue(ValueProperty, _outofRangeDisplayString);
                }
                else
                {
                    SetValue(ValueProperty, value.ToString()); 
                }
            }
        }

        /// <summary>
        /// Reads and writes the text as a number without the display-text mapping that Value
        /// applies; assigning the id here stores digits, not the display text.
        /// </summary>
        public decimal DecimalValue
        {
            get
            {
                return Convert.ToDecimal(GetValue(ValueProperty));
            }
            set
            {
                SetValue(ValueProperty, value.ToString());
            }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericSpinner spinner = (NumericSpinner)d;
            // Re-raises the property change as the bubbling ValueChanged routed event, carrying
            // the old and new text, which is raised as numbers the way Value reads them.
            RoutedPropertyChangedEventArgs<string> eMod = new RoutedPropertyChangedEventArgs<string>((string)e.OldValue, (string)e.NewValue, NumericSpinner.ValueChangedEvent);
            spinner.OnValueChanged(eMod);
        }

        /// <summary>
        /// Value used when incrementing or Decrementing value.
        /// </summary>
        public decimal Increment
        {
            get { return (decimal)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        /// <summary>
        /// Returning false makes the property system refuse the assignment, so Increment stays
        /// positive.
        /// </summary>
        private static bool IsValidIncrement(object value)
        {
            return ((decimal)value > 0);
        }

        public bool EditCapability
        {
            get { return Convert.ToBoolean(GetValue(EditCapabilityProperty)); }
            set { SetValue(EditCapabilityProperty, value); }
        }

        /// <summary>
        /// set Increase and Decrease Button visible.
        /// </summary>
        public bool ShowDecreaseAndInceraseButton
        {
            // Reading this property, as a binding does, makes both buttons Visible and returns
            // true; the setter does nothing. Buttons not yet found in the template are skipped.
            get 
            {
                if (_increaseButton != null)
                {
                    _increaseButton.Visibility = System.Windows.Visibility.Visible;
                }

                if (_decreaseButton != null)
                {
                    _decreaseButton.Visibility = System.Windows.Visibility.Visible;
                }
                
                return true;
            }
            set 
            {

            }
        }

        /// <summary>
        /// set Increase and Decrease Button invisible.
        /// </summary>
        public bool HiddenDecreaseAndInceraseButton
        {
            // Reading this property hides both buttons, keeping their layout space because it uses
            // Hidden rather than Collapsed, and returns true; the setter does nothing.
            get
            {
                if (_decreaseButton != null)
                {
                    _decreaseButton.Visibility = System.Windows.Visibility.Hidden;
                }

                if (_increaseButton != null)
                {
                    _increaseButton.Visibility = System.Windows.Visibility.Hidden;
                }
                
                return true;
            }
            set
            {

            }
        }

        /// <summary>
        /// Static: setting it on one spinner changes the target window for every spinner.
        /// </summary>
        public IntPtr MainHandle
        {
            get
            {
                return _mainHandle;

            }
            set
            {
                _mainHandle = value;
            }
        }

        /// <summary>
        /// Write-only message id, also static and shared by all spinners.
        /// </summary>
        public int MsgResetBurnOrCopyNumber
        {
            set
            {
                _nMsgResetBurnOrCopyNumber = value;
            }
        }
        
        #endregion

        #region Events

        /// <summary>Occurs when the value of the Value property changes.</summary>
        public event RoutedPropertyChangedEventHandler<decimal> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        #endregion

        #region Commands

        /// <summary>Command for incrementing the Value.</summary>
        public static RoutedCommand IncreaseCommand
        {
            get { return _increaseCommand; }
        }

        /// <summary>Command for decrementing the Value.</summary>
        public static RoutedCommand DecreaseCommand
        {
            get { return _decreaseCommand; }
        }

        #endregion

        #region Event Callbacks
    
        /// <summary>Raise the ValueChanged event.</summary>
        protected virtual void OnValueChanged(RoutedPropertyChangedEventArgs<string> e)
        {
            // Converts both texts back to numbers, so handlers see the display text as its id; the
            // default text "0" arrives as 0.
            RaiseEvent(new RoutedPropertyChangedEventArgs<decimal>(TextToValue(e.OldValue), TextToValue(e.NewValue), e.RoutedEvent));
        }

        private decimal TextToValue(string text)
        {
            if (text == _outofRangeDisplayString)
            {
                return _outofRangeDisplayStringID;
            }

            return Convert.ToDecimal(text);
        }

        #endregion

        #region Command Callbacks

        /// <summary>Can decrement the value while the result stays at or above Minimum.</summary>
        private static void OnQueryDecreaseCommand(object target, CanExecuteRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            // Example: with Increment 1 and Minimum 1, the step is refused from 1 (0 < 1) but
            // allowed from 3. While the display text is shown, Value reads as its id, so a step
            // from id 3 stores "2". The first test keeps the subtraction from starting at
            // decimal.MinValue.
            args.CanExecute = ((spinner.Value > decimal.MinValue) && spinner.Value - spinner.Increment >= spinner.Minimum);
        }

        /// <summary>Decrement the value.</summary>
        private static void OnExecuteDecreaseCommand(object target, ExecutedRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            // Goes through the Value setter and its coercion; the message then reads the stored
            // result, truncated to int.
            spinner.Value -= spinner.Increment;
            SendMessage(_mainHandle, _nMsgResetBurnOrCopyNumber, (int)spinner.Value, 0);
        }

        /// <summary>Can increment the value while the result stays at or below Maximum.</summary>
        private static void OnQueryIncreaseCommand(object target, CanExecuteRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            // Mirror of the decrease check: with Increment 1 and Maximum 10, the step is allowed
            // from 9 but refused from 10.
            args.CanExecute = ((spinner.Value < decimal.MaxValue) && spinner.Value + spinner.Increment <= spinner.Maximum);
        }

        /// <summary>Increment the count.</summary>
        private static void OnExecuteIncreaseCommand(object target, ExecutedRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            // If the new number equals the display id and a display text is set, the text is
            // stored instead; the message still carries the number.
            spinner.Value += spinner.Increment;
            SendMessage(_mainHandle, _nMsgResetBurnOrCopyNumber, (int)spinner.Value, 0);
        }

        #endregion

        #region Helpers
        /// <summary>Attach the spinner buttons and text content to the tree.</summary>
        private void AttachToVisualTree()
        {
            // Unhooks parts from any earlier template so that a reapplied template leaves no
            // handlers on the old elements.
            DetachFromVisualTree();

            // spinner thumb buttons
            _increaseButton = GetTemplateChild("PART_IncreaseButton") as ButtonBase;
            if (_increaseButton != null)
            {
                _increaseButton.IsEnabledChanged += OnIncreaseButtonIsEnabledChanged;
            }

            _decreaseButton = GetTemplateChild("PART_DecreaseButton") as ButtonBase;
            if (_decreaseButton != null)
            {
                _decreaseButton.IsEnabledChanged += OnDecreaseButtonIsEnabledChanged;
            }

            // Each part is null-checked, so a template without it simply loses that behavior.
            _editField = GetTemplateChild("PART_TextBox") as TextBox;
            if (_editField != null)
            {
                // In a typical edit, focus gain normalizes the text and records the baseline, each
                // keystroke filters the text, and focus loss commits it.
                _editField.GotKeyboardFocus += _editField_GotKeyBoardFocus;

                _editField.TextChanged += new TextChangedEventHandler(_editField_TextChanged);
                _editField.LostKeyboardFocus += _editField_LostKeyboardFocus;
            }
        }

        /// <summary>
        /// Commits the edit unless the display text is shown. Example: with baseline 4 and Maximum
        /// 10, the user types 25. Coercion turns it into "10" and sends 11, then Value becomes 10,
        /// and because 10 differs from 4 a second message sends 10. Empty text falls back to
        /// Minimum, which the clamp then lifts to at least 1.
        /// </summary>
        void _editField_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;
            if (textbox.Text != _outofRangeDisplayString)
            {
                string tmpStr = textbox.Text;
                if (string.IsNullOrEmpty(tmpStr))
                {
                    tmpStr = Minimum.ToString();
                }
                tmpStr = StrConstrainToRange(this, tmpStr).ToString();
                if (textbox.Text != tmpStr)
                {
                    textbox.Text = tmpStr;
                }

                // Goes through the Value setter, so a number equal to the display id becomes the
                // display text.
                Value = Convert.ToDecimal(textbox.Text);
                if (_preValue != Value)
                {
                    SendMessage(_mainHandle, _nMsgResetBurnOrCopyNumber, (int)Value, 0);
                }
            }
        }

        /// <summary>
        /// Normalizes like focus loss and stores the result in _preValue as the baseline for the
        /// next focus loss; it sends nothing itself, though the clamp may still send its own
        /// message.
        /// </summary>
        private void _editField_GotKeyBoardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;
            if (textbox.Text != _outofRangeDisplayString)
            {
                string tmpStr = textbox.Text;
                if(string.IsNullOrEmpty(tmpStr))
                {
                    tmpStr = Minimum.ToString();
                }
                tmpStr = StrConstrainToRange(this, tmpStr).ToString();
                if(textbox.Text != tmpStr)
                {
                    textbox.Text = tmpStr;
                }
                _preValue = Convert.ToDecimal(textbox.Text);
            }
        }

        /// <summary>
        /// Keeps only the first two digits, dropping signs, separators and any later digits, so the
        /// box holds 0..99 before clamping. The caret moves back by the number of removed
        /// characters: "1a2" with the caret at 3 becomes "12" with the caret at 2.
        /// </summary>
        private void _editField_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textbox = sender as TextBox;
            if (textbox.Text != _outofRangeDisplayString)
            {
                StringBuilder sb = new StringBuilder();
                int cursorPos = textbox.CaretIndex;
                foreach (char ch in textbox.Text)
                {
                    if ("0123456789".Contains(ch.ToString()) && (sb.Length < 2))
                    {
                        sb.Append(ch);
                    }
                }
                string strText = sb.ToString();
                if (strText != textbox.Text)
                {
                    int nHendle = textbox.Text.Length - sb.Length;
                    strText = sb.ToString();
                    cursorPos -= nHendle;
                }

                if (textbox.Text != strText)
                {
                    // Setting Text raises TextChanged again; the second pass finds nothing to
                    // strip, so it stops there.
                    textbox.Text = strText;
                    textbox.CaretIndex = textbox.Text.Length >= cursorPos ? cursorPos : textbox.Text.Length;
                }
            }
        }

        /// <summary>Detach from buttons and content and events.</summary>
        private void DetachFromVisualTree()
        {
            if (_increaseButton != null)
            {
                _increaseButton.IsEnabledChanged -= OnIncreaseButtonIsEnabledChanged;
                _increaseButton = null;
            }

            if (_decreaseButton != null)
            {
                _decreaseButton.IsEnabledChanged -= OnDecreaseButtonIsEnabledChanged;
                _decreaseButton = null;
            }

            if (_editField != null)
            {
                _editField.GotKeyboardFocus -= _editField_GotKeyBoardFocus;
                // A new delegate for the same instance and method compares equal, so this removes
                // the handler added in AttachToVisualTree.
                _editField.TextChanged -= new TextChangedEventHandler(_editField_TextChanged);
                _editField.LostKeyboardFocus -= _editField_LostKeyboardFocus;
                _editField = null;
            }
        }

        /// <summary>
        /// Example: if the decrease button has focus and becomes disabled, focus moves to the
        /// increase button.
        /// </summary>
        private void OnDecreaseButtonIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((!(bool)e.NewValue) &&  _decreaseButton.IsFocused)
            {       
                // currently focused button got disabled, switch to the other one
                SwitchFocus(_increaseButton);
            }
        }

        private void OnIncreaseButtonIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ( (!(bool)e.NewValue) &&  _increaseButton.IsFocused)
            {
                // currently focused button got disabled, switch to the other one
                SwitchFocus(_decreaseButton);
            }
        }
        /// <summary>
        /// Deferred to ApplicationIdle so that the focus change runs after pending enable and
        /// disable updates have been processed.
        /// </summary>
        private void SwitchFocus(ButtonBase button)
        {
            //transfer focus to the other button only if the currently focused one is disabled
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (DispatcherOperationCallback)delegate(object param)
            {
                System.Windows.Input.Keyboard.Focus((IInputElement)param);
                return null;
            }, button);
        }

        #endregion
    }
}
