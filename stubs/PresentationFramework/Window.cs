// Stand-in for WPF's window types (PresentationFramework), which Mono lacks. A method that names a
// window (OpenRevitFile's version picker, CheckCefSharp's warning) can then be compiled and run up to
// the window. A window's constructor (InitializeComponent) needs WPF and is not run here, so the
// windows themselves (SelectRevitVersion, CheckCefSharpUI) are read through the code.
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

    public class Label
    {
    }

    public class Button
    {
    }
}
