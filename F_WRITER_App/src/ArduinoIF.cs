using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace F_WRITER_App
{
    /// <summary>
    /// The board connection every job shares: one driver, the port the board sits on and one batch
    /// builder. The driver's calls must not overlap, so there is only this one.
    /// </summary>
    internal static class ArduinoIF
    {
        public static F_WRITER_Driver.F_WRITER_Driver driver = new F_WRITER_Driver.F_WRITER_Driver();

        /// <summary>
        /// Empty until the board is found.
        /// </summary>
        public static string comPortName = "";

        public static F_WRITER_Driver.F_WRITER_Driver.TxData txData = new F_WRITER_Driver.F_WRITER_Driver.TxData();

        /// <summary>
        /// Looks for the board: the first port that answers with its firmware revision becomes
        /// comPortName. A port that does not answer in time is noted in AppSetting; with no board,
        /// comPortName stays as it is. The search asks through a driver of its own, so that a job
        /// started meanwhile keeps the shared one.
        /// </summary>
        public static async Task SearchFWriter(IEnumerable<string> portNames)
        {
            var probe = new F_WRITER_Driver.F_WRITER_Driver();
            foreach (string portName in portNames)
            {
                try
                {
                    probe.serial.OpenSerialPort(portName);
                    await probe.GetSimpleFwRevision();
                    comPortName = portName;
                    AppSetting.Instance.Hardware_enable.Value = true;
                    return;
                }
                catch (TimeoutException)
                {
                    AppSetting.Instance.HardwareConnectTimeoutOccurred = true;
                }
                catch (Exception)
                {
                }
                finally
                {
                    probe.serial.CloseSerialPort();
                }
            }
        }

        /// <summary>
        /// The driver's entry timing, under the name the chip models use.
        /// </summary>
        public class EntryTiming : F_WRITER_Driver.F_WRITER_Driver.EntryTiming
        {
            public EntryTiming(int VccGND_us, int VccOn_Entry_us, int Entry_Pulse_Unit_Width_us, int After_Entry_Wait_us, int Before_I2c_Wait_us, int After_Entry_D)
                : base(VccGND_us, VccOn_Entry_us, Entry_Pulse_Unit_Width_us, After_Entry_Wait_us, Before_I2c_Wait_us, After_Entry_D)
            {
            }
        }
    }
}
