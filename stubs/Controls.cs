// Stands in for the Control Center host: its password field and number box.
using System.Windows.Controls;

namespace ControlCenter
{
    public class PasswordInput : TextBox
    {
    }

    public class NumericUpDown : TextBox
    {
    }
}
