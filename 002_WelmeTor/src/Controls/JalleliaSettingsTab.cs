using System.Windows;
using Edit = System.Windows.Controls.Primitives.TextBoxBase;
using UserControl = System.Windows.Controls.UserControl;

namespace WelmeTor.Controls;
