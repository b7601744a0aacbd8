/*
 * A WPF user control's code-behind for a second product panel that fills five list boxes with the
 * keys of its view model's dictionaries. It relays commits of the frequency text, package changes,
 * clipboard copy, counter and message clearing to that view model. Keystrokes in numeric boxes are
 * screened before they are applied. The view model is created with the control and made its
 * DataContext, so bindings and handlers work on one object. The program button awaits Program with
 * a running flag so that overlapping runs are refused.
 */
using F_WRITER_App.Models;
using F_WRITER_App.ViewModels;
using MaterialDesignThemes.Wpf;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace F_WRITER_App 
{
    public partial class HomeSG8101 : UserControl
    {
        /// <summary>
        /// One view model per control, created before the constructor runs and shared with the XAML
        /// bindings through DataContext.
        /// </summary>
        private HomeSG8101ViewModel ViewModel { set; get; } = new HomeSG8101ViewModel();

        /// <summary>
        /// To avoid conflict with using same button.
        /// </summary>
        private bool isMethodProgramRunning { get; set; }
        public HomeSG8101()
        {
            // Has to come first, because the list boxes named below are only assigned once the
            // XAML has been loaded.
            InitializeComponent();
            DataContext = ViewModel;
            this.isMethodProgramRunning = false;

            //Initialize content...
            {
                // Each list shows the dictionary keys in enumeration order, while the values stay
                // in the view model for lookups; an empty dictionary leaves its list empty.
                ObservableCollection<string> oc_package = new ObservableCollection<string>();
                foreach (string str in ViewModel.dicPackage.Keys)
                {
                    oc_package.Add(str);
                }
                this.lbPackage.ItemsSource = oc_package;

                ObservableCollection<string> oc_temperature = new ObservableCollection<string>();
                foreach (string str in ViewModel.dicTemperature.Keys)
                {
                    oc_temperature.Add(str);
                }
                this.lbTemperature.ItemsSource = oc_temperature;

                ObservableCollection<string> oc_oefunc = new ObservableCollection<string>();
                foreach (string str in ViewModel.dicOEfunc.Keys)
                {
                    oc_oefunc.Add(str);
                }
                this.lbOEfunc.ItemsSource = oc_oefunc;

                ObservableCollection<string> oc_slewrate = new ObservableCollection<string>();
                foreach (string str in ViewModel.dicSlewrate.Keys)
                {
                    oc_slewrate.Add(str);
                }
                this.lbSlewrate.ItemsSource = oc_slewrate;

                ObservableCollection<string> oc_tolerance = new ObservableCollection<string>();
                foreach (string str in ViewModel.dicTolerance.Keys)
                {
                    oc_tolerance.Add(str);
                }
                this.lbTolerance.ItemsSource = oc_tolerance;
            }

            {
                bool isDbg = ViewModel.pDebugMode.Value;
            }
        }

        private void gen_Contents()
        {
       }

        public void init_panel()
        {
            this.ViewModel.pMessageBox.Value = string.Empty;
        }

        public void panel_Unselect()
        {
            this.ViewModel.pMessageBox.Value = string.Empty;
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // The pattern match skips validation for any sender that is not a TextBox, and the
            // keystroke is then allowed.
            if (sender is TextBox textBox)     
            {
                string fullText = GetFullTextAfterInput(textBox, e.Text);
                e.Handled = !IsValidPositiveDecimal(fullText);
            }
        }

        private string GetFullTextAfterInput(TextBox textBox, string input)
        {
            // Simulate replacing selected text with input
            return textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, input);
        }

        /// <summary>
        /// Refuses text holding both ',' and '.', or more than one of either, or blank text, then
        /// requires a parse to a value of zero or more. Example: a lone "." fails TryParse, so a
        /// value cannot begin with a separator; "0" passes. Parsing follows the current culture's
        /// number format.
        /// </summary>
        private bool IsValidPositiveDecimal(string text)
        {
            if ((text.Count(c => c == ',') > 0) && (text.Count(c => c == '.') > 0))
            {
                return false;
            }

            if ((text.Count(c => c == ',') > 1) || (text.Count(c => c == '.') > 1))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Try parsing to a double, ensure it's positive
            return double.TryParse(text, out double result) && result >= 0;
        }

        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            // Enter or Tab copies the typed frequency into the view model and then runs
            // CheckParameter in that order; failures in either are discarded.
            if ((System.Windows.Input.Key.Enter == e.Key) || (System.Windows.Input.Key.Tab == e.Key))
            {
                try
                {
                    //Set Frequency and Test
                    this.ViewModel.pFrequency.Value = paramFrequency.Text;

                    this.ViewModel.CheckParameter();
                }

                catch (Exception)
                {
                    //Nothing to do.
                }
            }
        }

        private void OnLostFocusHandler(object sender, RoutedEventArgs e)
        {
            try
            {
                //Set Frequency and Test
                this.ViewModel.pFrequency.Value = paramFrequency.Text;

                this.ViewModel.CheckParameter();
            }

            catch (Exception)
            {
                //Nothing to do.
            }
        }

        private void lbPackage_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // The check reuses the frequency already stored in the view model.
                this.ViewModel.CheckParameter();
            }

            catch (Exception)
            {
                //Nothing to do.
            }
        }

        private void Open_URL(object sender, RoutedEventArgs e)
        {
            FileAcc fileAcc = new FileAcc();

            fileAcc.OpenUrl(new Uri(@"https://www.oscillator-vendor.example/ja/products/crystal_oscillator/#sub03"));
        }

        private void CopyTextToClipboard(object sender, RoutedEventArgs e)
        {
            // A null product name is skipped because Clipboard.SetText throws on null.
            if (this.ViewModel.pProductName.Value != null)
            {
                System.Windows.Clipboard.SetText(this.ViewModel.pProductName.Value);
            }
        }

        /// <summary>
        /// Because the click handlers run on the UI thread, no second run starts while one is
        /// awaited. The flag is cleared in finally, so it is reset after success or failure, and
        /// exceptions are caught to keep them out of this async void handler.
        /// </summary>
        private async void btnProgram_Click(object sender, RoutedEventArgs e)
        {
            if (this.isMethodProgramRunning)
            {
                return;
            }

            this.isMethodProgramRunning = true;

            try
            {
                await this.ViewModel.Program();
            }

            catch (Exception)
            {
                //Nothing to do.
            }

            finally
            {
                this.isMethodProgramRunning = false;
            }
        }

        private void btClearCounter_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ClearCounters();
        }

        private void btnClearMessages_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.ClearMessages();
        }

        private void tbMessageBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Aligns the message box to the bottom and scrolls so the latest entry is visible.
            this.tbMessageBox.VerticalAlignment = VerticalAlignment.Bottom;
            this.tbMessageBox.ScrollToEnd();
        }

        private void tbMessageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Shows the view model's current message text and scrolls to its end.
            this.tbMessageBox.Text = this.ViewModel.pMessageBox.Value;

            this.tbMessageBox.ScrollToEnd();
        }

        private void CloseDialog_Click(object sender, RoutedEventArgs e)
        {
            // Sets the view model's dialog-open flag to false.
            ViewModel.pDialogOpen.Value = false;
        }
    }
}
