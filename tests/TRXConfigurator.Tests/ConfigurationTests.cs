/*
 * Tests the configuration loader, the module wrapper and the program entry point against XML files
 * from TestFiles, which list configurations C, A and B in that order. Most tests begin with
 * xSAConfiguration.Reset because the configuration instance, the service provider and the Trace
 * listeners are process-wide statics shared by every test, which is also why parallel runs are
 * switched off for the assembly. Recorder captures Trace output and diagnostics markers, and
 * disposing it unregisters both, so each test that uses it wraps it in a using block.
 */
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
        /// <summary>
        /// Wraps each loaded process configuration in a TRXModule and sorts them; with the test
        /// files the order becomes A, B, C, so index 0 is module A.
        /// </summary>
        private static List<TRXModule> Modules()
        {
            List<TRXModule> modules = xSAConfiguration.MaintenanceInstance.ProcessConfigurations.Select(c => new TRXModule(c)).ToList();
            modules.Sort();
            return modules;
        }

        [Fact]
        public void Start_PrintsTheModulesSortedWithTheDefaultAndTheInstruments()
        {
            xSAConfiguration.Reset();
            // With this variable cleared, the resources checked below are not the ones in
            // TestFiles.Instruments that VisaTests put in it, so the value left over from those
            // tests must not leak in.
            Environment.SetEnvironmentVariable("AGVISA_INSTRUMENTS", null);
            // Output is captured in a StringWriter and the console is restored in finally, so a
            // failing Main does not leave later tests writing into this buffer.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            int found, none;
            try
            {
                // Main with a configuration file is expected to return 0; the second call passes
                // an empty path and a pattern that matches no resource, and is expected to return
                // 1 and print the VISA error as the second-to-last line, the last one being empty
                // after the final newline.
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
            // Each of the first three lines is cut at its first colon; they are the modules in
            // name order, with an asterisk marking B, the default in the file, and two spaces
            // before the others.
            Assert.Equal(new[] { "  A (Module A)", "* B (Module B)", "  C (Module C)" }, lines.Take(3).Select(l => l.Substring(0, l.IndexOf(':'))));
            Assert.Contains("PXI13::4::1::INSTR: M9430A (model code 0x0501), slot 5, aliases: TRX2", lines);
            Assert.Contains("USB0::0x2A8D::0x1301::12345::0::INSTR: USB interface 0, serial number 12345", lines);
            Assert.Contains("TCPIP0::localhost::inst0::INSTR: SA2000, serial number MY55501234, address localhost", lines);
            Assert.Equal("Visa error: 'VI_ERROR_RSRC_NFOUND'.", lines[lines.Length - 2]);
        }

        [Fact]
        public void CreateInstance_ReadsTheFileAndRegistersTheService()
        {
            xSAConfiguration.Reset();
            // ProcessConfigurations keeps the file's order C, A, B rather than sorting, and the
            // public interface is registered with InstrumentServiceProvider as IxSAConfiguration.
            xSAConfiguration configuration = xSAConfiguration.CreateInstance("Test", TestFiles.Configuration("B"));
            Assert.True(xSAConfiguration.IsLoaded);
            Assert.Equal("B", xSAConfiguration.Instance.DefaultConfigName);
            Assert.Equal(new[] { "C", "A", "B" }, xSAConfiguration.MaintenanceInstance.ProcessConfigurations.Select(c => c.ToString()));
            Assert.Same(configuration.PublicInterface, InstrumentServiceProvider.GetService<IxSAConfiguration>());
        }

        [Fact]
        public void CreateInstance_ReusesTheInstanceUntilResetAndReportsAMissingFile()
        {
            xSAConfiguration.Reset();
            xSAConfiguration first = xSAConfiguration.CreateInstance("Test", TestFiles.Configuration("B"));
            // Clearing the registered service first shows that a second CreateInstance, even with
            // another path, returns the existing instance and registers its public interface
            // again.
            InstrumentServiceProvider.AddService<IxSAConfiguration>(null);
            Assert.Same(first, xSAConfiguration.CreateInstance("Test", "other.xml"));
            Assert.Same(first.PublicInterface, InstrumentServiceProvider.GetService<IxSAConfiguration>());

            xSAConfiguration.Reset();
            // After Reset, a path that does not exist still gives a new instance, but IsLoaded
            // stays false, and with no diagnostics service registered the not-found report goes to
            // Trace.
            string missing = TestFiles.Configuration("B") + ".missing";
            using (var recorder = new Recorder())
            {
                Assert.NotSame(first, xSAConfiguration.CreateInstance("Test", missing));
                Assert.False(xSAConfiguration.IsLoaded);
                Assert.Contains(recorder.Trace, line => line.Contains("not found: " + missing));
            }
        }

        [Fact]
        public void Configuration_ReportsThroughTheDiagnosticsServiceWhenRegistered()
        {
            xSAConfiguration.Reset();
            using (var recorder = new Recorder())
            {
                // With the recorder registered as IDiagRuntimeData, the load reports reach
                // AddCodeMarker and nothing reaches Trace; the file whose default is Z still loads
                // all three configurations.
                InstrumentServiceProvider.AddService<IDiagRuntimeData>(recorder);
                xSAConfiguration.CreateInstance("Test", TestFiles.Configuration("Z"));
                Assert.Contains(recorder.Markers, marker => marker.Contains("3 process configurations loaded"));
                Assert.Contains(recorder.Markers, marker => marker.Contains("default configuration 'Z'"));
                Assert.Empty(recorder.Trace);
            }
        }

        [Fact]
        public void RacHelper_PostsOnlyANonZeroCodeAndGivesTheExceptionToTheEventLogAlone()
        {
            // Points the event log at a folder beside the test files; the variable is cleared in
            // finally so the redirect does not outlast this test.
            string log = Path.GetDirectoryName(TestFiles.Write("log", "")) + "/eventlog";
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            var helper = new LaunchTrxConfigRacHelper();
            try
            {
                using (var recorder = new Recorder())
                {
                    // A None code posts nothing; the coded error goes to Trace while no service is
                    // registered; once the recorder is registered the exception message becomes a
                    // marker, and the exception itself reaches only the event log.
                    helper.PostDebugWarning("Seg", "not posted", RegAndConfigHelper.PostInstErrorEnum.None);
                    helper.PostDebugError("Seg", "to trace", RegAndConfigHelper.PostInstErrorEnum.ConfigFileMissing);
                    InstrumentServiceProvider.AddService<IDiagRuntimeData>(recorder);
                    helper.PostDebugException("Seg", "to marker", new InvalidOperationException("boom"), false, RegAndConfigHelper.PostInstErrorEnum.ConfigFileUnreadable);
                    Assert.Equal(new[] { "Seg: to trace" }, recorder.Trace);
                    Assert.Equal(new[] { "Seg: to marker" }, recorder.Markers);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
            // All files under the log folder are read and joined, so the checks do not depend on
            // how the event log lays out its entries.
            string entries = string.Concat(Directory.GetFiles(log, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("Seg: to marker", entries);
            Assert.Contains("InvalidOperationException: boom", entries);
            Assert.DoesNotContain("not posted", entries);
        }

        [Fact]
        public void Modules_SortByNameAndFollowTheConfigurationsDefault()
        {
            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance("Test", TestFiles.Configuration("B"));
            List<TRXModule> modules = Modules();
            Assert.Equal(new[] { "A", "B", "C" }, modules.Select(m => m.ConfigurationName));
            Assert.Equal(new[] { false, true, false }, modules.Select(m => m.IsDefault));
            // IsDefault follows the configuration rather than a copy kept in the module, so
            // changing DefaultConfiguration flips the flags of modules created earlier.
            xSAConfiguration.MaintenanceInstance.DefaultConfiguration = "C";
            Assert.Equal(new[] { false, false, true }, modules.Select(m => m.IsDefault));
        }

        [Fact]
        public void ChangedModule_StaysChangedInTheConfigurationFile()
        {
            string file = TestFiles.Configuration("B");
            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance("Test", file);
            // Changes to module A must be written to the file, because after Reset and a reload of
            // the same path A is the default and keeps its Enabled and LaunchType values.
            TRXModule first = Modules()[0];
            first.IsDefault = true;
            first.Enabled = false;
            first.LaunchType = xSALaunchEnum.Manual;

            xSAConfiguration.Reset();
            xSAConfiguration.CreateInstance("Test", file);
            first = Modules()[0];
            Assert.Equal("A", xSAConfiguration.Instance.DefaultConfigName);
            Assert.False(first.Enabled);
            Assert.Equal(xSALaunchEnum.Manual, first.LaunchType);
        }
    }
}
