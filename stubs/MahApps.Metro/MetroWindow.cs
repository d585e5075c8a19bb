// Stand-in for MahApps.Metro (not served): a plain WPF Window with the one member the windows set.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A Window whose title casing can be set; the stand-in keeps the value and draws the
    /// standard window chrome.
    /// </summary>
    public class MetroWindow : Window
    {
        public CharacterCasing TitleCharacterCasing { get; set; }
    }
}
