/*
 * Help page that builds four hyperlinks in code: two in tblk0 for the English and Japanese
 * manuals, and two in tblk1 for the English and Japanese application addresses. Each link is given
 * a NavigateUri so that clicking it raises RequestNavigate. Its handler then opens its own target
 * through the shared FileAcc and marks the event handled, so no built-in navigation follows.
 */
using F_WRITER_App;
using F_WRITER_App.Models;
using System;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Documents;
using System.Windows.Media;

namespace F_WRITER_App
{
    public partial class HomeHelp : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// One FileAcc instance serves all four link handlers.
        /// </summary>
        FileAcc fileAcc = new FileAcc();
        public HomeHelp()
        {
            InitializeComponent();
            // Each link parses the same colour string with a fresh BrushConverter and uses font
            // size 16, so all four look alike.
            var link1 = new Hyperlink(new Run("•English"))
            {
                NavigateUri = new Uri("custom://action"),
                FontSize = 16,
                Foreground = (Brush) new BrushConverter().ConvertFromString("#1F5DB2")
            };
            link1.RequestNavigate += (sender, e) =>
            {
                // The manual setting is resolved against the program's folder at click time: a file
                // name opens the copy shipped beside the program, an absolute address stays as it is.
                fileAcc.OpenUrl(new Uri(new Uri(AppContext.BaseDirectory), AppSetting.Instance.FwriterAppManual_en));
                e.Handled = true;
            };
            var link2 = new Hyperlink(new Run("•Japanese"))
            {
                NavigateUri = new Uri("custom://action"),
                FontSize = 16,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#1F5DB2")
            };
            link2.RequestNavigate += (sender, e) =>
            {
                fileAcc.OpenUrl(new Uri(new Uri(AppContext.BaseDirectory), AppSetting.Instance.FwriterAppManual_ja));
                e.Handled = true;
            };
            tblk0.Inlines.Add(link1);
            // Newline inlines put each link on its own line. tblk1 gets no newline after its last
            // link.
            tblk0.Inlines.Add(Environment.NewLine);
            tblk0.Inlines.Add(link2);
            tblk0.Inlines.Add(Environment.NewLine);

            var link3 = new Hyperlink(new Run("•English"))
            {
                NavigateUri = new Uri("custom://action"),
                FontSize = 16,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#1F5DB2")
            };
            link3.RequestNavigate += (sender, e) =>
            {
                // Unlike the manual links, the address setting is passed straight to OpenUrl
                // without being resolved against the program folder.
                fileAcc.OpenUrl(AppSetting.Instance.FwriterApp_url_en);
                e.Handled = true;
            };
            var link4 = new Hyperlink(new Run("•Japanese"))
            {
                NavigateUri = new Uri("custom://action"),
                FontSize = 16,
                Foreground = (Brush)new BrushConverter().ConvertFromString("#1F5DB2")
            };
            link4.RequestNavigate += (sender, e) =>
            {
                fileAcc.OpenUrl(AppSetting.Instance.FwriterApp_url_ja);
                e.Handled = true;
            };
            tblk1.Inlines.Add(link3);
            tblk1.Inlines.Add(Environment.NewLine);
            tblk1.Inlines.Add(link4);
        }
    }
}
