// Example: connects to a generator (the first one, or the one with the serial number given), shows what it is
// and its ranges, sets the output, reads it back, turns it off and disconnects.
// Usage: teltaTia.Example.exe [serial-number] frequency-MHz power-dBm
using System;
using System.Globalization;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: teltaTia.Example.exe [serial-number] frequency-MHz power-dBm");
            return 2;
        }
        string serial = args.Length > 2 ? args[0] : "";
        double frequency = double.Parse(args[args.Length - 2], CultureInfo.InvariantCulture);
        float power = float.Parse(args[args.Length - 1], CultureInfo.InvariantCulture);

        var gen = new teltaTia.usb_gen();
        if (gen.Connect(ref serial) != 1)
        {
            Console.WriteLine("No generator connected.");
            return 1;
        }
        string model = "", sn = "";
        gen.Read_ModelName(ref model);
        gen.Read_SN(ref sn);
        Console.WriteLine($"{model}, serial number {sn}, firmware {gen.GetFirmware()}");
        Console.WriteLine($"Frequency {gen.GetGenMinFreq()} to {gen.GetGenMaxFreq()} MHz, power {gen.GetGenMinPower()} to {gen.GetGenMaxPower()} dBm");

        int triggerOut = 0;
        gen.SetFreqAndPower(ref frequency, ref power, ref triggerOut);
        byte locked = 0;
        int powerIsOn = 0, unlevelHigh = 0, unlevelLow = 0;
        double readFrequency = 0;
        float readPower = 0;
        gen.GetGenStatus(ref locked, ref powerIsOn, ref readFrequency, ref readPower, ref unlevelHigh, ref unlevelLow);
        Console.WriteLine($"Output {readFrequency} MHz, {readPower} dBm, RF {(powerIsOn == 1 ? "on" : "off")}");

        gen.SetPowerOFF();
        gen.Disconnect();
        Console.WriteLine("Output off, disconnected.");
        return 0;
    }
}
