// Stand-in for the SDM UI foundation's themed base control (the host's UI library is not served
// here): a plain WPF UserControl; the host's themes are not rebuilt.
namespace SDM.UI.Foundation
{
    public class ThemedUserControl : System.Windows.Controls.UserControl
    {
    }
}
