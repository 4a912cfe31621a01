using Agilent.SA.InstInterfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share static state (the configuration, the resource manager, the service provider).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TRXConfigurator.Tests
{
    /// <summary>
    /// Files the tests run on, written to a temporary folder.
    /// </summary>
    internal static class TestFiles
    {
        private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "trx-tests-" + Process.GetCurrentProcess().Id)).FullName;

        /// <summary>
        /// The instruments of the VISA tests, read once by the VISA stand-in, so their state lasts.
        /// </summary>
        internal static readonly string Instruments = Write("instruments.txt",
            "PXI7::2::1::INSTR | 0x0501 | M9430A | 4 | A1, A2_LONGER_THAN_THE_SEED | | 0x3FFF2022 |\n" +
            "PXI8::x::y::INSTR | 0x0502 | M9430A | -1 | | | | 11:0x400=0x26\n" +
            "USB0::0x2A8D::0x1301::777::2::INSTR | 0x1301 | U1000A | -1 | | | |\n" +
            "TCPIP0::localhost::inst0::INSTR | 0x5C18 | SA2000 | -1 | | Maker,SA2000,SN42,1.0 | |\n" +
            "TCPIP0::quiet::inst0::INSTR | 0x5C18 | SA2000 | -1 | | | |\n" +
            "TCPIP0::short | 0x5C18 | SA2000 | -1 | | Maker,SA2000,SN43,1.0 | |\n");

        internal static string Write(string name, string text)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + "-" + name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// A configuration of C, A and B, in that order, whose default is the one named.
        /// </summary>
        internal static string Configuration(string defaultName)
        {
            string text = "<xSAConfiguration default=\"" + defaultName + "\">";
            foreach (string name in new[] { "C", "A", "B" })
            {
                text += "<ProcessConfiguration name=\"" + name + "\" displayName=\"Module " + name + "\" enabled=\"true\" launchType=\"Auto\" telnetPort=\"5023\" socketPort=\"5025\" physicsServerPort=\"5030\" hiSLIPDevice=\"0\" />";
            }
            return Write("xSAConfiguration.xml", text + "</xSAConfiguration>");
        }

        /// <summary>
        /// The resource manager over the test instruments.
        /// </summary>
        internal static ResourceManager Manager()
        {
            Environment.SetEnvironmentVariable("AGVISA_INSTRUMENTS", Instruments);
            return ResourceManager.GetLocalManager();
        }
    }

    /// <summary>
    /// Records what reaches Trace and, once registered, the diagnostics service.
    /// </summary>
    internal sealed class Recorder : TraceListener, IDiagRuntimeData
    {
        internal readonly List<string> Trace = new List<string>();
        internal readonly List<string> Markers = new List<string>();

        public Recorder()
        {
            System.Diagnostics.Trace.Listeners.Add(this);
        }

        public override void Write(string message)
        {
            Trace.Add(message);
        }

        public override void WriteLine(string message)
        {
            Trace.Add(message);
        }

        public void AddCodeMarker(DiagRuntimeCategory category, string codeSegment, string message)
        {
            Markers.Add(codeSegment + ": " + message);
        }

        protected override void Dispose(bool disposing)
        {
            System.Diagnostics.Trace.Listeners.Remove(this);
            InstrumentServiceProvider.AddService<IDiagRuntimeData>(null);
            base.Dispose(disposing);
        }
    }
}
