/*
 * Exercises the barcode scan path end to end. ScaleBarcodeParser decides whether a 13-digit code
 * is in a scale format and splits it into a product code and a weight or price.
 * PosBarcodeScanResolver classifies a scan as exact product, scale barcode or not found, from the
 * barcode, the tartiVarsayilan flag and a product-lookup predicate. Run calls thirteen checks in a
 * fixed order and stops at the first failed Assert, whose label becomes the reported message. The
 * last two checks change the process-wide ScaleBarcodeAsPrice app setting and set it back to
 * "false", so they run last.
 */
using System;
using BrilaTro.Services;

namespace BrilaTro
{
    internal static class BarcodeScanSelfTest
    {
        /// <summary>
        /// Returns 0 when every check passes and 1 on the first failure; later checks are then
        /// skipped, and the printed message is the label given to Assert.
        /// </summary>
        public static int Run()
        {
            try
            {
                Test1_NormalEan13ExactProductWins();
                Test2_ScaleLikeExactProductWins();
                Test3_RealScaleBarcodeParses();
                Test4_WeightedExactStaysExact();
                Test5_AutoScaleExactStaysExact();
                Test6_UnknownNormalEan13IsNotScaleError();
                Test7_SequentialResolvesDoNotShareState();
                Test8_ScaleBarcodePrefix27();
                Test9_ScaleBarcodePrefix28();
                Test10_ScaleBarcodePrefix29();
                Test11_NormalEan13NotScaleProduct();
                Test12_ScaleBarcodeAsPriceTrueBehavior();
                Test13_ScaleBarcodeAsPriceFalseBehavior();
                Console.WriteLine("BarcodeScanSelfTest OK");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("BarcodeScanSelfTest FAILED: " + ex.Message);
                return 1;
            }
        }

