// Stand-in for WPF, for the tests and the example on Linux only (WPF does not run there): the
// types the runtime must find to load the plug-in's panel type, empty. Nothing here draws or runs.
namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
    }

    public class UserControl : ContentControl
    {
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}
