/*
 * Checks the output controls of a connected usb_gen across the SSG-6000RC, SSG-15G-RC, SSG-6400HS
 * and SSG-4000HP models. Frequency and power are set, then read back through GetGenStatus. The
 * tests also cover each model's own limits, phase (SSG-6400HS only), reference source, health
 * readings, calibration reminders and triggers. Every test opens its generator through
 * Generators.Connect and closes it with Disconnect. The methods return 1 on success and 0 when
 * nothing is connected or the model does not support the call.
 */
using Xunit;

namespace teltaTia.Tests
{
    public class OutputTests
    {
        /// <summary>
        /// Wraps GetGenStatus and keeps only frequency, power and the output-on flag; the lock
        /// state and the two int readings are discarded.
        /// </summary>
        static int Status(usb_gen gen, out double frequency, out float power, out int powerIsOn)
        {
            byte locked = 0;
            int high = 0, low = 0;
            frequency = 0;
            power = 0;
            // Starting at -1, a value the call is not expected to return, shows whether
            // GetGenStatus actually wrote the flag.
            powerIsOn = -1;
            return gen.GetGenStatus(ref locked, ref powerIsOn, ref frequency, ref power, ref high, ref low);
        }

        [Theory]
        [InlineData("SSG-6000RC")]
        [InlineData("SSG-15G-RC")]
        [InlineData("SSG-6400HS")]
        [InlineData("SSG-4000HP")]
        public void SetFreqAndPower_IsReadBackByGetGenStatus(string model)
        {
            var gen = Generators.Connect(model + ":11906010001:1");
            double frequency = 2400.125;
            float power = -12.5f;
            int trigger = 0;
            Assert.Equal(1, gen.SetFreqAndPower(ref frequency, ref power, ref trigger));
            Assert.Equal(1, Status(gen, out double readFrequency, out float readPower, out int powerIsOn));
            // Compares to 6 decimal places, so the 0.125 fraction has to survive the trip to the
            // generator and back.
            Assert.Equal(2400.125, readFrequency, 6);
            Assert.Equal(-12.5f, readPower, 2);
            // Setting a frequency and power also turns the output on, with no separate power-on
            // call.
            Assert.Equal(1, powerIsOn);
            gen.Disconnect();
        }

        [Fact]
        public void TextValues_AreSentWithADecimalPointWhereTheCultureWritesAComma()
        {
            Generators.WithDecimalComma(() =>
            {
                // Calls the test methods directly so that their assertions run again under de-DE;
                // a value formatted as "2400,125" would fail the read-back.
                SetFreqAndPower_IsReadBackByGetGenStatus("SSG-15G-RC");
                SetFreqAndPower_IsReadBackByGetGenStatus("SSG-6400HS");
                Phase_IsSetAndReadOnAnSSG6400HSOnly();
            });
        }

        [Fact]
        public void SetFreqAndPowerAndGetGenStatus_WithoutConnection_Return0()
        {
            Generators.Attach("SSG-6000RC:11906020001:1");
            var gen = new usb_gen();
            double frequency = 1000;
            float power = 0;
            int trigger = 0;
            // No Connect was made, so both calls return 0 even though a generator is listed.
            Assert.Equal(0, gen.SetFreqAndPower(ref frequency, ref power, ref trigger));
            Assert.Equal(0, Status(gen, out _, out _, out _));
        }

        [Theory]
        [InlineData("SSG-6000RC")]
        [InlineData("SSG-6400HS")]
        public void SetPowerOFF_TurnsTheOutputOff(string model)
        {
            var gen = Generators.Connect(model + ":11906030001:1");
            double frequency = 1000;
            float power = 5;
            int trigger = 0;
            gen.SetFreqAndPower(ref frequency, ref power, ref trigger);
            // SetPowerOFF returns 1, and the flag then read back by GetGenStatus is 0.
            Assert.Equal(1, gen.SetPowerOFF());
            Status(gen, out _, out _, out int powerIsOn);
            Assert.Equal(0, powerIsOn);
            gen.Disconnect();
        }

