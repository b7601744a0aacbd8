using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace F_WRITER_App
{
    /// <summary>
    /// One tab a page. The board is looked for in the background while the window opens.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = AppSetting.Instance.F_WRITER_SOFTWARE_NAME;
            Task.Run(() => ArduinoIF.SearchFWriter(SerialPort.GetPortNames()));
        }

        private void tabMain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The list boxes inside the pages raise SelectionChanged too; only the tabs count here.
            if (e.OriginalSource != tabMain)
            {
                return;
            }
            foreach (TabItem tab in e.RemovedItems)
            {
                if (tab.Content is HomeSG8018 or HomeSG8101 or HomeSG8200 or HomeSG8201)
                {
                    ((dynamic)tab.Content).panel_Unselect();
                }
            }
            foreach (TabItem tab in e.AddedItems)
            {
                if (tab.Content is HomeSG8018 or HomeSG8101 or HomeSG8200 or HomeSG8201)
                {
                    ((dynamic)tab.Content).init_panel();
                }
            }
        }
    }
}
