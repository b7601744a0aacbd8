/*
 * Tests the G9P51 part family: Blank builds a device image from the register layout, and the other
 * tests check parameter checks, product-name parsing, whether a device can take the second write,
 * building and decoding an image, the register dump and the CRC. Each test takes its own
 * G9P51_FAMOS.Instance. CheckDevice leaves its results (errors, the blank flag, the CSEL search
 * bytes, the chosen settings) on that instance. IsBlank4SecondWrite, SolveProductName and
 * GetMemory4SGWriter are therefore called after it on the same object.
 */
using System.Collections.Generic;
using System.Globalization;
using PRONTO82;
using Xunit;

namespace F_WRITER.Tests
{
    public class PRONTO82Tests
    {
        // A blank device (second-program area empty) built from PRONTO82's own register layout.
        // An odd TC_gain3rdLT marks an SG-8200, an even one an SG-8201; the factory PLL setting
        // N = 27 + 86940 / 2^18 gives a reference of about 37.9 MHz.
        internal static byte[] Blank(Model model, PKG pkg, string reg = null, uint value = 0)
        {
            // A 32-byte memory; AddRegister supplies the named registers set below, so a name
            // outside that map fails here.
            var prom = new PROM(32);
            G9P51_FAMOS_UTIL.AddRegister(prom);
            prom.REGs["Sys_assembleType"].Value = 1;
            prom.REGs["PKG"].Value = (uint)pkg;
            prom.REGs["TC_gain3rdLT"].Value = model == Model.SG8200 ? 3u : 2u;
            prom.REGs["Pll_FdivInt"].Value = 27;
            prom.REGs["Pll_FdivFrac"].Value = 86940;
            // Applied last so it overrides the defaults above; the refusal tests use it to spoil
            // exactly one field of an otherwise good blank.
            if (reg != null) prom.REGs[reg].Value = value;
            // GetMem turns the register values into the byte image that CheckDevice and DecodeMem
            // take.
            return prom.GetMem();
        }

        [Theory]
        [InlineData(Model.SG8200, PKG.CG, FreqTolerance.ppm50, Temperature.m40p125, Function.OE, RiseFallTime.Default, "SG-8200CG 25.000000MHz TJJPA")]
        [InlineData(Model.SG8201, PKG.CJ, FreqTolerance.ppm15, Temperature.m40p105, Function.XST, RiseFallTime.Slowest, "SG-8201CJ 25.000000MHz TBHSE")]
        public void CheckParameter_NamesTheRequestedPart(Model model, PKG pkg, FreqTolerance tol, Temperature temp, Function func, RiseFallTime rise, string name)
        {
            var fam = G9P51_FAMOS.Instance;
            // The last argument is the output frequency in MHz, which appears as 25.000000MHz in
            // the expected name.
            Assert.True(fam.CheckParameter(model, pkg, tol, temp, func, rise, 25.0));
            Assert.Equal(name, fam.SolveProductName());
            // The sum is zero only when there are neither errors nor warnings.
            Assert.Equal(0, fam.ErrorWarning.CountError + fam.ErrorWarning.CountWarning);
        }

        [Theory]
        [InlineData(Model.SG8200, PKG.CE, FreqTolerance.ppm50, "Error: This package for this model is not available.")]
        [InlineData(Model.SG8201, PKG.CG, FreqTolerance.ppm50, "Error: This combination of the frequency tolerance and the temperature range is not valid.")]
        public void CheckParameter_RefusesWhatTheModelDoesNotOffer(Model model, PKG pkg, FreqTolerance tol, string error)
        {
            var fam = G9P51_FAMOS.Instance;
            // Each row breaks one rule, and comparing against a one-element array also proves that
            // no other error was added.
            Assert.False(fam.CheckParameter(model, pkg, tol, Temperature.m40p125, Function.OE, RiseFallTime.Default, 25.0));
            Assert.Equal(new[] { error }, fam.ErrorWarning.ErrorMessage);
        }

