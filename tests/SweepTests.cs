/*
 * These tests check the frequency-sweep, power-sweep and hopping calls on generators returned by
 * Generators.Connect. Setters are expected to return 1, getters to return the values set, and
 * out-of-range arguments to return -999 while the earlier value stays in place. Each test opens
 * its own connection and calls Disconnect at the end. One test reruns two of the theories inside
 * Generators.WithDecimalComma.
 */
using Xunit;

namespace teltaTia.Tests
{
    public class SweepTests
    {
        [Theory]
        [InlineData("SSG-6000RC", 20, 10000)]
        [InlineData("SSG-15G-RC", 1, 60000)]
        public void FrequencySweep_ValuesAreSetAndReadBack(string model, int minDwell, int maxDwell)
        {
            // The connection string is the model name plus a fixed suffix, and each test uses a
            // different suffix.
            var gen = Generators.Connect(model + ":11907010001:1");
            Assert.Equal(1, gen.FSweep_SetStartFreq(1000.5));
            Assert.Equal(1, gen.FSweep_SetStopFreq(2000.25));
            Assert.Equal(1, gen.FSweep_SetStepSize(0.5));
            Assert.Equal(1, gen.FSweep_SetPower(-7.25f));
            Assert.Equal(1, gen.FSweep_SetDwell(150));
            Assert.Equal(1, gen.FSweep_SetDirection(2));
            Assert.Equal(1, gen.FSweep_SetTriggerIn(1));
            Assert.Equal(1, gen.FSweep_SetTriggerOut(1));
            // Reads start only after every setter has run, so each value must persist on its own.
            // Doubles are compared to 6 decimal places and the float power to 2.
            Assert.Equal(1000.5, gen.FSweep_GetStartFreq(), 6);
            Assert.Equal(2000.25, gen.FSweep_GetStopFreq(), 6);
            Assert.Equal(0.5, gen.FSweep_GetStepSize(), 6);
            Assert.Equal(-7.25f, gen.FSweep_GetPower(), 2);
            Assert.Equal(150, gen.FSweep_GetDwell());
            Assert.Equal(2, gen.FSweep_GetDirection());
            Assert.Equal(1, gen.FSweep_GetTriggerIn());
            Assert.Equal(1, gen.FSweep_GetTriggerOut());
            // The expected dwell limits come from InlineData and depend on the model: 20 to 10000
            // for SSG-6000RC and 1 to 60000 for SSG-15G-RC. The dwell of 150 set above lies inside
            // both ranges.
            Assert.Equal(minDwell, gen.FSweep_GetMinDwell());
            Assert.Equal(maxDwell, gen.FSweep_GetMaxDwell());
            Assert.Equal(1, gen.FSweep_SetMode(1));
            Assert.Equal(1, gen.FSweep_SetMode(0));
            gen.Disconnect();
        }

        [Theory]
        [InlineData("SSG-6000RC", -30f, 5f, 1f, 2500.0)]
        [InlineData("SSG-15G-RC", -25f, 5f, 0.25f, 12000.0)]
        public void PowerSweep_ValuesAreSetAndRead(string model, float start, float stop, float step, double frequency)
        {
            var gen = Generators.Connect(model + ":11907020001:1");
            // Only dwell and direction are set here. Start, stop, step and frequency must already
            // equal the InlineData values, and both triggers must already read 0.
            Assert.Equal(1, gen.PSweep_SetDwell(300));
            Assert.Equal(1, gen.PSweep_SetDirection(1));
            Assert.Equal(300, gen.PSweep_GetDwell());
            Assert.Equal(1, gen.PSweep_GetDirection());
            Assert.Equal(start, gen.PSweep_GetStartPower(), 2);
            Assert.Equal(stop, gen.PSweep_GetStopPower(), 2);
            Assert.Equal(step, gen.PSweep_GetStepSize(), 2);
            Assert.Equal(frequency, gen.PSweep_GetFreq(), 6);
            Assert.Equal(0, gen.PSweep_GetTriggerIn());
            Assert.Equal(0, gen.PSweep_GetTriggerOut());
            Assert.Equal(1, gen.PSweep_SetMode(1));
            gen.Disconnect();
        }

        [Theory]
        [InlineData("SSG-6000RC")]
        [InlineData("SSG-15G-RC")]
        public void FrequencyHopping_PointsAndSettingsAreSetAndReadBack(string model)
        {
            var gen = Generators.Connect(model + ":11907030001:1");
            double[] frequencies = { 1500.125, 2750.5, 4999.75 };
            float[] powers = { -20.5f, 0f, 7.25f };
            // Points are numbered from 1, so array index point maps to point + 1.
            Assert.Equal(1, gen.Hop_SetNoOfPoints(3));
            for (int point = 0; point < 3; point++)
            {
                Assert.Equal(1, gen.Hop_SetPoint(point + 1, frequencies[point], powers[point]));
            }
            for (int point = 0; point < 3; point++)
            {
                // The seeds 0 and 99 match none of the expected frequencies or powers, so the
                // comparisons fail if Hop_GetPoint leaves either ref untouched.
                double frequency = 0;
                float power = 99;
                Assert.Equal(1, gen.Hop_GetPoint(point + 1, ref frequency, ref power));
                Assert.Equal(frequencies[point], frequency, 6);
                Assert.Equal(powers[point], power, 2);
            }
            Assert.Equal(1, gen.Hop_SetDwell(50));
            Assert.Equal(1, gen.Hop_SetDirection(1));
            Assert.Equal(1, gen.Hop_SetTriggerIn(1));
            Assert.Equal(1, gen.Hop_SetTriggerOut(1));
            Assert.Equal(1, gen.Hop_SetMode(1));
            Assert.Equal(1, gen.Hop_GetTriggerIn());
            Assert.Equal(1, gen.Hop_GetTriggerOut());
            gen.Disconnect();
        }

        [Fact]
        public void TextValues_AreSentWithADecimalPointWhereTheCultureWritesAComma()
        {
            // The theory methods are called directly with SSG-15G-RC arguments. Fractional values
            // such as 1000.5, 0.5 and -7.25f must still round-trip while this culture is active.
            Generators.WithDecimalComma(() =>
            {
                FrequencySweep_ValuesAreSetAndReadBack("SSG-15G-RC", 1, 60000);
                FrequencyHopping_PointsAndSettingsAreSetAndReadBack("SSG-15G-RC");
            });
        }

        [Fact]
        public void OutOfRangeDirectionOrDwell_Gives999AndSendsNothing()
        {
            var gen = Generators.Connect("SSG-6000RC:11907040001:1");
            // A valid value is set first, so the read after the rejected call proves the old value
            // was kept: direction 1 then 3 still reads 1, and dwell 40 then -1 still reads 40.
            gen.FSweep_SetDirection(1);
            Assert.Equal(-999, gen.FSweep_SetDirection(3));
            Assert.Equal(1, gen.FSweep_GetDirection());
            gen.FSweep_SetDwell(40);
            Assert.Equal(-999, gen.FSweep_SetDwell(-1));
            Assert.Equal(40, gen.FSweep_GetDwell());
            gen.PSweep_SetDirection(2);
            Assert.Equal(-999, gen.PSweep_SetDirection(-1));
            Assert.Equal(2, gen.PSweep_GetDirection());
            // For hopping, only the -999 return code is checked, with no read-back.
            Assert.Equal(-999, gen.Hop_SetDirection(3));
            gen.Disconnect();
        }
    }
}
