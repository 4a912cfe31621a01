using Agilent.Sa.SystemBase;
using Agilent.SA.InstInterfaces;
using Keysight.SA.InstConfInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xsa.InstConfiguration;
using Xunit;

namespace TRXConfigurator.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void Start_PrintsTheModulesSortedWithTheDefaultAndTheInstruments()
        {
            xSAConfiguration.Reset();
            Environment.SetEnvironmentVariable("AGVISA_INSTRUMENTS", null);
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            int found, none;
            try
            {
                found = Program.Main(new[] { TestFiles.Configuration("B") });
                none = Program.Main(new[] { "", "GPIB?*" });
            }
            finally
            {
                Console.SetOut(console);
            }
            string[] lines = output.ToString().Split('\n').Select(l => l.TrimEnd()).ToArray();
            Assert.Equal(0, found);
            Assert.Equal(1, none);
            Assert.Equal(new[] { "  A (Module A)", "* B (Module B)", "  C (Module C)" }, lines.Take(3).Select(l => l.Substring(0, l.IndexOf(':'))));
            Assert.Contains("PXI13::4::1::INSTR: M9430A (model code 0x0501), slot 5, aliases: TRX2", lines);
            Assert.Contains("USB0::0x2A8D::0x1301::12345::0::INSTR: USB interface 0, serial number 12345", lines);
            Assert.Contains("TCPIP0::localhost::inst0::INSTR: SA2000, serial number MY55501234, address localhost", lines);
            Assert.Equal("Visa error: 'VI_ERROR_RSRC_NFOUND'.", lines[lines.Length - 2]);
        }
    }
}
