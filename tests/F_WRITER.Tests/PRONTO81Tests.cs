/*
 * Exercises G9P21_FAMOS: building first-write images from model, package and function or from a
 * product name, loading images into register values, calibrating a CSEL search image from a
 * frequency request, and encoding the final image. The helpers chain in the app's order: Blank
 * builds the image, Decode loads it into the object returned by G9P21_FAMOS.Instance, and
 * Calibrate runs GetMemory4CSELSearchGUI on that loaded object. After RegisterCSEL,
 * GetMemory4SGWriterII produces the image that Decode turns back into a model, an agency, a
 * product name, a date, a register dump or a spec file. Error and warning counts are read from
 * ErrorCheck, ErrorWarning and ErrorCheckWithoutGUI after calibration.
 */
using System.Globalization;
using PRONTO81;
using Xunit;

namespace F_WRITER.Tests
{
    /// <summary>
    /// The G9P21 register model, used as the app's G9P21 model uses it: a blank sample from the
    /// first write is loaded, the CSEL search image is built from the request, the CSEL is
    /// registered and the final image is read back.
    /// </summary>
    public class PRONTO81Tests
    {
        private static byte[] Blank(Model model, PKG pkg, Function function)
        {
            // The blank always uses ppm20, -40 to 85, default rise and fall, 10 and an
            // unprogrammed frequency, so only model, package and function vary between tests.
            return G9P21_FAMOS.Instance.GetMemory2FirstWrite(model, pkg, FreqTolerance.ppm20, Temperature.m40p85, function, RiseFallTime.Default, 10, ASSY.PROG_AS_BLANK, FREQ_PROG.NOT_PROGRAMMED);
        }

        private static G9P21_FAMOS Decode(byte[] image)
        {
            var famos = G9P21_FAMOS.Instance;
            // Memory2RegValue returns whether the image could be loaded, and every image decoded
            // here must load.
            Assert.True(famos.Memory2RegValue(image));
            return famos;
        }

        private static G9P21_FAMOS Calibrate(byte[] blank, Model model, PKG pkg, Function function, double frequency, FreqTolerance tolerance = FreqTolerance.ppm20, Temperature temperature = Temperature.m40p85,
            RiseFallTime riseFall = RiseFallTime.Default, SPREAD_TYPE spread = SPREAD_TYPE.UNDEFINED, MODULATION_FREQUENCY rate = MODULATION_FREQUENCY.RATE25p4k, MODULATION_PROFILE profile = MODULATION_PROFILE.UNDEFINED)
        {
            // The search runs on the object the blank was decoded into, so the blank's registers
            // set its starting state.
            var famos = Decode(blank);
            famos.GetMemory4CSELSearchGUI(model, pkg, false, tolerance, temperature, function, riseFall, frequency, spread, rate, profile);
            return famos;
        }

        // The read-back frequency carries the PLL's 2^-19 steps, about 1e-7 of it, in its last digits.
        private static void AssertName(string expected, string actual)
        {
            // Names have the form model, frequency with its unit, suffix, separated by single
            // spaces.
            string[] e = expected.Split(' '), a = actual.Split(' ');
            Assert.Equal((e[0], e[2]), (a[0], a[2]));
            double frequency = double.Parse(e[1][..^3], CultureInfo.InvariantCulture);
            // The last three characters ("MHz") are dropped before parsing, and the tolerance
            // scales with the frequency: 25 MHz may differ by 5e-6 MHz.
            Assert.Equal(frequency, double.Parse(a[1][..^3], CultureInfo.InvariantCulture), frequency * 2e-7);
        }