        [Theory]
        [InlineData("SG-8201CG 25,5MHz TDJPA", Model.SG8201, 25.5)]
        [InlineData("SG-8200CJ_60,25MHz_TJJQA", Model.SG8200, 60.25)]
        public void SetProductName_ReadsACommaAsTheDecimalSeparatorInAnyCulture(string name, Model model, double mhz)
        {
            // The culture is saved and restored in finally, so later tests in the process don't
            // run under InvariantCulture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;   // a comma groups thousands here
                var settings = new G9P51_Settings();
                Assert.True(settings.SetProductName(name));
                // Comparing the tuple checks both at once: "25,5" must give 25.5, not 255, and the
                // second row shows that underscores also separate the fields.
                Assert.Equal((model, mhz), (settings.Model, settings.OutputFrequency));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void PROM_RefusesARegisterPastItsMemory()
        {
            var prom = new PROM(32);
            // The two calls differ only in the first BitPosition argument, 32 against 31, the last
            // byte of a 32-byte PROM.
            Assert.False(prom.AddReg("Past", new BitPosition(32, 0xFF, 0, 0), 8, 255u, 0u));
            Assert.True(prom.AddReg("Last", new BitPosition(31, 0xFF, 0, 0), 8, 255u, 0u));
        }

        [Fact]
        public void CheckDevice_AcceptsABlankAndGivesTheCselSearchBytes()
        {
            var fam = G9P51_FAMOS.Instance;
            // csel receives the ten CSEL search bytes built from the requested part.
            Assert.True(fam.CheckDevice(Blank(Model.SG8201, PKG.CG), Model.SG8201, PKG.CG, FreqTolerance.ppm25, Temperature.m40p125,
                                        Function.OE, RiseFallTime.Default, 25.0, out byte[] csel));
            // Reports the state left by the CheckDevice call above.
            Assert.True(fam.IsBlank4SecondWrite());
            Assert.Empty(fam.ErrorWarning.ErrorMessage);
            Assert.Equal("SG-8201CG Blank", fam.SolveProductName());
            // Flags (assembly type 1), 0, then 4-bit pieces of ODIVH 0b010, ODIVL 0b111 (6 x 8 for
            // 25 MHz), NINT 31 and NFRAC 0x28911.
            Assert.Equal(new byte[] { 1, 0, 1, 7, 7, 0xE, 8, 9, 1, 1 }, csel);

            // The same blank, for a frequency the model does not offer.
            Assert.False(fam.CheckDevice(Blank(Model.SG8201, PKG.CG), Model.SG8201, PKG.CG, FreqTolerance.ppm25, Temperature.m40p125,
                                         Function.OE, RiseFallTime.Default, 190.0, out _));
            Assert.Contains("Error: This output frequency is out of range.", fam.ErrorWarning.ErrorMessage);
        }

        [Theory]
        [InlineData("TC_gain3rdLT", 3u, "Model does not match")]          // an SG-8200 in the socket
        [InlineData("PKG", (uint)PKG.CJ, "Package Size does not match")]
        [InlineData("Sys_assembleType", 0u, "Model does not match")]      // factory blank
        [InlineData("FdivInt", 30u, "Error: NVM addr; 28 ")]              // second-program area already written
        [InlineData("Shipment_Kill", 1u, "Error: NVM 'Shipment_Kill' shall be 0")]
        [InlineData("XTAL", 6u, "XTAL value is not correct: 6")]
        public void CheckDevice_RefusesAnImageThatCannotTakeTheSecondWrite(string reg, uint value, string error)
        {
            var fam = G9P51_FAMOS.Instance;
            // Blank spoils the named register; every other field matches the request, so this one
            // field causes the refusal.
            Assert.False(fam.CheckDevice(Blank(Model.SG8201, PKG.CG, reg, value), Model.SG8201, PKG.CG, FreqTolerance.ppm25, Temperature.m40p125,
                                         Function.OE, RiseFallTime.Default, 25.0, out byte[] csel));
            // A refused image never counts as blank, and csel stays at ten zero bytes.
            Assert.False(fam.IsBlank4SecondWrite());
            // StartsWith, because messages such as the XTAL one append the value that was found.
            Assert.Contains(fam.ErrorWarning.ErrorMessage, m => m.StartsWith(error));
            Assert.Equal(new byte[10], csel);
        }

        [Theory]
        [InlineData(Model.SG8201, PKG.CG, FreqTolerance.ppm25, Function.OE, 25.0, "SG-8201CG 25.000000MHz TDJPA")]
        [InlineData(Model.SG8200, PKG.CJ, FreqTolerance.ppm50, Function.XOE, 60.0, "SG-8200CJ 60.000000MHz TJJQA")]
        public void GetMemory4SGWriter_BuildsTheImageThatDecodesBackToThePart(Model model, PKG pkg, FreqTolerance tol, Function func, double mhz, string name)
        {
            var writer = G9P51_FAMOS.Instance;
            // CheckDevice has to succeed first; it stores the settings that GetMemory4SGWriter
            // writes into the image.
            Assert.True(writer.CheckDevice(Blank(model, pkg), model, pkg, tol, Temperature.m40p125, func, RiseFallTime.Default, mhz, out _));
            var reader = G9P51_FAMOS.Instance;   // another model made meanwhile leaves the writer's PLL setting alone
            // 0xEA and 5 are the CSEL and AGENCY values read back below: 0xEA is 1110 1010, and
            // its low 6 bits 10 1010 give 0x2A.
            byte[] image = writer.GetMemory4SGWriter(0xEA, 5, out string written);
            Assert.Equal(name, written);
            Assert.Empty(writer.ErrorWarning.ErrorMessage);

            // Decoding on a second instance shows that the image alone carries the whole part.
            reader.DecodeMem(image);
            Assert.Equal(name, reader.SolveProductName());
            Assert.Empty(reader.ErrorWarning.ErrorMessage);
            Assert.Equal(0x2A, reader.GetPROMValue("PllVco_capSel"));   // only the low 6 bits of CSEL
            Assert.Equal(5, reader.GetPROMValue("AGENCY"));
        }

        [Fact]
        public void DumpReg_ShowsRegistersAsReadAndUpdated_AndTheCrcClosesTheImage()
        {
            var fam = G9P51_FAMOS.Instance;
            byte[] image = Blank(Model.SG8201, PKG.CG);
            fam.DecodeMem(image);
            Assert.Equal((int)PKG.CG, fam.GetPROMValue("PKG"));
            // An unknown name reads as 0 instead of throwing, unlike UpdateReg below.
            Assert.Equal(0, fam.GetPROMValue("NoSuchRegister"));

            fam.UpdateReg("AGENCY", 9);
            Assert.Equal(9, fam.GetPROMValue("AGENCY"));
            Assert.Throws<KeyNotFoundException>(() => fam.UpdateReg("NoSuchRegister", 1));
            // 16 needs 5 bits, one more than the register has; 15 is the largest value it takes.
            Assert.Throws<System.Exception>(() => fam.UpdateReg("AGENCY", 16));   // 4-bit register
            string[] dump = fam.DumpReg();
            Assert.Contains("NVM:                    Blank (2nd-program area blank)", dump);
            Assert.Contains("Model:                  SG-8201", dump);
            // Register lines read name, decimal with 0d, hex with 0x; byte lines read address and
            // value in hex, 0x1A being byte 26.
            Assert.Contains("AGENCY,0d9,0x9", dump);
            Assert.Contains("1A,09", dump);   // AGENCY sits in the low nibble of byte 26

            // CRC-8 (polynomial 0xD5) over bytes 0-11, 28-31 and 16-24: stored in byte 25 it makes
            // the check come out 0. Bytes 12-15 are not covered, byte 16 is.
            image[25] = (byte)fam.DebugCRC(image, false);
            // Fixed by Blank's defaults; changing them changes this value.
            Assert.Equal(0xB2, image[25]);
            Assert.Equal(0, fam.DebugCRC(image));
            image[13] ^= 1;
            Assert.Equal(0, fam.DebugCRC(image));
            image[16] ^= 1;
            Assert.NotEqual(0, fam.DebugCRC(image));
        }
    }
}
