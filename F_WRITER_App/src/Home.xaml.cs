/*
 * Home page control that, once its markup is built, shows the software name from the shared
 * AppSetting instance.
 */
using F_WRITER_App;
using F_WRITER_App.Models;

namespace F_WRITER_App
{
    public partial class Home : System.Windows.Controls.UserControl
    {
        public Home()
        {
            InitializeComponent();
            tblk_HomeAppName.Text = AppSetting.Instance.F_WRITER_SOFTWARE_NAME;
        }
    }
}