        [Theory]
        [InlineData(Model.SG_8101, PKG.CA, Function.OE, "SG-8101CA BlankSample")]
        [InlineData(Model.SG_8018, PKG.CE, Function.NC, "SG-8018CE BlankSample")]
        [InlineData(Model.SG_9101, PKG.CJ_AUTOMOTIVE, Function.ST, "SG-9101CJA BlankSample")]
        public void FirstWriteImageDecodesAsBlankSampleOfItsModel(Model model, PKG pkg, Function function, string name)
        {
            byte[] image = Blank(model, pkg, function);
            // The first-write image is identical to GetCorrectDeviceMemory given the same
            // settings.
            Assert.Equal(image, G9P21_FAMOS.Instance.GetCorrectDeviceMemory(model, pkg, FreqTolerance.ppm20, Temperature.m40p85, function, RiseFallTime.Default));

            var famos = Decode(image);
            Assert.Equal(model, famos.DecodeDUTModel());
            Assert.True(famos.IsBlank4SecondWrite());
            // A blank image reads as a single name, the model and package followed by
            // "BlankSample".
            Assert.Equal(new[] { name }, famos.GetProductName());
        }

        [Theory]
        [InlineData("SG-8101CB 25.000000MHz TCGPA", Model.SG_8101, PKG.CB, Function.OE)]
        [InlineData("SG-8018CE_12,5MHz_TLBNC", Model.SG_8018, PKG.CE, Function.NC)]
        [InlineData("SG-9101CGA 100MHz D10SHBBB", Model.SG_9101, PKG.CG_AUTOMOTIVE, Function.ST)]
        public void FirstWriteImageFromProductNameEqualsTheOneFromItsParameters(string name, Model model, PKG pkg, Function function)
        {
            // Parsing the product name must yield the same bytes as passing its parts, including
            // the comma decimal and underscore separators of the 8018 case.
            Assert.Equal(Blank(model, pkg, function), G9P21_FAMOS.Instance.GetMemory2FirstWrite(name, ASSY.PROG_AS_BLANK, FREQ_PROG.NOT_PROGRAMMED));
        }

        [Theory]
        [InlineData("SG-8101CA 25.000000MHz TCGPA", true, true)]
        [InlineData("SG8018CJ 1,5 MHz TBJSJ", true, true)]
        [InlineData("SG-9101CJA 50MHz C30NBDAC", true, true)]
        [InlineData("SG-8101CA 25MHz TSPPA", true, true)]
        [InlineData("SG-8101CA 25MHz TXGPA", true, false)]
        [InlineData("SG-8101CA 25.1.2MHz TCGPA", true, false)]
        [InlineData("SG-9101CG 25MHz C05PGACD", false, false)]
        [InlineData("SG-5101CA 25MHz TCGPA", false, false)]
        public void ProductNameIsValidatedAndReadIntoTheSuffix(string name, bool valid, bool readable)
        {
            var famos = G9P21_FAMOS.Instance;
            Assert.Equal(valid, famos.IsValidProductName(name));
            // The three setters are tried in turn and stop at the first that reads the name; a
            // name may pass IsValidProductName and still be read by none of them.
            Assert.Equal(readable, famos.SetProductName8101(name) || famos.SetProductName8018(name) || famos.SetProductName9101(name));
            if (readable)
            {
                // After a successful read the suffix is the name's last field.
                Assert.EndsWith(famos.GetSuffix(), name);
            }
            // GetMemory2FirstWrite returns null for exactly the names none of the setters could
            // read.
            Assert.Equal(readable, G9P21_FAMOS.Instance.GetMemory2FirstWrite(name, ASSY.PROG_AS_BLANK, FREQ_PROG.NOT_PROGRAMMED) != null);
        }

