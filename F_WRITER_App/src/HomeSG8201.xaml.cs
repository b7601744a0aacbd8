/*
 * Connects a WPF panel to its HomeSG8201ViewModel. List boxes are filled from the keys of the view
 * model's dictionaries, and frequency keystrokes are filtered so only non-negative numeric text
 * can be typed. Committed frequency text is pushed into pFrequency before CheckParameter
 * re-evaluates the settings, and a package change runs the same check. The Program button awaits
 * Program behind a busy flag. Other handlers clear counters or messages, copy the product name,
 * open a datasheet page or close the dialog.
 */
using F_WRITER_App.Models;
using F_WRITER_App.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;

namespace F_WRITER_App
{
    /// <summary>
    /// Interaction logic for HomeSG8201.xaml
    /// </summary>
    public partial class HomeSG8201 : UserControl
    {
        #region 전역변수
        /// <summary>
        /// Created by a field initializer, which runs before the constructor body, so the
        /// constructor can bind it and read its dictionaries.
        /// </summary>
        F_WRITER_App.ViewModels.HomeSG8201ViewModel ViewModel = new F_WRITER_App.ViewModels.HomeSG8201ViewModel();

        /// <summary>
        /// Set while btnProgram_Click is awaiting Program and cleared afterwards, so only one run
        /// is in flight at a time.
        /// </summary>
        private bool isMethodProgramRunning;
        #endregion
        #region HomeSG8201 생성자함수
        /// <summary>
        /// Auto Generate
        /// </summary>
        public HomeSG8201()
        {
            InitializeComponent();
            this.DataContext = ViewModel;
            isMethodProgramRunning = false;

            // The ObservableCollections hold only the dictionary keys, in enumeration order. The
            // matching values stay in the view model.
            var packageCollection = new System.Collections.ObjectModel.ObservableCollection<string>();
            foreach (var package in ViewModel.dicPackage.Keys)
            {
                packageCollection.Add(package);
            }

            lbPackage.ItemsSource = packageCollection;

            var temperatureCollection = new System.Collections.ObjectModel.ObservableCollection<string>();
            foreach (var temperature in ViewModel.dicTemperature.Keys)
            {
                temperatureCollection.Add(temperature);
            }

            lbTemperature.ItemsSource = temperatureCollection;


            var OEfuncCollection = new System.Collections.ObjectModel.ObservableCollection<string>();
            foreach (var OEfunc in ViewModel.dicOEfunc.Keys)
            {
                OEfuncCollection.Add(OEfunc);
            }

            lbOEfunc.ItemsSource = OEfuncCollection;


            var slewrateCollection = new System.Collections.ObjectModel.ObservableCollection<string>();
            foreach (var slewrate in ViewModel.dicSlewrate.Keys)
            {
                slewrateCollection.Add(slewrate);
            }

            lbSlewrate.ItemsSource = slewrateCollection;

            var toleranceCollection = new System.Collections.ObjectModel.ObservableCollection<string>();
            foreach (var tolerance in ViewModel.dicTolerance.Keys)
            {
                toleranceCollection.Add(tolerance);
            }

            lbTolerance.ItemsSource = toleranceCollection;
            var debugMode = ViewModel.pDebugMode.Value;

        }
        #endregion

        #region 생성자 함수 그룹
        private void gen_Contents()
        {
        }
        #endregion
        #region HomeSG8201 Panel Deactivate
        /// <summary>
        /// Panel Deactivate
        /// </summary>
        public void init_panel()
        {
            // Empties the message text when the panel is deactivated, which is the same step
            // panel_Unselect takes.
            ViewModel.pMessageBox.Value = string.Empty;
        }
        #endregion
        #region  HomeSG8201 Panel Unselect 함수
        /// <summary>
        /// Panel Unselect
        /// </summary>
        public void panel_Unselect()
        {
            ViewModel.pMessageBox.Value = string.Empty;
        }
        #endregion

        #region HomeSG8201 Parameter Validation
        /// <summary>
        /// Parameter Validation
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Judges the whole text as it would look after the input. Setting Handled to true
            // cancels the keystroke.
            TextBox? textBox = sender as TextBox;
            string fullText = GetFullTextAfterInput(textBox, e.Text);

