// Stands in for the Control Center host: its password field and number box.
using System;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    // Shows the password read-only, or as many '*' as it has characters while HidePassword is set.
    public class PasswordInput : TextBox
    {
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
            "Password", typeof(string), typeof(PasswordInput), new PropertyMetadata(new PropertyChangedCallback(OnShownChanged)));
        public static readonly DependencyProperty HidePasswordProperty = DependencyProperty.Register(
            "HidePassword", typeof(bool), typeof(PasswordInput), new PropertyMetadata(false, new PropertyChangedCallback(OnShownChanged)));

        public PasswordInput()
        {
            IsReadOnly = true;
        }

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }

        public bool HidePassword
        {
            get { return (bool)GetValue(HidePasswordProperty); }
            set { SetValue(HidePasswordProperty, value); }
        }

        static void OnShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordInput input = (PasswordInput)d;
            string password = input.Password == null ? "" : input.Password;
            input.Text = input.HidePassword ? new string('*', password.Length) : password;
        }
    }

    // Shows Value; a number typed into it is clamped to Minimum..Maximum and written to Value
    // when it loses the focus.
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(int), typeof(NumericUpDown), new FrameworkPropertyMetadata(0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(OnValueChanged)));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(int), typeof(NumericUpDown), new PropertyMetadata(int.MinValue));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(int), typeof(NumericUpDown), new PropertyMetadata(int.MaxValue));

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((NumericUpDown)d).Text = e.NewValue.ToString();
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            int typed;
            if (int.TryParse(Text, out typed))
                Value = Math.Max(Minimum, Math.Min(Maximum, typed));
            Text = Value.ToString();
        }
    }
}
