/*
 * Creates the process-wide TRX configuration object on top of XsaConfigInstanceBase and publishes
 * its interfaces, and supplies the helper that reports configuration diagnostics. CreateInstance
 * reuses the base class's TheInstance when it is already an xSAConfiguration and otherwise builds
 * one with a LaunchTrxConfigRacHelper. The static Instance, MaintenanceInstance and IsLoaded
 * members all read state held by the base class. LaunchTrxConfigRacHelper sends messages to the
 * Windows event log and to the diagnostics runtime service, and falls back to Trace when that
 * service is absent.
 */
using System;
using System.Linq;
using System.Text;
using Keysight.SA.InstConfInterfaces;
using Agilent.SA.InstInterfaces;
using Xsa.InstConfiguration;
using System.Diagnostics;
using System.Windows.Forms;

namespace Agilent.Sa.SystemBase
{
    /// <summary>
    /// A static extension of the main config class for TRX Configurator
    /// </summary>
    internal class xSAConfiguration : XsaConfigInstanceBase
    {
        /// <summary>
        /// Registering Reset lets a global static reset clear the shared configuration state that
        /// the base class holds.
        /// </summary>
        static xSAConfiguration()
        {
            //make sure this class can reset
            StaticResetHandler.Register(typeof(xSAConfiguration), Reset);
        }

        private xSAConfiguration(string currentConfig, string configFile, IRacHelper statusReporter) : base(currentConfig, configFile, statusReporter)
        {
        }

        internal static xSAConfiguration CreateInstance(string currentConfig, string configFile = null, bool addService = true)
        {
            // The as-cast gives null both when no instance exists and when TheInstance is some
            // other subclass, and either case builds a new object.
            var instance = TheInstance as xSAConfiguration;
            if (instance == null)
            {
                instance = new xSAConfiguration(currentConfig, configFile, new LaunchTrxConfigRacHelper());
            }

            // Each call with addService true registers the public interface again, so repeated
            // calls re-add the same service.
            if (addService)
            {
                InstrumentServiceProvider.AddService<IxSAConfiguration>(instance.PublicInterface);
            }

            return instance;
        }

        static internal IxSAConfiguration Instance
        {
            get { return XsaConfigInstanceBase.TheInstance.PublicInterface; }
        }

        static internal IxSAConfigMaintenance MaintenanceInstance
        {
            get { return XsaConfigInstanceBase.TheInstance.MaintenanceInterface; }
        }

        static internal bool IsLoaded
        {
            get { return ConfigIsLoaded; }
        }

        /// <summary>
        /// This hides the base Reset and is the method registered by the static constructor.
        /// </summary>
        static new internal void Reset()
        {
            XsaConfigInstanceBase.ResetStatics();
        }
    }
    internal class LaunchTrxConfigRacHelper : IRacHelper
    {
        /// <summary>
        /// Static, so every helper instance shares one switch.
        /// </summary>
        private static TraceSwitch m_debug = new TraceSwitch("RegAndConfigHelper", "Control debug output from RegHelper and ReadWriteConfig utilities");

        const string _eventSource = "SA";

        public TraceSwitch DebugSwitch
        {
            get { return m_debug; }
        }

        public LaunchTrxConfigRacHelper()
        {

        }

        public void OnProductNameValueAccessError(string unknownMsg)
        {
            
        }

        //
        // For these debug routines, the entity will be EP_ERR_... , the error code.
        //

        public void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // A postInstError of zero suppresses all output, including the diagnostics marker.
            if (postInstError != 0)
            {
                string errMsg = string.Format("[{0}] {1}: {2}", postInstError, codeSegment, msg);
                // A failed event log write is swallowed so that reporting itself never throws.
                try
                {
                    EventLog.WriteEntry(_eventSource, errMsg, EventLogEntryType.Warning);
                }
                catch //we can only log the error; no throw!
                {
                }
                // Only the raw msg reaches the marker or Trace, while the event log gets the
                // bracketed code and segment as well.
                var diagRuntime = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
                if (diagRuntime != null)
                {
                    diagRuntime.AddCodeMarker(DiagRuntimeCategory.Default, codeSegment, msg);
                }
                else
                {
                    Trace.WriteLine(msg, codeSegment);
                }
            }
        }

        public void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // Errors reuse the exception path with no exception and no assert.
            PostDebugException(codeSegment, msg, null, false, postInstError);
        }

        public void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError)
        {
            // For codeSegment "Load", msg "bad file" and an exception, the text is "Load: bad
            // file", then the exception type and message, then its stack trace, each on its own
            // line, and it goes only to the event log.
            StringBuilder fullMsg = new StringBuilder();

            fullMsg.Append(codeSegment + ": " + msg);
            if (ex != null)
            {
                fullMsg.AppendLine();
                fullMsg.Append(ex.GetType().Name + ": " + ex.Message);
                fullMsg.AppendLine();
                fullMsg.Append(ex.StackTrace);
            }

            if (postInstError != 0)
            {
                try
                {
                    EventLog.WriteEntry(_eventSource, fullMsg.ToString(), EventLogEntryType.Error);
                }
                catch //we can only log the error; no throw!
                {
                }
                var diagRuntime = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
                if (diagRuntime != null)
                {
                    diagRuntime.AddCodeMarker(DiagRuntimeCategory.Default, codeSegment, msg);
                }
                else
                {
                    Trace.WriteLine(msg, codeSegment);
                }
            }
        }

        /// <summary>
        /// Status messages are always recorded and have no error-code gate.
        /// </summary>
        public void ReportDebugStatus(string codeSegment, string msg)
        {
            var diagRuntime = InstrumentServiceProvider.GetService<IDiagRuntimeData>();
            if (diagRuntime != null)
            {
                diagRuntime.AddCodeMarker(DiagRuntimeCategory.Default, codeSegment, msg);
            }
            else
            {
                Trace.WriteLine(msg, codeSegment);
            }
        }

    }

}
