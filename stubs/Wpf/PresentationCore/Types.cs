// Stand-in for WPF, for the tests and the example on Linux only (WPF does not run there): the
// types the runtime must find to load the plug-in's panel type, empty. Nothing here draws or runs.
namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject
    {
    }
}

namespace System.Windows
{
    public class UIElement : Media.Visual
    {
    }
}