        private static void Test1_NormalEan13ExactProductWins()
        {
            Assert(!ScaleBarcodeParser.IsDefinedScaleFormat("8697432340280"), "TEST1 defined-scale");
            ScaleBarcodeResult? scale;
            Assert(!ScaleBarcodeParser.TryParse("8697432340280", out scale), "TEST1 tryparse");
            // TryParse may leave scale null for a non-scale code; the null-conditional keeps this
            // check true then, and a non-null result must not carry an error message either.
            Assert(string.IsNullOrEmpty(scale?.ErrorMessage), "TEST1 no scale error");

            // The predicate matches only the seven-digit code "2500017", never the full barcode
            // scanned in this test.
            Func<string, bool> exact = static p => p == "2500017";
            // The same barcode and predicate give ExactProduct with tartiVarsayilan true and
            // NotFound with it false, so here the flag alone decides between the two outcomes.
            Assert(PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: true, exact) == PosBarcodeScanKind.ExactProduct, "TEST1 exact");
            Assert(PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: false, exact) == PosBarcodeScanKind.NotFound, "TEST1 miss is notfound");
        }

        private static void Test2_ScaleLikeExactProductWins()
        {
            Assert(ScaleBarcodeParser.IsDefinedScaleFormat("2500017006654"), "TEST2 defined-scale");

            Func<string, bool> exact = static p => p == "2500017";
            // With tartiVarsayilan true the resolver must report ExactProduct even though this
            // code also passes IsDefinedScaleFormat.
            Assert(PosBarcodeScanResolver.Resolve("2500017006654", tartiVarsayilan: true, exact) == PosBarcodeScanKind.ExactProduct, "TEST2 exact wins");
        }

        private static void Test3_RealScaleBarcodeParses()
        {
            // Per these asserts the first seven digits "2500017" form the product code, and the
            // next five, "00665", give 665 grams; the final digit belongs to neither field.
            Assert(ScaleBarcodeParser.TryParse("2500017006654", out var scale), "TEST3 parse");
            Assert(scale != null && scale.IsValid, "TEST3 valid");
            Assert(scale!.ProductBarcode == "2500017", "TEST3 product");
            Assert(scale.WeightGrams == 665, "TEST3 grams");

            Func<string, bool> exactMiss = static p => p == "2500017";
            // With tartiVarsayilan false the same barcode and predicate resolve to ScaleBarcode,
            // the opposite of Test2, where the flag is true.
            Assert(PosBarcodeScanResolver.Resolve("2500017006654", tartiVarsayilan: false, exactMiss) == PosBarcodeScanKind.ScaleBarcode, "TEST3 kind");
        }

        private static void Test4_WeightedExactStaysExact()
        {
            Func<string, bool> exact = static p => p == "2500017";
            Assert(PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: true, exact) == PosBarcodeScanKind.ExactProduct, "TEST4 weighted exact");
        }

        private static void Test5_AutoScaleExactStaysExact()
        {
            Func<string, bool> exact = static p => p == "2500017";
            Assert(PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: true, exact) == PosBarcodeScanKind.ExactProduct, "TEST5 autoscale exact");
            // A scale-format code with the flag true stays ExactProduct, as in Test2.
            Assert(PosBarcodeScanResolver.Resolve("2500017006654", tartiVarsayilan: true, exact) == PosBarcodeScanKind.ExactProduct, "TEST5 scale-like autoscale exact");
        }

        private static void Test6_UnknownNormalEan13IsNotScaleError()
        {
            Func<string, bool> exact = static p => p == "2500017";
            Assert(PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: false, exact) == PosBarcodeScanKind.NotFound, "TEST6 notfound");
            // sc0 may be null; only a non-null result with a non-empty ErrorMessage fails the next
            // check.
            Assert(!ScaleBarcodeParser.TryParse("8697432340280", out var sc0), "TEST6 not scale");
            Assert(string.IsNullOrEmpty(sc0?.ErrorMessage), "TEST6 no terazi message");
        }

        private static void Test7_SequentialResolvesDoNotShareState()
        {
            Func<string, bool> exact = static p => p == "2500017";
            // Three resolves with mixed flags run back to back. Each must give the same result it
            // gives on its own in Tests 1 and 3, so no call may carry state into the next.
            PosBarcodeScanKind a = PosBarcodeScanResolver.Resolve("8697432340280", true, exact);
            PosBarcodeScanKind b = PosBarcodeScanResolver.Resolve("2500017006654", false, exact);
            PosBarcodeScanKind c = PosBarcodeScanResolver.Resolve("8697432340280", false, exact);
            Assert(a == PosBarcodeScanKind.ExactProduct, "TEST7 a");
            Assert(b == PosBarcodeScanKind.ScaleBarcode, "TEST7 b");
            Assert(c == PosBarcodeScanKind.NotFound, "TEST7 c");
        }

        private static void Test8_ScaleBarcodePrefix27()
        {
            Func<string, bool> exact = static p => p == "2700048";
            Assert(PosBarcodeScanResolver.Resolve("2700048002469", tartiVarsayilan: false, exact) == PosBarcodeScanKind.ScaleBarcode, "TEST8 resolver");

            // Splits as product code "2700048" and weight digits "00246": 246 g, and 246 / 1000 =
            // 0.246 kg.
            Assert(ScaleBarcodeParser.TryParse("2700048002469", out var scale), "TEST8 tryparse");
            Assert(scale!.IsValid, "TEST8 valid");
            Assert(scale.ProductBarcode == "2700048", "TEST8 product code");
            Assert(scale.WeightGrams == 246, "TEST8 grams");
            Assert(scale.WeightKg == 0.246m, "TEST8 kg");
        }

        private static void Test9_ScaleBarcodePrefix28()
        {
            Func<string, bool> exact = static p => p == "2801234";
            Assert(PosBarcodeScanResolver.Resolve("2801234012504", tartiVarsayilan: false, exact) == PosBarcodeScanKind.ScaleBarcode, "TEST9 resolver");

            Assert(ScaleBarcodeParser.TryParse("2801234012504", out var scale), "TEST9 tryparse");
            Assert(scale!.IsValid, "TEST9 valid");
            Assert(scale.ProductBarcode == "2801234", "TEST9 product code");
            Assert(scale.WeightGrams == 1250, "TEST9 grams");
            // Weight digits "01250" give 1250 g and 1.25 kg; decimal equality ignores trailing
            // zeros, so 1.250m equals 1.25m.
            Assert(scale.WeightKg == 1.250m, "TEST9 kg");
        }

        private static void Test10_ScaleBarcodePrefix29()
        {
            Func<string, bool> exact = static p => p == "2905678";
            Assert(PosBarcodeScanResolver.Resolve("2905678020054", tartiVarsayilan: false, exact) == PosBarcodeScanKind.ScaleBarcode, "TEST10 resolver");

            // Weight digits "02005" give 2005 g and 2.005 kg, so prefix 29 is accepted alongside
            // 27 and 28.
            Assert(ScaleBarcodeParser.TryParse("2905678020054", out var scale), "TEST10 tryparse");
            Assert(scale!.IsValid, "TEST10 valid");
            Assert(scale.ProductBarcode == "2905678", "TEST10 product code");
            Assert(scale.WeightGrams == 2005, "TEST10 grams");
            Assert(scale.WeightKg == 2.005m, "TEST10 kg");
        }

        private static void Test11_NormalEan13NotScaleProduct()
        {
            // This predicate rejects every code, so a plain retail barcode with the flag false
            // must fall through to NotFound.
            Func<string, bool> exact = static _ => false;
            Assert(PosBarcodeScanResolver.Resolve("8697432340280", tartiVarsayilan: false, exact) == PosBarcodeScanKind.NotFound, "TEST11 normal flow fallback");
        }

        private static void Test12_ScaleBarcodeAsPriceTrueBehavior()
        {
            // The change stays in the in-memory AppSettings for the rest of the process, which is
            // why the finally block sets it back.
            SetAppSetting("ScaleBarcodeAsPrice", "true");
            try
            {
                // Barkod: 2700048002469 (Prefix 27, FFFFF "00048"=48, OOOOO "00246"=246)
                Assert(ScaleBarcodeParser.TryParse("2700048002469", out var scale), "TEST12 tryparse");
                Assert(scale!.IsValid, "TEST12 valid");
                Assert(scale.IsPriceBarcode, "TEST12 is price");
                // With the setting on, the same five digits are read as a price in hundredths (246
                // / 100 = 2.46), and WeightKg stays 0.
                Assert(scale.PriceAmount == 2.46m, "TEST12 price amount");
                Assert(scale.WeightKg == 0m, "TEST12 weight is 0");
            }
            finally
            {
                // Temizlik
                SetAppSetting("ScaleBarcodeAsPrice", "false");
            }
        }

        private static void Test13_ScaleBarcodeAsPriceFalseBehavior()
        {
            // Turns the setting off directly rather than relying on Test12's cleanup, so this
            // check does not depend on that reset having worked.
            SetAppSetting("ScaleBarcodeAsPrice", "false");
            try
            {
                Assert(ScaleBarcodeParser.TryParse("2700048002469", out var scale), "TEST13 tryparse");
                Assert(scale!.IsValid, "TEST13 valid");
                Assert(!scale.IsPriceBarcode, "TEST13 is not price");
                // With the setting off, the digits "00246" become 0.246 kg and PriceAmount is 0,
                // the mirror of Test12.
                Assert(scale.PriceAmount == 0m, "TEST13 price amount is 0");
                Assert(scale.WeightKg == 0.246m, "TEST13 weight kg");
            }
            finally
            {
                // Writes "false" again whether or not an assert threw, rather than restoring a
                // value read before the test.
                SetAppSetting("ScaleBarcodeAsPrice", "false");
            }
        }

        /// <summary>
        /// ConfigurationManager.AppSettings is read-only at run time, so this clears the non-public
        /// IsReadOnly flag on NameObjectCollectionBase, writes the value, then sets the flag again.
        /// </summary>
        private static void SetAppSetting(string key, string value)
        {
            // A missing property skips the write, and any exception from reflection or Set is
            // swallowed, so a write that did not happen is reported nowhere here.
            try
            {
                var settings = System.Configuration.ConfigurationManager.AppSettings;
                System.Reflection.PropertyInfo? pi = typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty(
                    "IsReadOnly",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (pi != null)
                {
                    // The flag must be cleared before Set, because the collection rejects writes
                    // while it is read-only; it is set back afterwards so the collection is
                    // read-only again.
                    pi.SetValue(settings, false, null);
                    settings.Set(key, value);
                    pi.SetValue(settings, true, null);
                }
            }
            catch
            {
            }
        }

        private static void Assert(bool cond, string name)
        {
            if (!cond)
            {
                // Run catches this exception and prints its message, which is the check's label.
                throw new InvalidOperationException(name);
            }
        }
    }
}
