// Stand-in for the Windows desktop's message box (WPF's System.Windows.MessageBox in
// PresentationFramework), which Mono lacks. It holds only what the product's non-window code
// names: Show writes the message to standard error and answers OK, as a user clicking OK would.
namespace System.Windows
{
    public enum MessageBoxResult
    {
        None = 0,
        OK = 1
    }

    public sealed class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "");
        }

        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            Console.Error.WriteLine(string.IsNullOrEmpty(caption) ? messageBoxText : caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