        [Theory]
        [InlineData(Model.SG_8101, PKG.CA, Function.OE, 25.0, FreqTolerance.ppm20, Temperature.m40p85, RiseFallTime.Default, SPREAD_TYPE.UNDEFINED, MODULATION_FREQUENCY.RATE25p4k, MODULATION_PROFILE.UNDEFINED, "SG-8101CA 25.000000MHz TCGPA")]
        [InlineData(Model.SG_8101, PKG.CG_AUTOMOTIVE, Function.OE, 27.12, FreqTolerance.ppm50, Temperature.m40p125, RiseFallTime.Default, SPREAD_TYPE.UNDEFINED, MODULATION_FREQUENCY.RATE25p4k, MODULATION_PROFILE.UNDEFINED, "SG-8101CG 27.120000MHz TJJPA")]
        [InlineData(Model.SG_8018, PKG.CE, Function.NC, 12.5, FreqTolerance.ppm15, Temperature.m20p70, RiseFallTime.Slow, SPREAD_TYPE.UNDEFINED, MODULATION_FREQUENCY.RATE25p4k, MODULATION_PROFILE.UNDEFINED, "SG-8018CE 12.500000MHz TBBNC")]
        [InlineData(Model.SG_9101, PKG.CG, Function.ST, 33.333333, FreqTolerance.UNDEFINED, Temperature.m40p105, RiseFallTime.Fast, SPREAD_TYPE.DOWN_10, MODULATION_FREQUENCY.RATE12p7k, MODULATION_PROFILE.SINE, "SG-9101CG 33.333333MHz D10SHBBB")]
        [InlineData(Model.SG_9101, PKG.CJ_AUTOMOTIVE, Function.OE, 150.0, FreqTolerance.UNDEFINED, Temperature.m40p125, RiseFallTime.Default, SPREAD_TYPE.CENTER_25, MODULATION_FREQUENCY.RATE6p3k, MODULATION_PROFILE.HERSHEY_KISS, "SG-9101CJA 150.000000MHz C25PJDAA")]
        public void CalibratedImageDecodesToTheRequestedPartNumber(Model model, PKG pkg, Function function, double frequency, FreqTolerance tolerance, Temperature temperature, RiseFallTime riseFall,
            SPREAD_TYPE spread, MODULATION_FREQUENCY rate, MODULATION_PROFILE profile, string name)
        {
            var famos = Calibrate(Blank(model, pkg, function), model, pkg, function, frequency, tolerance, temperature, riseFall, spread, rate, profile);
            famos.SetAgency(5);
            // SetAgency alone does not show in GetAgency; the value appears only after
            // RegisterCSEL.
            Assert.Equal(0u, famos.GetAgency());
            famos.RegisterCSEL(40);
            Assert.Equal(5u, famos.GetAgency());

            byte[] image = famos.GetMemory4SGWriterII();
            // The CSEL is split across two bytes: 40 is 0b101000, so image[16]'s upper nibble
            // holds 0b1010, giving 0xA0 >> 2 = 40, and image[22]'s top two bits are 0.
            Assert.Equal(40, ((image[16] & 0xF0) >> 2) | (image[22] >> 6));
            var device = Decode(image);
            Assert.Equal(model, device.DecodeDUTModel());
            // A calibrated image no longer counts as blank for a second write.
            Assert.False(device.IsBlank4SecondWrite());
            Assert.Equal(5u, device.GetAgency());
            AssertName(name, device.GetProductName()[0]);
        }

        [Theory]
        [InlineData(Model.SG_8101, PKG.CA, Function.OE, 25.0, 0, 0)]
        [InlineData(Model.SG_8101, PKG.CA, Function.ST, 25.0, 0, 0)]
        [InlineData(Model.SG_9101, PKG.CA, Function.OE, 25.0, 1, 0)]
        [InlineData(Model.SG_8101, PKG.CB, Function.OE, 25.0, 1, 0)]
        [InlineData(Model.SG_8101, PKG.CA, Function.NC, 25.0, 1, 0)]
        [InlineData(Model.SG_8101, PKG.CA, Function.OE, 175.0, 1, 1)]
        public void ErrorsReportWhatTheDeviceOrThePllCannotDo(Model model, PKG pkg, Function function, double frequency, int errors, int errorsWithoutGUI)
        {
            // The blank is always an SG_8101 CA OE, so a different model, package or function in
            // the request counts as one error.
            var famos = Calibrate(Blank(Model.SG_8101, PKG.CA, Function.OE), model, pkg, function, frequency);
            // Warnings stay at 0 in every case, and ErrorWarning reports the same error count as
            // ErrorCheck.
            Assert.Equal((errors, 0), (famos.ErrorCheck.CountError, famos.ErrorCheck.CountWarning));
            Assert.Equal(errors, famos.ErrorWarning.CountError);
            // Only the 175 MHz request is an error without the GUI checks, so the device
            // mismatches count only in ErrorCheck.
            Assert.Equal((errorsWithoutGUI, 0), (famos.ErrorCheckWithoutGUI.CountError, famos.ErrorCheckWithoutGUI.CountWarning));
        }

