using System;
using System.Diagnostics;

namespace F_WRITER_App.Models
{
    /// <summary>
    /// Opens files and web pages with the program the shell assigns to them.
    /// </summary>
    class FileAcc
    {
        public void OpenUrl(Uri uri)
        {
            Process.Start(new ProcessStartInfo(uri.IsFile ? uri.LocalPath : uri.AbsoluteUri) { UseShellExecute = true });
        }
    }
}
