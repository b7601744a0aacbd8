/*
 * When the view's loaded command runs, this opens the serial port named in ArduinoIF, asks the
 * driver for its firmware revision and writes a display string into a static reactive property.
 * Any exception produces a not-found message instead, and the port is closed afterwards in every
 * case.
 */
using Reactive.Bindings;
using System.Windows.Input;
using System;
using System.Windows;
using Reactive.Bindings.Extensions;
using Reactive.Bindings.Helpers;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Threading;
using F_WRITER_App.Models;
using CommunityToolkit.Mvvm.Messaging;

namespace F_WRITER_App.ViewModels
{
    class HomeAboutViewModel : ViewModelBase
    {

        #region Common process
        public ICommand LoadedCommand { get; }
        #endregion

        #region Common process
        public HomeAboutViewModel()
        {
            this.LoadedCommand = new RelayCommand(ReadCurrentFirmwareVersion);
        }
        #endregion

        #region Command event
        /// <summary>
        /// Every exception, including one from the awaited read, is caught inside this method, so
        /// none escapes the command.
        /// </summary>
        private async void ReadCurrentFirmwareVersion()
        {
            try
            {
                ArduinoIF.driver.serial.OpenSerialPort(ArduinoIF.comPortName);

                CurrentFirmWareVersion_Text.Value = "Current Firmware Version: " + await ArduinoIF.driver.GetSimpleFwRevision() + Environment.NewLine;
            }
            catch (Exception)
            {
                // A null or empty port name gives the generic not-found text; otherwise the
                // message names the port tried.
                if (ArduinoIF.comPortName == null || ArduinoIF.comPortName == "")
                {
                    CurrentFirmWareVersion_Text.Value = "Current Firmware Version: " + "F-WRITER is not found" + Environment.NewLine;
                }
                else
                {
                    CurrentFirmWareVersion_Text.Value = "Current Firmware Version: " + "No F-WRITER on " + ArduinoIF.comPortName + " is found";
                }
            }
            finally
            {
                // This runs even when opening the port threw.
                ArduinoIF.driver.serial.CloseSerialPort();
            }
        }
        #endregion

        #region Property
        /// <summary>
        /// Being static, this value is shared by every instance and kept between views.
        /// </summary>
        public static ReactivePropertySlim<string> CurrentFirmWareVersion_Text { get; set; } = new ReactivePropertySlim<string>();

        #endregion
    }
}
