// Stand-in for Emoji.Wpf's TextBlock (the package is not served here): a plain WPF TextBlock
// shows the text, so emoji appear in the system font's glyphs rather than as coloured images.
namespace Emoji.Wpf
{
    public class TextBlock : System.Windows.Controls.TextBlock
    {
    }
}
