/*
 * Gives the SG-8018 and SG-8101 pages their lists and their steps on top of HomeSGViewModel. Each
 * dictionary maps the text a list shows to the value the chip library takes, and MakeParam turns
 * the five selected entries and the frequency into one G9P21.Param. CheckChipParameter only asks
 * the chip object whether that request is possible. ProgramDevice runs the board sequence, passing
 * each step the error code the step before returned. It then powers off and closes the port
 * whether a step failed or threw.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using F_WRITER_App.Models;
using PRONTO81;

namespace F_WRITER_App.ViewModels
{
    /// <summary>
    /// A programming page for chip G9P21 (SG-8018, SG-8101): its lists and its steps.
    /// </summary>
    abstract class HomeG9P21ViewModel : HomeSGViewModel
    {
        #region Property
        /// <summary>
        /// The packages G9P21.CheckBlank tells apart.
        /// </summary>
        public Dictionary<string, PKG> dicPackage { get; } = new Dictionary<string, PKG>
        {
            { "CA", PKG.CA }, { "CB", PKG.CB }, { "CE", PKG.CE }, { "CG", PKG.CG }
        };
        public Dictionary<string, Temperature> dicTemperature { get; } = new Dictionary<string, Temperature>
        {
            { "-20 °C ~ +70 °C", Temperature.m20p70 }, { "-40 °C ~ +85 °C", Temperature.m40p85 },
            { "-40 °C ~ +105 °C", Temperature.m40p105 }, { "-40 °C ~ +125 °C", Temperature.m40p125 }
        };
        /// <summary>
        /// The letter before each colon is the one G9P21_Settings reads for the #1 pin function: P
        /// for OE, S for ST, N for NC.
        /// </summary>
        public Dictionary<string, Function> dicOEfunc { get; } = new Dictionary<string, Function>
        {
            { "P: OE", Function.OE }, { "S: ST", Function.ST }, { "N: NC", Function.NC }
        };
        /// <summary>
        /// A, B and C carry a name, and D to J are listed by letter only;
        /// RiseFallTime.EstimatedAsDefault has no entry, so it cannot be requested from this page.
        /// </summary>
        public Dictionary<string, RiseFallTime> dicSlewrate { get; } = new Dictionary<string, RiseFallTime>
        {
            { "A: Default", RiseFallTime.Default }, { "B: Fast", RiseFallTime.Fast }, { "C: Slow", RiseFallTime.Slow },
            { "D", RiseFallTime.D }, { "E", RiseFallTime.E }, { "F", RiseFallTime.F },
            { "G", RiseFallTime.G }, { "H", RiseFallTime.H }, { "J", RiseFallTime.J }
        };
        public Dictionary<string, FreqTolerance> dicTolerance { get; } = new Dictionary<string, FreqTolerance>
        {
            { "±15 ppm", FreqTolerance.ppm15 }, { "±20 ppm", FreqTolerance.ppm20 },
            { "±50 ppm", FreqTolerance.ppm50 }, { "±100 ppm", FreqTolerance.ppm100 }
        };
        #endregion

        /// <summary>
        /// One chip object per page, reused for every check and every device; ProgramDevice opens
        /// and closes its port each time.
        /// </summary>
        private readonly G9P21 chip = new G9P21();
        private readonly Model model;

        protected HomeG9P21ViewModel(string product, Model model) : base(product)
        {
            this.model = model;
        }

        protected override string CheckChipParameter(double frequency)
        {
            // The first name in ProductNames becomes the part number shown; null tells the base
            // class the request is refused.
            return chip.CheckParameter(MakeParam(frequency)) ? chip.ProductNames[0] : null;
        }

        protected override async Task<(string productName, string error)> ProgramDevice(double frequency)
        {
            // Built outside the try, so an unselected list entry makes the dictionary lookup
            // throw. Program has already built the same Param through CheckRequest, so it throws
            // there first.
            G9P21.Param param = MakeParam(frequency);
            G9P21.errorcode err = G9P21.errorcode.no_error;
            // Set by Calibration and read only when err ends as no_error.
            List<string> productNames = null;
            try
            {
                err = chip.openPort(err);
                (err, _) = await chip.FWR_Initialize(err);
                (err, _) = await chip.CheckContact(err);
                // Of the two chip models, only G9P21 has a power-on entry step between the contact
                // check and the device check.
                err = await chip.PowerOnEntry(err);
                (err, _) = await chip.CheckDevice(err);
                (err, byte[] readData, _) = await chip.CheckBlank(err, param.productModel, param.package);
                (err, productNames, byte[] programData) = await chip.Calibration(err, readData, param);
                err = await chip.Program(err, programData);
                (err, _) = await chip.Verify(err, programData);
            }
            catch (Exception ex)
            {
                // A throwing step is turned into an error code instead of leaving the method, so
                // the board is still powered off below.
                err = ErrorHandler.GetErrorCode(ex);
            }

            try
            {
                await chip.PowerOff();
            }
            catch (Exception ex)
            {
                // A board that stopped answering fails here too; the first error is the one shown.
                if (err == G9P21.errorcode.no_error)
                {
                    err = ErrorHandler.GetErrorCode(ex);
                }
            }
            // Runs after both try blocks, so the port is freed for the next call even after an
            // error.
            chip.closePort();

            return err == G9P21.errorcode.no_error ? (productNames[0], null) : (null, ErrorHandler.GetErrorMessage(err));
        }

        private G9P21.Param MakeParam(double frequency)
        {
            return new G9P21.Param
            {
                productModel = model,
                package = dicPackage[pPackage.Value],
                freqTolerance = dicTolerance[pTolerance.Value],
                temperature = dicTemperature[pTemperature.Value],
                OEfunc = dicOEfunc[pOEfunc.Value],
                riseFallTime = dicSlewrate[pSlewrate.Value],
                frequency = frequency,
                SSModulation = SPREAD_TYPE.UNDEFINED,
                SSRate = MODULATION_FREQUENCY.UNDEFINED,
                SSProfile = MODULATION_PROFILE.UNDEFINED
            };
        }
    }

    class HomeSG8018ViewModel : HomeG9P21ViewModel
    {
        public HomeSG8018ViewModel() : base("SG-8018", Model.SG_8018)
        {
        }
    }

    class HomeSG8101ViewModel : HomeG9P21ViewModel
    {
        public HomeSG8101ViewModel() : base("SG-8101", Model.SG_8101)
        {
        }
    }
}
