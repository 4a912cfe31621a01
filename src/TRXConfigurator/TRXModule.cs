using Agilent.Sa.SystemBase;
using Keysight.SA.InstConfInterfaces;
using System;

namespace TRXConfigurator
{
    /// <summary>
    ///  Similar to Ophir module, my TRX modules also hold references to ProcessConfigs.
    /// </summary>
    public class TRXModule : IComparable<TRXModule>
    {
        private Xsa.InstConfiguration.IProcessConfigMaintenance _module;
        /// <summary>
        /// The starting model number when no other is set; the UI uses it to pick descriptive text.
        /// </summary>
        private string _moduleModelNumber = "M9430A"; //This is the original one.
        private bool _installed;                // Flag used for Telnet Tester to indicate that the instrument configuration is installed or not.
        private int _m9430AsSlotNumber;         // used to record the armed M9430A's slot number

        public TRXModule(Xsa.InstConfiguration.IProcessConfigMaintenance module)
        {
            _module = module;
        }

        // Implements a convenient 'default' property, leveraging base class
        public bool IsDefault
        {
            // Default is decided by name, so two configurations with the same name would both
            // report default.
            get { return (xSAConfiguration.Instance.DefaultConfigName == ((IxSAProcessConfiguration)_module).ConfigurationName); }
            // Setting true makes this configuration the default; false leaves the default as it is.
            set { if (value) { xSAConfiguration.MaintenanceInstance.DefaultConfiguration = ((IxSAProcessConfiguration)_module).ConfigurationName; } }
        }


        // Used to determine which descriptive text to print on the UI front panel
        public string ModuleModelNumber
        {
            get { return _moduleModelNumber; }
            set { _moduleModelNumber = value; }
        }

        // Implement access to build-in properties
        public string ConfigurationName
        {
            get { return ((IxSAProcessConfiguration)_module).ConfigurationName; }
        }

        public string DisplayName
        {
            get { return _module.DisplayName; }
        }

        public bool Enabled
        {
            get { return _module.Enabled; }
            set { _module.Enabled = value; }
        }

        public xSALaunchEnum LaunchType
        {
            get { return _module.LaunchType; }
            set { _module.LaunchType = value; }
        }

        public bool Installed
        {
            get { return _installed; }
            set { _installed = value; }
        }

        public int M9430AsSlotNumber
        {
            get { return _m9430AsSlotNumber; }
            set { _m9430AsSlotNumber = value; }
        }

        // Retrieve port assignments
        public int TelnetPort
        {
            get { return _module.TelnetPort; }
        }

        public int SocketPort
        {
            get { return _module.SocketPort; }
        }

        public int PhysicsPort
        {
            get { return _module.PhysicsServerPort; }
        }

        // Retrieve HISLIP device number
        public int HISLIPDev
        {
            get { return _module.HiSLIPDeviceNumber; }
        }


        /// <summary>
        /// Ordering and equality use only ConfigurationName with the culture-sensitive string
        /// comparison; a null other throws.
        /// </summary>
        public int CompareTo(TRXModule other)
        {
            int result = 0; // assume a match
            result = ConfigurationName.CompareTo(other.ConfigurationName);
            if (result != 0) { return result; } // found a difference
            return 0; // all tests pass - equal
        }

        public string DebugName
        {
            get { return _module.ToString(); }
        }

        public override string ToString()
        {
            return _module.ToString();
        }
    }
}