        /// <summary>
        /// Each row gives a model's minimum and maximum frequency, its frequency step, and its
        /// minimum and maximum power, exactly as the generator reports them.
        /// </summary>
        [Theory]
        [InlineData("SSG-15G-RC", 10.0, 15000.0, 0.1, -45f, 10f)]
        [InlineData("SSG-6400HS", 0.25, 6400.0, 0.001, -75f, 10f)]
        [InlineData("SSG-6000RC", 25.0, 6000.0, 1.0, -60f, 10f)]
        [InlineData("SSG-4000HP", 250.0, 4000.0, 5.0, -40f, 15f)]
        public void Ranges_AreTheModelsOwn(string model, double minFreq, double maxFreq, double step, float minPower, float maxPower)
        {
            var gen = Generators.Connect(model + ":11906040001:1");
            Assert.Equal(minFreq, gen.GetGenMinFreq(), 6);
            Assert.Equal(maxFreq, gen.GetGenMaxFreq(), 6);
            Assert.Equal(step, gen.GetGenStepFreq(), 6);
            Assert.Equal(minPower, gen.GetGenMinPower(), 2);
            Assert.Equal(maxPower, gen.GetGenMaxPower(), 2);
            gen.Disconnect();
        }

        [Fact]
        public void Phase_IsSetAndReadOnAnSSG6400HSOnly()
        {
            var gen = Generators.Connect("SSG-6400HS:11906050001:1;SSG-6000RC:11906050002:2");
            Assert.Equal(1, gen.SetPhase(45.5f));
            Assert.Equal(45.5f, gen.GetGenPhase(), 2);
            gen.Disconnect();

            var other = new usb_gen();
            string serial = "11906050002";
            other.Connect(ref serial);
            // On a model without phase control, SetPhase returns 0 and GetGenPhase gives 0 rather
            // than the value passed in.
            Assert.Equal(0, other.SetPhase(45.5f));
            Assert.Equal(0f, other.GetGenPhase());
            other.Disconnect();
        }

        [Theory]
        [InlineData("SSG-6400HS", "EXT")]
        [InlineData("SSG-6000RC", "EXT")]
        [InlineData("SSG-4000HP", "INT")]
        public void GetGenREF_NamesTheReferenceSource(string model, string reference)
        {
            var gen = Generators.Connect(model + ":11906060001:1");
            Assert.Equal(reference, gen.GetGenREF());
            gen.Disconnect();
        }

        [Fact]
        public void Health_TemperatureOperationTimeAndNoiseSpurMode()
        {
            var gen = Generators.Connect("SSG-6000RC:11906070001:1");
            int mode = -1;
            // 33.5 and 5400 are the fixed readings this generator reports, and a noise/spur mode
            // of 1 is read back through the ref argument.
            Assert.Equal(33.5f, gen.GetDeviceTemperature(), 2);
            Assert.Equal(5400L, gen.GetGenOperationTime());
            Assert.Equal(1, gen.Get_Noise_Spur_Mode(ref mode));
            Assert.Equal(1, mode);
            gen.Disconnect();
        }

        [Fact]
        public void CalibrationReminders_AreStoredAndReadBack()
        {
            var gen = Generators.Connect("SSG-6000RC:11906080001:1");
            Assert.Equal(1, gen.SetCALReminderDate("271231"));
            Assert.Equal("271231", gen.GetCALReminderDate());
            // A four-character date is rejected with 0; only the six-character form shown above is
            // accepted.
            Assert.Equal(0, gen.SetCALReminderDate("2712"));
            Assert.Equal(1, gen.SetCALReminderDateIsRequired(1));
            Assert.Equal(1, gen.GetCALReminderDateIsRequired());
            Assert.Equal(1, gen.SetCALReminderOTVal(250000));
            // The set of 250000 returns 1, yet the value read back is 100000, and the test
            // requires exactly that.
            Assert.Equal(100000L, gen.GetCALReminderOTVal());
            Assert.Equal(1, gen.SetCALReminderOTValIsRequired(1));
            Assert.Equal(1, gen.GetCALReminderOTValIsRequired());
            gen.Disconnect();
        }

        [Theory]
        [InlineData("SSG-6000RC")]
        [InlineData("SSG-4000HP")]
        public void Triggers_AreSetAndCleared(string model)
        {
            var gen = Generators.Connect(model + ":11906090001:1");
            // Set_Trigger and Clear_Trigger must both return 1 on the two models listed.
            Assert.Equal(1, gen.Set_Trigger());
            Assert.Equal(1, gen.Clear_Trigger());
            gen.Disconnect();
        }
    }
}
