/*
 * A templated spinner control stores its value as a string dependency property, so the text can
 * hold either digits or a caller-chosen label that stands for a numeric ID. The decimal Value
 * wrapper maps between the two forms. Coercion clamps numeric text into range, and each change is
 * raised again as a bubbling decimal ValueChanged event. The Increase and Decrease routed commands
 * step Value by Increment, and their CanExecute checks compare against Minimum and Maximum. Once a
 * template is applied, its named parts are hooked up: the text box filters typing and commits on
 * focus loss, and each button hands focus to the other when it is disabled.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace ClassicQuaneMex.ControlTemplate
{
    public class NumericSpinner : Control
    {
        #region Constructors

        /// <summary>
        /// The command bindings are registered at class level, so every instance handles Increase
        /// and Decrease routed to it without any per-instance setup. The command objects are
        /// created first so that DecreaseCommand and IncreaseCommand are not null when they are
        /// passed into the bindings.
        /// </summary>
        static NumericSpinner()
        {
            // this style is defined in themes\generic.xaml
            DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericSpinner), new FrameworkPropertyMetadata(typeof(NumericSpinner)));

            _decreaseCommand = new RoutedCommand("DecreaseCommand", typeof(NumericSpinner));
            _increaseCommand = new RoutedCommand("IncreaseCommand", typeof(NumericSpinner));

            CommandManager.RegisterClassCommandBinding(
               typeof(NumericSpinner),
               new CommandBinding(DecreaseCommand,
               new ExecutedRoutedEventHandler(OnExecuteDecreaseCommand),
               new CanExecuteRoutedEventHandler(OnQueryDecreaseCommand)));

            CommandManager.RegisterClassCommandBinding(
               typeof(NumericSpinner),
               new CommandBinding(IncreaseCommand,
               new ExecutedRoutedEventHandler(OnExecuteIncreaseCommand),
               new CanExecuteRoutedEventHandler(OnQueryIncreaseCommand)));

            // With IsTabStop off, keyboard focus skips the control itself and lands on its
            // template parts.
            Control.IsTabStopProperty.OverrideMetadata(typeof(NumericSpinner), new FrameworkPropertyMetadata(false));
        }

        public NumericSpinner()
        {
        }

        #endregion Constructors

        #region Method overrides

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // This runs after the base call so that GetTemplateChild sees the parts of the
            // template just applied.
            AttachToVisualTree();
        }
        public override string  ToString()
        {
        	 // This reads Value, so a stored label appears here as its ID.
        	 return base.ToString() + " Maximum:" + this.Maximum.ToString() + " Minimum:" + this.Minimum.ToString() + " Value:" + this.Value.ToString();
        }
        #endregion Method overrides

        #region Properties
        //out of range 一旦确定则不新增，故不采用Increment Decrement
        public void SetOutofRangeDisplayString(string description, int id)
        {
            // Only the two fields change. Text already stored keeps its current form until Value
            // is next assigned or coerced.
            this._outofRangeDisplayString = description;
            this._outofRangeDisplayStringID = id;
        }

        /// <summary>
        /// Minimum goes through the same clamp as the value text. A requested Minimum above Maximum
        /// becomes Maximum, and one below 1 becomes 1; for example, setting -5 stores 1.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
          DependencyProperty.Register("Minimum", typeof(decimal), typeof(NumericSpinner),
              new FrameworkPropertyMetadata(Decimal.MinValue,
              new PropertyChangedCallback(OnMinimumChanged),
              new CoerceValueCallback(ConstrainToRange)));

        public decimal Minimum
        {
            get { return (decimal)GetValue(MinimumProperty); }
            // Bindings and XAML write the dependency property directly and skip this setter, so
            // the follow-up adjustments below happen only when code assigns Minimum.
            set
            {
                // This records whether Value sat on the old Minimum so that Value can follow it.
                // With Minimum 1 and Value 1, setting Minimum 3 moves Value to 3. Lowering Minimum
                // from 5 to 2 while Value is 5 moves Value down to 2.
                bool wasbound = (Value == Minimum);
                SetValue(MinimumProperty, value);
                if (Value < Minimum)
                {
                    Value = Minimum;
                }
                if (wasbound)
                {
                    Value = Minimum;
                }
                // If Minimum > Maximum holds after the set, Maximum is raised to restore Minimum ≤
                // Maximum.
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
        /// Maximum has no coerce callback, so any decimal is accepted. Only the CLR setter keeps it
        /// consistent with Minimum.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty =
         DependencyProperty.Register("Maximum", typeof(decimal), typeof(NumericSpinner),
             new FrameworkPropertyMetadata(Decimal.MaxValue,
             new PropertyChangedCallback(OnMaximumChanged),
             null));

        /// <summary>
        /// Gets or sets the Maximum This is a dependency property.
        /// </summary>
        public decimal Maximum
        {
            get { return (decimal)GetValue(MaximumProperty); }
            set
            {
                // Lowering Maximum below Minimum pulls Minimum down through the Minimum setter.
                // That setter also moves Value along if Value sat on the old Minimum.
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

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(NumericSpinner),
                new FrameworkPropertyMetadata(
                    0.ToString(),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.Journal,
                    new PropertyChangedCallback(OnValueChanged),
                    new CoerceValueCallback(StrConstrainToRange)));

        /// <summary>
        /// Label text passes through unchanged. Anything else is parsed as a decimal and clamped;
        /// with Maximum 10, "15" becomes "10" and "0" becomes "1". Text that is not a number makes
        /// Convert.ToDecimal throw.
        /// </summary>
        private static object StrConstrainToRange(DependencyObject d, object value)
        {
            NumericSpinner self = (NumericSpinner)d;
            if (value.ToString().CompareTo(self._outofRangeDisplayString) == 0)
            {
                return self._outofRangeDisplayString;
            }
            else
            {
                return ConstrainToRange(d, Convert.ToDecimal(value)).ToString();
            }
        }

        /// <summary>
        /// This is the coerce callback for Minimum. It converts the boxed input so that it reaches
        /// the decimal clamp.
        /// </summary>
        private static object ConstrainToRange(DependencyObject d, object value)
        {
            return ConstrainToRange(d, Convert.ToDecimal(value));
        }

        /// <summary>
        /// The value is capped at Maximum and then floored at 1. The floor test looks at the
        /// incoming value and is applied last, so with Maximum 0 an input of -3 still yields 1.
        /// </summary>
        private static decimal ConstrainToRange(DependencyObject d, decimal value)
        {
            NumericSpinner self = (NumericSpinner)d;

            decimal t = value;

            if (value > self.Maximum)
            {
                t = self.Maximum;
            }

            if (value < 1)
            {
                t = 1;
            }

            return t;
        }

        public decimal Value
        {
            get
            {
                // When the stored text equals the label, the getter reports the label's ID instead
                // of parsing it, so the command checks and the steps see a number.
                if (((string)GetValue(ValueProperty)).CompareTo(this._outofRangeDisplayString) == 0)
                {
                    return this._outofRangeDisplayStringID;
                }
                else
                {
                    return Convert.ToDecimal((string)GetValue(ValueProperty));
                }
            }
            set
            {
                // Assigning the ID stores the label text instead of digits, once a label is set.
                if (value == this._outofRangeDisplayStringID && this._outofRangeDisplayString != null)
                {
                    SetValue(ValueProperty, this._outofRangeDisplayString);
                }
                else
                {
                    // decimal.ToString and Convert.ToDecimal both use the current culture, so this
                    // text parses back to the same number in the getter.
                    SetValue(ValueProperty, value.ToString());
                }
            }
        }
        /// <summary>
        /// This gives raw numeric access without label mapping. Reading throws while the label is
        /// stored, and writing the ID stores its digits, not the label.
        /// </summary>
        public decimal DecimalValue
        {
            get
            {
                 return Convert.ToDecimal((string)GetValue(ValueProperty));
            }
            set
            {                    
                 SetValue(ValueProperty, value.ToString());
            }
        }
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericSpinner spinner = (NumericSpinner)d;
            // The string change is wrapped with ValueChangedEvent as its routed event, so the
            // decimal args built from it are raised under that identity.
            RoutedPropertyChangedEventArgs<string> expl = new RoutedPropertyChangedEventArgs<string>((string)e.OldValue, (string)e.NewValue, NumericSpinner.ValueChangedEvent);
            spinner.OnValueChanged(expl);
        }

        /// <summary>
        /// Validation rejects zero and negative steps; setting one throws ArgumentException. As a
        /// result, every executed command moves Value by a positive amount.
        /// </summary>
        public static readonly DependencyProperty IncrementProperty =
           DependencyProperty.Register("Increment", typeof(decimal), typeof(NumericSpinner),
               new FrameworkPropertyMetadata(1M), new ValidateValueCallback(IsValidIncrement));

        public decimal Increment
        {
            get { return (decimal)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        private static bool IsValidIncrement(object value)
        {
            return (decimal)value > 0;
        }

        /// <summary>
        /// TextBoxReadOnly and EnableButton are stored flags only; no logic in this class reads
        /// them.
        /// </summary>
        public static readonly DependencyProperty TextBoxReadOnlyProperty =
         DependencyProperty.Register("TextBoxReadOnly", typeof(bool), typeof(NumericSpinner),
             new FrameworkPropertyMetadata(false));

        public bool TextBoxReadOnly
        {
            get { return Convert.ToBoolean(GetValue(TextBoxReadOnlyProperty)); }
            set { SetValue(TextBoxReadOnlyProperty, value); }
        }


        public static readonly DependencyProperty EnableButtonProperty =
         DependencyProperty.Register("EnableButton", typeof(bool), typeof(NumericSpinner),
             new FrameworkPropertyMetadata(false));

        public bool EnableButton
        {
            get { return Convert.ToBoolean(GetValue(EnableButtonProperty)); }
            set { SetValue(EnableButtonProperty, value); }
        }

        /// <summary>
        /// The PropertyChanged event occurs when the Value property changes.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent =
           EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<decimal>), typeof(NumericSpinner));

        /// <summary>
        /// The PropertyChanged event occurs when the Value property changes.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<decimal> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        #endregion Properties

        #region Command handlers

        /// <summary>
        /// The Increase command.
        /// </summary>
        public static RoutedCommand IncreaseCommand
        {
            get { return _increaseCommand; }
        }

        /// <summary>
        /// The Decrease command.
        /// </summary>
        public static RoutedCommand DecreaseCommand
        {
            get { return _decreaseCommand; }
        }

        /// <summary>
        /// Fires the PropertyChanged event.
        /// </summary>
        /// <param name="e">
        /// An PropertyChangedEventArgs that contains the event data.
        /// </param>
        protected virtual void OnValueChanged(RoutedPropertyChangedEventArgs<string> e)
        {
            // Both the old and the new text go through ToDecimalValue, so a label arrives as its
            // ID. Handled is copied back, so marking the decimal event handled also marks the
            // string args.
            RoutedPropertyChangedEventArgs<decimal> args = new RoutedPropertyChangedEventArgs<decimal>(ToDecimalValue(e.OldValue), ToDecimalValue(e.NewValue), e.RoutedEvent);
            RaiseEvent(args);
            e.Handled = args.Handled;
        }

        private decimal ToDecimalValue(string s)
        {
            // Text equal to the label maps to the ID. Any other text is parsed, which throws on
            // non-numeric text.
            return (s == this._outofRangeDisplayString) ? this._outofRangeDisplayStringID : Convert.ToDecimal(s);
        }

        private static void OnQueryDecreaseCommand(object target, CanExecuteRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            // Decrease is allowed only while a full step stays at or above Minimum. With Increment
            // 1 and Minimum 2, Value 3 allows it and Value 2 does not.
            args.CanExecute = (spinner.Value > Decimal.MinValue) && (spinner.Value - spinner.Increment >= spinner.Minimum);
        }

        private static void OnExecuteDecreaseCommand(object target, ExecutedRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            // This reads Value, subtracts the step and writes back through the Value setter. The
            // result is therefore coerced, and it becomes the label if it equals the ID.
            spinner.Value -= spinner.Increment;
        }

        private static void OnQueryIncreaseCommand(object target, CanExecuteRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            // This mirrors the decrease check against Maximum. Value 9 with Increment 2 is refused
            // under Maximum 10 because 11 exceeds it.
            args.CanExecute = (spinner.Value < Decimal.MaxValue) && (spinner.Value + spinner.Increment <= spinner.Maximum);
        }

        private static void OnExecuteIncreaseCommand(object target, ExecutedRoutedEventArgs args)
        {
            NumericSpinner spinner = (NumericSpinner)target;
            spinner.Value += spinner.Increment;
        }

        #endregion

        #region Visual tree attach/detach

        private void AttachToVisualTree()
        {
            // Parts of any earlier template are unhooked first, so re-templating neither leaves
            // handlers on old elements nor doubles them.
            DetachFromVisualTree();

            // A missing part is tolerated: the as cast yields null and that part is simply not
            // hooked.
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

            _editField = GetTemplateChild("PART_TextBox") as TextBox;
            if (_editField != null)
            {
                _editField.TextChanged += _editField_TextChanged;
                _editField.LostKeyboardFocus += _editField_LostKeyboardFocus;
            }
        }

        void _editField_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Nothing is committed while the text is the label. Otherwise empty text falls back to
            // Minimum, the text is clamped and written back only if it changed, and the result
            // goes to Value. For example, with Maximum 10, typing "42" shows and stores "10".
            TextBox tBox = sender as TextBox;
            if (tBox.Text != this._outofRangeDisplayString)
            {
                String value = tBox.Text;
                if (String.IsNullOrEmpty(value))
                {
                    value = this.Minimum.ToString();
                }
                value = NumericSpinner.StrConstrainToRange(this, value).ToString();
                if (tBox.Text != value)
                {
                    tBox.Text = value;
                }
                this.Value = Convert.ToDecimal(tBox.Text);
            }
        }

        void _editField_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tBox = sender as TextBox;
            // The filter keeps only digits and at most two of them, so "1a23" becomes "12".
            if (tBox.Text != this._outofRangeDisplayString)
            {
                StringBuilder newString = new StringBuilder();
                int oldIndex = tBox.CaretIndex;
                foreach (var item in tBox.Text)
                {
                    if ("0123456789".Contains(item.ToString()) && newString.Length < 2)
                    {
                        newString.Append(item);
                    }
                }
                string tmpString = newString.ToString();
                if (tmpString != tBox.Text)
                {
                    // The caret moves back by the number of dropped characters, with a floor of 0.
                    // For text "1a2" with the caret at 3, "12" is kept and the caret lands at 2.
                    int i = tBox.Text.Length - newString.Length;//Offset
                    tmpString = newString.ToString();
                    oldIndex = Math.Max(0, oldIndex - i);
                }

                if (tBox.Text != tmpString)
                {
                    // Assigning Text raises TextChanged again, but that pass finds nothing to
                    // strip and stops. The caret is then clamped to the new length.
                    tBox.Text = tmpString;
                    tBox.CaretIndex = (tBox.Text.Length >= oldIndex) ? oldIndex : tBox.Text.Length;
                }
            }
        }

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
                _editField.TextChanged -= _editField_TextChanged;
                _editField.LostKeyboardFocus -= _editField_LostKeyboardFocus;
                _editField = null;
            }
        }

        /// <summary>
        /// Takes focus off of a button if the button is disabled.
        /// </summary>
        private void OnDecreaseButtonIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focus moves only when the button changes to disabled while it holds focus; it then
            // goes to the other button.
            if (e.NewValue != null && (bool)e.NewValue == false)
            {
                if (_decreaseButton.IsFocused)
                {
                    SwitchFocus(_increaseButton);
                }
            }
        }

        /// <summary>
        /// Takes focus off of a button if the button is disabled.
        /// </summary>
        private void OnIncreaseButtonIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue != null && (bool)e.NewValue == false)
            {
                if (_increaseButton.IsFocused)
                {
                    SwitchFocus(_decreaseButton);
                }
            }
        }

        private void SwitchFocus(ButtonBase button)
        {
            //
            // Set focus to the first enabled button in the visual tree
            // BeginInvoke is needed to give focus enough time to reset
            //
            this.Dispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                (DispatcherOperationCallback)delegate(object param)
                {
                    Keyboard.Focus((IInputElement)param);
                    return null;
                },
                button);
        }

        #endregion Visual tree attach/detach

        #region Data

        private ButtonBase _increaseButton;
        private ButtonBase _decreaseButton;
        private TextBox _editField;
        /// <summary>
        /// These are created once in the static constructor and shared by all instances.
        /// </summary>
        private static RoutedCommand _increaseCommand = null;
        private static RoutedCommand _decreaseCommand = null;
        /// <summary>
        /// This is the label text Value may hold instead of digits, paired with the number it
        /// stands for. The fields stay null and 0 until SetOutofRangeDisplayString is called.
        /// </summary>
        private string _outofRangeDisplayString;
        private int _outofRangeDisplayStringID;

        #endregion Data
    }
}
