using System;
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
            if (gen.Connect(ref serial) != 1) throw new InvalidOperationException("no generator connected: " + generators);
            return gen;
        }
    }
}
