/*
 * Checks how a usb_gen finds and opens generators: each test first lists the generators that are
 * present through Generators.Attach, then connects by serial, by address or with no serial at all.
 * Attach sets a single process-wide setting, so each test sets it again instead of depending on an
 * earlier test. Results are 1 for success and 0 for failure, and Connect returns 2 when the object
 * is already connected. Each test ends with Disconnect so that the next connection starts from a
 * closed state.
 */
using Xunit;

namespace teltaTia.Tests
{
    public class ConnectionTests
    {
        const string Two = "SSG-6000RC:11905010001:5;SSG-15G-RC:11905010002:7";

        [Fact]
        public void Connect_WithoutSerial_ConnectsToTheFirstGenerator()
        {
            Generators.Attach(Two);
            var gen = new usb_gen();
            // An empty serial means "first listed generator", which here is the one with serial
            // 11905010001.
            string serial = "";
            Assert.Equal(1, gen.Connect(ref serial));
            Assert.Equal(1, gen.GetStatus());
            string sn = null;
            gen.Read_SN(ref sn);
            Assert.Equal("11905010001", sn);
            // A second Connect on an object that is already connected gives 2 rather than
            // reopening, and the empty serial passed by reference is not checked afterwards.
            Assert.Equal(2, gen.Connect(ref serial));
            gen.Disconnect();
        }

        [Fact]
        public void Connect_BySerial_ConnectsToThatGenerator()
        {
            Generators.Attach(Two);
            var gen = new usb_gen();
            string serial = "11905010002";
            Assert.Equal(1, gen.Connect(ref serial));
            string sn = null;
            Assert.Equal(1, gen.Read_SN(ref sn));
            Assert.Equal("11905010002", sn);
            gen.Disconnect();
        }

        [Fact]
        public void Connect_UnknownSerialOrNothingAttached_Returns0()
        {
            Generators.Attach(Two);
            var gen = new usb_gen();
            string serial = "99999999999";
            Assert.Equal(0, gen.Connect(ref serial));
            Assert.Equal(0, gen.GetStatus());
            // "none" holds no MODEL:SERIAL:ADDRESS entry, so there is no generator to pick and
            // even the first-generator form of Connect fails.
            Generators.Attach("none");
            serial = "";
            Assert.Equal(0, gen.Connect(ref serial));
        }

        [Fact]
        public void ConnectByAddress_ConnectsToTheGeneratorWithThatAddress()
        {
            Generators.Attach(Two);
            var gen = new usb_gen();
            int address = 7;
            Assert.Equal(1, gen.ConnectByAddress(ref address));
            string sn = null;
            gen.Read_SN(ref sn);
            Assert.Equal("11905010002", sn);
            Assert.Equal(7, gen.Get_Address());
            gen.Disconnect();
            // Address 9 matches neither listed generator (5 and 7), so the connection fails with
            // 0.
            address = 9;
            Assert.Equal(0, gen.ConnectByAddress(ref address));
        }

        [Fact]
        public void AvailableLists_NameEveryGenerator()
        {
            Generators.Attach(Two);
            var gen = new usb_gen();
            string serials = null, addresses = null;
            Assert.Equal(2, gen.Get_Available_SN_List(ref serials));
            // Both lists are space-separated and follow the order of the attach string.
            Assert.Equal("11905010001 11905010002", serials);
            Assert.Equal(2, gen.Get_Available_Address_List(ref addresses));
            Assert.Equal("5 7", addresses);

            string first = "", sn = null;
            gen.Connect(ref first);
            // After connecting, the lists still hold both generators, so the open generator is not
            // dropped from what counts as available.
            Assert.Equal(2, gen.Get_Available_SN_List(ref serials));
            Assert.Equal(2, gen.Get_Available_Address_List(ref addresses));
            Assert.Equal(1, gen.Read_SN(ref sn));
            Assert.Equal("11905010001", sn);
            gen.Disconnect();
        }

        [Fact]
        public void Identify_ReadsModelSerialFirmwareAndAddress()
        {
            var gen = Generators.Connect("SSG-6400HS:11905020001:12;SSG-4000HP:11905020002:3");
            string model = null, sn = null, letters = null;
            int a0 = 0, a1 = 0, a2 = 0, a3 = 0;
            Assert.Equal(1, gen.Read_ModelName(ref model));
            Assert.Equal("SSG-6400HS", model);
            Assert.Equal(1, gen.Read_SN(ref sn));
            Assert.Equal("11905020001", sn);
            // GetExtFirmware returns the same value as GetFirmware and also fills four numbers and
            // a letter string; the expected values are the ones this model is required to report.
            Assert.Equal(30, gen.GetFirmware());
            Assert.Equal(30, gen.GetExtFirmware(ref a0, ref a1, ref a2, ref a3, ref letters));
            Assert.Equal(new[] { 30, 51, 4, 0 }, new[] { a0, a1, a2, a3 });
            Assert.Equal("D4", letters);
            Assert.Equal(12, gen.Get_Address());
            Assert.Equal(1, gen.Check_Connection());
            gen.Disconnect();

            // A second object can connect by serial to the other listed generator, which shows
            // that the address field (3) is taken per generator.
            var older = new usb_gen();
            string serial = "11905020002";
            Assert.Equal(1, older.Connect(ref serial));
            Assert.Equal(3, older.Get_Address());
            older.Disconnect();
        }

        [Fact]
        public void Disconnect_EndsTheConnectionAndAllowsANewOne()
        {
            var gen = Generators.Connect("SSG-6000RC:11905030001:1");
            gen.Disconnect();
            Assert.Equal(0, gen.GetStatus());
            Assert.Equal(0, gen.Check_Connection());
            string serial = "";
            Assert.Equal(1, gen.Connect(ref serial));
            gen.Disconnect();
        }
    }
}
