// Stand-in for WPF, for the tests and the example on Linux only (WPF does not run there): the
// types the runtime must find to load the plug-in's panel type, empty. Nothing here draws or runs.
namespace System.Windows.Threading
{
    public abstract class DispatcherObject
    {
    }
}

namespace System.Windows
{
    public class DependencyObject : Threading.DispatcherObject
    {
    }
}
