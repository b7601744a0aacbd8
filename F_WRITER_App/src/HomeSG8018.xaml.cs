/*
 * A WPF user control's code-behind fills five list boxes with the keys of the view model's lookup
 * dictionaries, sends user actions to that view model, and filters what is typed into numeric text
 * boxes. The view model is created with the control and set as its DataContext, so the XAML
 * bindings and these handlers share one instance. The frequency text is copied into the view model
 * and checked on Enter, Tab or loss of focus. A change of package selection runs the same check.
 * The program button awaits the view model's Program call, and a flag makes clicks ignored while
 * it runs.
 */
using F_WRITER_App.Models;
using F_WRITER_App.ViewModels;
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using MaterialDesignThemes.Wpf;

namespace F_WRITER_App 
{
    public partial class HomeSG8018 : UserControl
    {
        /// <summary>
        /// Built once per control instance, before the constructor body runs, so it already exists
        /// when it is assigned as DataContext.
        /// </summary>
        private HomeSG8018ViewModel ViewModel { set; get; } = new HomeSG8018ViewModel();

        /// <summary>
        /// To avoid conflict with using same button.
        /// </summary>
        private bool isMethodProgramRunning { get; set; }
        public HomeSG8018()
        {
            // Must run first: the named elements such as lbPackage are only assigned by
            // InitializeComponent, and using them earlier would throw.
            InitializeComponent();
            DataContext = ViewModel;
            this.isMethodProgramRunning = false;

            // Each list box gets its own collection of dictionary keys, in the dictionary's
            // enumeration order; the mapped values stay in the view model, and an empty dictionary
            // gives an empty list.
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

        private CheckBox create_CheckBox(string ContentName, string bindParam)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Content = ContentName ?? "";
            checkBox.Margin = new Thickness(5);

            var binding = new System.Windows.Data.Binding(bindParam)
            {
                Mode = System.Windows.Data.BindingMode.TwoWay
            };
            checkBox.SetBinding(CheckBox.IsCheckedProperty, binding);

            return checkBox;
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
            TextBox textBox = sender as TextBox;
            string fullText = GetFullTextAfterInput(textBox, e.Text);

            // Setting Handled rejects the keystroke before it reaches the box, so the text only
            // ever changes to a value that passes the check below.
            e.Handled = !IsValidPositiveDecimal(fullText);
        }

        private string GetFullTextAfterInput(TextBox textBox, string input)
        {
            string currentText = textBox.Text;
            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;

            // Simulate replacing selected text with input
            return currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, input);
        }

        /// <summary>
        /// Rejects mixed separators, repeated separators, blank text and anything that does not
        /// parse as a non-negative double. Example: typing "." into "1.5" gives "1.5.", so dotCount
        /// is 2 and the key is refused; typing "-" gives text that does not parse. double.TryParse
        /// uses the current culture, so whether "1,5" is accepted, and its value, depend on that
        /// culture's separators.
        /// </summary>
        private bool IsValidPositiveDecimal(string text)
        {
            int commaCount = text.Count(c => c == ',');
            int dotCount = text.Count(c => c == '.');

            if ((commaCount > 0) && (dotCount > 0))
            {
                return false;
            }

            if ((commaCount > 1) || (dotCount > 1))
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

        /// <summary>
        /// Only Enter and Tab commit the value. The text is copied into pFrequency before
        /// CheckParameter so the check sees the new frequency, and any exception from either step
        /// is discarded.
        /// </summary>
        private void OnKeyDownHandler(object sender, KeyEventArgs e)
        {
            if ((System.Windows.Input.Key.Enter == e.Key) || (System.Windows.Input.Key.Tab == e.Key))
            {
                try
                {
                    //Set Frequency and Test
                    this.ViewModel.pFrequency.Value = this.paramFrequency.Text;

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

                // Same commit as on Enter or Tab, for when the field loses focus.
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
                // Re-checks with the current frequency value; the text box is not read here.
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
            // Clipboard.SetText throws on null, so nothing is copied while no product name exists.
            if (this.ViewModel.pProductName.Value != null)
            {
                System.Windows.Clipboard.SetText(this.ViewModel.pProductName.Value);
            }
        }

        /// <summary>
        /// Every step before the first await runs on the UI thread, so the flag check and set
        /// cannot be interleaved by a second click. The finally block re-enables the button whether
        /// Program succeeds or throws. The catch keeps an exception from leaving this async void
        /// method, where it would be raised on the dispatcher.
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
            // Pins the box to the bottom and scrolls so the newest message stays visible.
            this.tbMessageBox.VerticalAlignment = VerticalAlignment.Bottom;
            this.tbMessageBox.ScrollToEnd();
        }

        private void tbMessageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Replaces the shown text with the view model's message value, then scrolls to the
            // last line.
            this.tbMessageBox.Text = this.ViewModel.pMessageBox.Value;

            this.tbMessageBox.ScrollToEnd();
        }

        private void CloseDialog_Click(object sender, RoutedEventArgs e)
        {
            // Clears the view model's dialog-open flag; the dialog's visibility is expected to
            // follow that value through a binding.
            ViewModel.pDialogOpen.Value = false;
        }
    }
}