            // 숫자 입력이 유효한 양수인지 확인
            e.Handled = !IsValidPositiveDecimal(fullText);
        }
        /// <summary>
        /// Removes the selected span, then inserts the input where the selection began. Replacing
        /// "50" (start 0, length 2) with "7" gives "7".
        /// </summary>
        private string GetFullTextAfterInput(TextBox textBox, string input)
        {
            string currentText = textBox.Text;
            int selectionStart = textBox.SelectionStart;
            int selectionLength = textBox.SelectionLength;

            return currentText.Remove(selectionStart, selectionLength).Insert(selectionStart, input);
        }


        /// <summary>
        /// Text fails if it mixes a comma and a period, repeats either, or is blank. Otherwise it
        /// must parse as a double, using the current culture, to zero or more. For example, "3,2"
        /// plus "." mixes separators and is rejected, while "0.5" passes.
        /// </summary>
        private bool IsValidPositiveDecimal(string text)
        {
            // 소수점과 쉼표의 개수를 계산
            int commaCount = text.Count(c => c == ',');
            int periodCount = text.Count(c => c == '.');
            // 소수점과 쉼표을 동시에 포함한 경우
            if (commaCount > 0 && periodCount > 0)
            {
                return false;
            }
            // 소수점과 쉼표가 1번을 넘으면 유효하지 않음
            if (commaCount > 1 || periodCount > 1)
            {
                return false;
            }
            // 공백 문자열
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            
            // 숫자로 변환 가능한지 확인하고 양수인지 확인
            return double.TryParse(text, out double result) && (result >= 0);
        }
        #endregion

        #region HomeSG8201 Parameter Value
        /// <summary>
        /// Parameter Value
        /// </summary>
        private void OnKeyDownHandler(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter and Tab commit the frequency. Any other key is ignored by this handler.
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                try
                {
                    // The box text goes into pFrequency first, then CheckParameter runs.
                    // Exceptions are caught, so the key event always completes.
                    ViewModel.pFrequency.Value = paramFrequency.Text.ToString();
                    ViewModel.CheckParameter();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Commits the frequency on focus loss as well, so leaving the box without Enter or Tab
        /// still updates the view model.
        /// </summary>
        private void OnLostFocusHandler(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewModel.pFrequency.Value = paramFrequency.Text.ToString();
                ViewModel.CheckParameter();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only CheckParameter runs on a package change, and pFrequency is left as it was.
        /// </summary>
        private void lbPackage_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                ViewModel.CheckParameter();
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region OnClick 함수
        /// <summary>
        /// URL to DataSheet Page
        /// </summary>
        private void Open_URL(object sender, RoutedEventArgs e)
        {
            FileAcc fileAcc = new FileAcc();
            fileAcc.OpenUrl(new Uri("https://www.devicemaker.example/crystal/en/products/crystal-oscillator/programmable/info/pspxo-82/#c02"));
        }
        #endregion

        #region
        /// <summary>
        /// Part Number Copy
        /// </summary>
        private void CopyTextToClipboard(object sender, RoutedEventArgs e)
        {
            // Clipboard.SetText throws on null, hence the guard.
            if (ViewModel.pProductName.Value != null)
            {
                Clipboard.SetText(ViewModel.pProductName.Value);
            }
        }
        #endregion
        #region  OnClick 함수
        /// <summary>
        /// Program Button
        /// </summary>
        private async void btnProgram_Click(object sender, RoutedEventArgs e)
        {
            // Checked and set before the await on the UI thread, so clicks during a run return
            // immediately.
            if (isMethodProgramRunning)
            {
                return;
            }
            isMethodProgramRunning = true;

            try
            {
                // In an async void handler, an uncaught exception would reach the dispatcher, so
                // it is caught here.
                await ViewModel.Program();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in finally so a failed run does not leave the button blocked.
                isMethodProgramRunning = false;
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
        #endregion

        #region Add Progress Message
        private void tbMessageBox_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            tbMessageBox.VerticalAlignment = VerticalAlignment.Bottom;
            tbMessageBox.ScrollToEnd();
        }

        private void tbMessageBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Writes pMessageBox.Value back into the box and scrolls to its last line.
            tbMessageBox.Text = ViewModel.pMessageBox.Value;
            tbMessageBox.ScrollToEnd();
        }
        #endregion

        #region 다이얼로그 닫기
        private void CloseDialog_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.pDialogOpen.Value = false;
        }
        #endregion
    }
}
