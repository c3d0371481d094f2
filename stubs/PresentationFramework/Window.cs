// Stand-in for WPF's window types (PresentationFramework), which Mono lacks. A method that names a
// window (OpenRevitFile's version picker) can then be compiled and run up to the window; no window
// is shown here: ShowDialog answers at once as if the user had closed it.
namespace System.Windows
{
    public class Window
    {
        public bool? DialogResult { get; set; }

        public bool? ShowDialog()
        {
            return DialogResult;
        }
    }
}

namespace System.Windows.Interop
{
    public sealed class WindowInteropHelper
    {
        public WindowInteropHelper(Window window)
        {
        }

        public IntPtr Owner { get; set; }
    }
}

namespace System.Windows.Controls
{
    public class ListBox
    {
    }
}