        [Fact]
        public void ProgrammingDateIsToday()
        {
            var famos = Calibrate(Blank(Model.SG_8101, PKG.CA, Function.OE), Model.SG_8101, PKG.CA, Function.OE, 25.0);
            famos.RegisterCSEL(40);
            // PROG_DATE returns a collection that must include today's date, so the date is
            // stamped when the final image is built.
            Assert.Contains(DateTime.Today, Decode(famos.GetMemory4SGWriterII()).PROG_DATE());
        }

        [Fact]
        public void DumpRegListsTheSettingsAndRegistersOfAnAssembledDevice()
        {
            byte[] blank = Blank(Model.SG_8101, PKG.CA, Function.OE);
            // A blank image's dump is a single notice that nothing is programmed, not a register
            // listing.
            Assert.Contains("This device is not programmed any data", Decode(blank).DumpReg());

            var famos = Calibrate(blank, Model.SG_8101, PKG.CA, Function.OE, 25.0);
            famos.RegisterCSEL(40);
            byte[] image = famos.GetMemory4SGWriterII();
            image[0] |= 0xC0;   // ASSY 3
            // The altered image is reloaded so DumpReg lists the assembled settings and registers;
            // the load's result is not checked.
            famos.Memory2RegValue(image);
            string[] dump = famos.DumpReg();
            Assert.Contains("Model:                  SG_8101", dump);
            Assert.Contains("Suffix:                 TCGPA", dump);
            Assert.Contains("XOE_ST,0d0,0x0,OE", dump);
            // Register lines read as name, decimal, hex and a label, here CSEL 40 as 0d40 and
            // 0x28.
            Assert.Contains("FIX_CSEL,0d40,0x28,", dump);
            Assert.Contains("0 Errors, 0 Warnings", dump);
        }

        [Fact]
        public void SpecFileHoldsTheSpecOrOnlyTheErrors()
        {
            // A fresh temporary folder holds the files and is deleted in finally, even when an
            // assertion fails.
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var famos = Calibrate(Blank(Model.SG_8101, PKG.CA, Function.OE), Model.SG_8101, PKG.CA, Function.OE, 25.0);
                famos.RegisterCSEL(40);
                byte[] image = famos.GetMemory4SGWriterII();
                Decode(image).GenerateSpecFile("SPEC-1", Path.Combine(dir, "spec.txt"), image);
                string[] spec = File.ReadAllLines(Path.Combine(dir, "spec.txt"));
                Assert.Contains("SpecNo,SPEC-1", spec);
                Assert.Contains("Model,SG-8101", spec);
                Assert.Contains("Package,CA", spec);
                Assert.Contains("Safix,TCGPA", spec);
                Assert.Contains("StopFunction,OE", spec);
                // The FAMOS lines carry the image bytes in two-digit hex, here the last byte,
                // image[23].
                Assert.Contains($"FAMOS,D4,{image[23]:X2}", spec);

                var refused = Calibrate(Blank(Model.SG_8101, PKG.CA, Function.OE), Model.SG_8101, PKG.CA, Function.NC, 25.0);
                // The refused request asked for NC against an OE blank, so its errors decide the
                // file's contents even though a valid image is passed.
                refused.GenerateSpecFile("SPEC-2", Path.Combine(dir, "error.txt"), image);
                // A spec with errors holds only the error header and the error messages, in that
                // order.
                Assert.Equal(new[] { "--- Error ---" }.Concat(refused.ErrorWarning.ErrorMessage), File.ReadAllLines(Path.Combine(dir, "error.txt")));

                // A spec that cannot be built (an image longer than the G9P21's 24 bytes) is not reported as written.
                Assert.Throws<IndexOutOfRangeException>(() => Decode(image).GenerateSpecFile("SPEC-3", Path.Combine(dir, "long.txt"), new byte[25]));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
