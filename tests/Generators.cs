/*
 * Helpers for the tests: they list the generators that are present, connect to the first one as a
 * program would, and run code under a culture that writes a decimal comma. The generator list goes
 * through a process environment variable, so it applies to every usb_gen created after it is set.
 */
using System;
using System.Globalization;
using teltaTia;

namespace teltaTia.Tests
{
    // Attaches generators to the native stand-in ("MODEL:SERIAL:ADDRESS;...") and connects to them as a program would
    static class Generators
    {
        public static void Attach(string generators) => Environment.SetEnvironmentVariable("TELTATIA_GENERATORS", generators);

        public static usb_gen Connect(string generators)
        {
            Attach(generators);
            var gen = new usb_gen();
            string serial = "";
            // Throws instead of returning the 0 result, so a test fails at setup instead of at its
            // later assertions.
            if (gen.Connect(ref serial) != 1) throw new InvalidOperationException("no generator connected: " + generators);
            return gen;
        }

        // Runs a test's body where the culture writes a decimal comma
        public static void WithDecimalComma(Action body)
        {
            var saved = CultureInfo.CurrentCulture;
            // de-DE writes 2400.125 as "2400,125", so any value that the library formats with the
            // current culture would be sent wrongly.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The finally block restores the culture even if an assertion throws, so later tests
            // run under the culture they expect.
            try { body(); }
            finally { CultureInfo.CurrentCulture = saved; }
        }
    }
}
