using System;
using System.Threading.Tasks;
using Reactive.Bindings;

namespace F_WRITER_App.ViewModels
{
    /// <summary>
    /// What the four programming pages share: the user's choice, the part number, the messages,
    /// the counters and the error dialog. A chip model's view model adds its lists and its steps.
    /// </summary>
    abstract class HomeSGViewModel : ViewModelBase
    {
        #region Property
        public ReactivePropertySlim<string> pFrequency { get; } = new ReactivePropertySlim<string>("");
        public ReactivePropertySlim<string> pProductName { get; } = new ReactivePropertySlim<string>("");
        public ReactivePropertySlim<string> pMessageBox { get; } = new ReactivePropertySlim<string>("");
        public ReactivePropertySlim<bool> pDebugMode { get; } = new ReactivePropertySlim<bool>(AppSetting.Instance.DEBUG_MODE);

        /// <summary>
        /// The entries selected in the five lists, as shown (the keys of the lists' dictionaries).
        /// </summary>
        public ReactivePropertySlim<string> pPackage { get; } = new ReactivePropertySlim<string>();
        public ReactivePropertySlim<string> pTemperature { get; } = new ReactivePropertySlim<string>();
        public ReactivePropertySlim<string> pOEfunc { get; } = new ReactivePropertySlim<string>();
        public ReactivePropertySlim<string> pSlewrate { get; } = new ReactivePropertySlim<string>();
        public ReactivePropertySlim<string> pTolerance { get; } = new ReactivePropertySlim<string>();

        /// <summary>
        /// Devices programmed and devices failed since the last ClearCounters.
        /// </summary>
        public ReactivePropertySlim<int> pPassCount { get; } = new ReactivePropertySlim<int>(0);
        public ReactivePropertySlim<int> pFailCount { get; } = new ReactivePropertySlim<int>(0);

        /// <summary>
        /// The page's error dialog: opened here on a failed device, closed by the page.
        /// </summary>
        public ReactivePropertySlim<bool> pDialogOpen { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<string> pDialogText { get; } = new ReactivePropertySlim<string>("");
        #endregion

        private readonly string product;

        protected HomeSGViewModel(string product)
        {
            this.product = product;
        }

        /// <summary>
        /// Shows the part number the chip model gives for the selected entries and pFrequency. An
        /// entry not yet selected throws; the page drops that.
        /// </summary>
        public void CheckParameter()
        {
            pProductName.Value = "";
            if (ReadFrequency(out double frequency))
            {
                pProductName.Value = CheckRequest(frequency) ?? "";
            }
        }

        /// <summary>
        /// Programs the device in the socket and counts it as programmed or failed. A request the
        /// chip model refuses leaves the board alone and counts nothing.
        /// </summary>
        public async Task Program()
        {
            if (!ReadFrequency(out double frequency) || CheckRequest(frequency) == null)
            {
                return;
            }

            (string productName, string error) = await ProgramDevice(frequency);
            if (error == null)
            {
                pPassCount.Value++;
                AddMessage("Programmed: " + productName);
            }
            else
            {
                pFailCount.Value++;
                AddMessage(error);
                pDialogText.Value = error;
                pDialogOpen.Value = true;
            }
        }

        public void ClearCounters()
        {
            pPassCount.Value = 0;
            pFailCount.Value = 0;
        }

        public void ClearMessages()
        {
            pMessageBox.Value = "";
        }

        /// <summary>
        /// The part number for the request, or null when the chip model refuses it.
        /// </summary>
        protected abstract string CheckChipParameter(double frequency);

        /// <summary>
        /// Runs the chip model's steps: the programmed part number, or the error's text.
        /// </summary>
        protected abstract Task<(string productName, string error)> ProgramDevice(double frequency);

        /// <summary>
        /// The part number for the request, or null, with a message, when the chip model refuses it.
        /// </summary>
        private string CheckRequest(double frequency)
        {
            string productName = CheckChipParameter(frequency);
            if (productName == null)
            {
                AddMessage($"{product}: the selected parameters are not available.");
            }
            return productName;
        }

        private bool ReadFrequency(out double frequency)
        {
            frequency = 0;
            if (string.IsNullOrWhiteSpace(pFrequency.Value))
            {
                AddMessage("Enter the output frequency in MHz.");
                return false;
            }
            if (!double.TryParse(pFrequency.Value, out frequency))
            {
                AddMessage($"The output frequency \"{pFrequency.Value}\" is not a number.");
                return false;
            }
            return true;
        }

        private void AddMessage(string text)
        {
            pMessageBox.Value += text + Environment.NewLine;
        }
    }
}
