// Stand-in for the Windows Runtime message box: ShowAsync writes the text as one line to
// standard output and completes.
using System;
using System.Threading.Tasks;

namespace Windows.UI.Popups
{
    public sealed class MessageDialog
    {
        private readonly string _content;

        public MessageDialog(string content)
        {
            _content = content;
        }

        public Task ShowAsync()
        {
            Console.WriteLine(_content.Replace("\r", " ").Replace("\n", " "));
            return Task.CompletedTask;
        }
    }
}
