// Stand-in for the Extended WPF Toolkit's IntegerUpDown (the toolkit is not served here): a text box
// whose Value is the whole number typed in it, or null when it holds none.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : TextBox
    {
        public int? Value
        {
            get => int.TryParse(Text, out var value) ? value : (int?)null;
            set => Text = value?.ToString();
        }
    }
}
