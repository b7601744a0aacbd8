/*
 * Gives the SG-8200 and SG-8201 pages their lists and their steps on top of HomeSGViewModel, in
 * the same shape as the G9P21 pages but through chip G9P51. The package, function and Tr/Tf lists
 * are fixed here, while each subclass hands in its own temperature and tolerance lists, so the
 * page shows only what that product offers. ProgramDevice runs the board sequence from opening the
 * port to verifying. It turns a thrown error into G9P51's error code, then powers off and closes
 * the port.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using F_WRITER_App.Models;
using PRONTO82;

namespace F_WRITER_App.ViewModels
{
    /// <summary>
    /// A programming page for chip G9P51 (SG-8200, SG-8201): its lists and its steps. The
    /// temperatures and tolerances differ by product.
    /// </summary>
    abstract class HomeG9P51ViewModel : HomeSGViewModel
    {
        #region Property
        public Dictionary<string, PKG> dicPackage { get; } = new Dictionary<string, PKG>
        {
            { "CG", PKG.CG }, { "CJ", PKG.CJ }
        };
        /// <summary>
        /// Given by the subclass constructor, unlike the fixed lists: SG-8200 has one entry,
        /// SG-8201 two.
        /// </summary>
        public Dictionary<string, Temperature> dicTemperature { get; }
        public Dictionary<string, Function> dicOEfunc { get; } = new Dictionary<string, Function>
        {
            { "P: OE", Function.OE }, { "S: XST", Function.XST }, { "Q: XOE", Function.XOE }, { "T: ST", Function.ST }
        };
        public Dictionary<string, RiseFallTime> dicSlewrate { get; } = new Dictionary<string, RiseFallTime>
        {
            { "A: Default", RiseFallTime.Default }, { "B: Fastest", RiseFallTime.Fastest }, { "C: Faster", RiseFallTime.Faster },
            { "D: Slower", RiseFallTime.Slower }, { "E: Slowest", RiseFallTime.Slowest }
        };
        public Dictionary<string, FreqTolerance> dicTolerance { get; }
        #endregion

        private readonly G9P51 chip = new G9P51();
        private readonly Model model;

        protected HomeG9P51ViewModel(string product, Model model, Dictionary<string, Temperature> temperatures, Dictionary<string, FreqTolerance> tolerances) : base(product)
        {
            this.model = model;
            dicTemperature = temperatures;
            dicTolerance = tolerances;
        }

        protected override string CheckChipParameter(double frequency)
        {
            // G9P51 names a single product, so its ProductName is returned as it is; null means
            // refused.
            return chip.CheckParameter(MakeParam(frequency)) ? chip.ProductName : null;
        }

        protected override async Task<(string productName, string error)> ProgramDevice(double frequency)
        {
            G9P51.Param param = MakeParam(frequency);
            G9P51.errorcode err = G9P51.errorcode.no_error;
            string productName = null;
            try
            {
                // There is no power-on entry step here. CheckBlank takes the whole Param, and of
                // its results only cselSearchData goes on to Calibration, whose program image is
                // written and then verified.
                err = chip.openPort(err);
                (err, _) = await chip.FWR_Initialize(err);
                (err, _) = await chip.CheckContact(err);
                (err, _) = await chip.CheckDevice(err);
                (err, _, byte[] cselSearchData, _) = await chip.CheckBlank(err, param);
                (err, productName, byte[] programData) = await chip.Calibration(err, cselSearchData, param);
                err = await chip.Program(err, programData);
                (err, _) = await chip.Verify(err, programData);
            }
            catch (Exception ex)
            {
                // An exception ends the sequence early; G9P51.ErrorHandler turns it into a code so
                // the power-off below still runs.
                err = G9P51.ErrorHandler.GetErrorCode(ex);
            }

            try
            {
                await chip.PowerOff();
            }
            catch (Exception ex)
            {
                // A board that stopped answering fails here too; the first error is the one shown.
                if (err == G9P51.errorcode.no_error)
                {
                    err = G9P51.ErrorHandler.GetErrorCode(ex);
                }
            }
            chip.closePort();

            return err == G9P51.errorcode.no_error ? (productName, null) : (null, G9P51.ErrorHandler.GetErrorMessage(err));
        }

        private G9P51.Param MakeParam(double frequency)
        {
            // Unlike the G9P21 parameters, no spread-spectrum fields are set.
            return new G9P51.Param
            {
                productModel = model,
                package = dicPackage[pPackage.Value],
                freqTolerance = dicTolerance[pTolerance.Value],
                temperature = dicTemperature[pTemperature.Value],
                OEfunc = dicOEfunc[pOEfunc.Value],
                riseFallTime = dicSlewrate[pSlewrate.Value],
                frequency = frequency
            };
        }
    }

    class HomeSG8200ViewModel : HomeG9P51ViewModel
    {
        /// <summary>
        /// SG-8200 comes only in -40 to +125 °C and ±50 ppm, so those lists hold one entry each.
        /// </summary>
        public HomeSG8200ViewModel() : base("SG-8200", Model.SG8200,
            new Dictionary<string, Temperature> { { "-40 °C ~ +125 °C", Temperature.m40p125 } },
            new Dictionary<string, FreqTolerance> { { "±50 ppm", FreqTolerance.ppm50 } })
        {
        }
    }

    class HomeSG8201ViewModel : HomeG9P51ViewModel
    {
        /// <summary>
        /// SG-8201 offers -40 to +105 or +125 °C and ±15 or ±25 ppm.
        /// </summary>
        public HomeSG8201ViewModel() : base("SG-8201", Model.SG8201,
            new Dictionary<string, Temperature> { { "-40 °C ~ +105 °C", Temperature.m40p105 }, { "-40 °C ~ +125 °C", Temperature.m40p125 } },
            new Dictionary<string, FreqTolerance> { { "±15 ppm", FreqTolerance.ppm15 }, { "±25 ppm", FreqTolerance.ppm25 } })
        {
        }
    }
}
