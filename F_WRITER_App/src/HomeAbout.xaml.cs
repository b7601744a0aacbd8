using System;
using System.Windows.Controls;
using System.Windows.Data;
using F_WRITER_App.ViewModels;

namespace F_WRITER_App
{
    public partial class HomeAbout : System.Windows.Controls.UserControl
    {
        private HomeAboutViewModel ViewModel = new();
        public HomeAbout()
        {
            InitializeComponent();
            DataContext = ViewModel;
            // The firmware version is read from the board each time the page is shown.
            Loaded += (sender, e) => ViewModel.LoadedCommand.Execute(null);
            // The binding source is a static member of the view-model class, not the ViewModel
            // instance, so the text follows that shared object's Value.
            tblk_About2.SetBinding(TextBlock.TextProperty, new Binding("Value") { Source = HomeAboutViewModel.CurrentFirmWareVersion_Text });

            // The first line is assigned with = and the later ones appended, so the block holds
            // three lines, each ending in a newline.
            tblk_About0.Text = AppSetting.Instance.F_WRITER_SOFTWARE_NAME + Environment.NewLine;
            tblk_About0.Text += $"Version: " + AppSetting.Instance.F_WRITER_SOFTWARE_VERSION.ToString() + Environment.NewLine;
            tblk_About0.Text += AppSetting.Instance.F_WRITER_SOFTWARE_COPYRIGHT + Environment.NewLine;
            tblk_About1.Text = "Required Firmware Version: " + AppSetting.Instance.F_WRITER_FIRMWARE_VERSION + Environment.NewLine;
        }
    }
}
