// Stand-in for the instrument configuration platform (Xsa.InstConfiguration), which cannot be had
// here: a configuration base class that loads a plain XML configuration file, reports through the
// IRacHelper it is handed and writes changes back to the file. Only what TRXConfigurator calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Keysight.SA.InstConfInterfaces;

namespace Xsa.InstConfiguration
{
    /// <summary>
    /// Receives the status, warnings and errors of the configuration.
    /// </summary>
    public interface IRacHelper
    {
        void PostDebugWarning(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);

        void PostDebugError(string codeSegment, string msg, RegAndConfigHelper.PostInstErrorEnum postInstError);

        void PostDebugException(string codeSegment, string msg, Exception ex, bool assert, RegAndConfigHelper.PostInstErrorEnum postInstError);

        void ReportDebugStatus(string codeSegment, string msg);
    }

    public static class RegAndConfigHelper
    {
        /// <summary>
        /// Zero posts nothing; the others name what went wrong.
        /// </summary>
        public enum PostInstErrorEnum
        {
            None = 0,
            ConfigFileMissing,
            ConfigFileUnreadable,
            DefaultConfigUnknown
        }
    }

    /// <summary>
    /// One process configuration, as the maintenance side sees it.
    /// </summary>
    public interface IProcessConfigMaintenance
    {
        string DisplayName { get; }
        bool Enabled { get; set; }
        xSALaunchEnum LaunchType { get; set; }
        int TelnetPort { get; }
        int SocketPort { get; }
        int PhysicsServerPort { get; }
        int HiSLIPDeviceNumber { get; }
    }

    /// <summary>
    /// The shared configuration: the one built last is TheInstance. The file is an element
    /// xSAConfiguration whose attribute default names the default configuration, holding one
    /// element ProcessConfiguration per process configuration.
    /// </summary>
    public abstract class XsaConfigInstanceBase : IxSAConfiguration, IxSAConfigMaintenance
    {
        private const string CodeSegment = "XsaConfigInstanceBase";
        private static XsaConfigInstanceBase _theInstance;
        private static bool _configIsLoaded;

        private readonly string _configFile;
        private readonly List<ProcessConfiguration> _processConfigurations = new List<ProcessConfiguration>();
        private XDocument _document;
        private string _defaultConfiguration = string.Empty;

        /// <summary>
        /// Loads configFile, or xSAConfiguration.xml in the program's folder when it is null.
        /// currentConfig names the caller.
        /// </summary>
        protected XsaConfigInstanceBase(string currentConfig, string configFile, IRacHelper statusReporter)
        {
            _configFile = configFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xSAConfiguration.xml");
            _theInstance = this;
            _configIsLoaded = Load(statusReporter);
        }

        protected static XsaConfigInstanceBase TheInstance
        {
            get { return _theInstance; }
        }

        protected static bool ConfigIsLoaded
        {
            get { return _configIsLoaded; }
        }

        protected static void ResetStatics()
        {
            _theInstance = null;
            _configIsLoaded = false;
        }

        public IxSAConfiguration PublicInterface
        {
            get { return this; }
        }

        public IxSAConfigMaintenance MaintenanceInterface
        {
            get { return this; }
        }

        public string DefaultConfigName
        {
            get { return _defaultConfiguration; }
        }

        public string DefaultConfiguration
        {
            get { return _defaultConfiguration; }
            set
            {
                _defaultConfiguration = value;
                Save();
            }
        }

        public IEnumerable<IProcessConfigMaintenance> ProcessConfigurations
        {
            get { return _processConfigurations; }
        }

        private bool Load(IRacHelper statusReporter)
        {
            if (!File.Exists(_configFile))
            {
                statusReporter.PostDebugError(CodeSegment, "Configuration file not found: " + _configFile, RegAndConfigHelper.PostInstErrorEnum.ConfigFileMissing);
                return false;
            }
            try
            {
                XDocument document = XDocument.Load(_configFile);
                _defaultConfiguration = (string)document.Root.Attribute("default") ?? string.Empty;
                foreach (XElement element in document.Root.Elements("ProcessConfiguration"))
                {
                    _processConfigurations.Add(new ProcessConfiguration(element, Save));
                }
                _document = document;
            }
            catch (Exception ex)
            {
                _processConfigurations.Clear();
                _defaultConfiguration = string.Empty;
                statusReporter.PostDebugException(CodeSegment, "Configuration file cannot be read: " + _configFile, ex, false, RegAndConfigHelper.PostInstErrorEnum.ConfigFileUnreadable);
                return false;
            }
            statusReporter.ReportDebugStatus(CodeSegment, string.Format("{0} process configurations loaded from {1}", _processConfigurations.Count, _configFile));
            if (!_processConfigurations.Any(c => c.ConfigurationName == _defaultConfiguration))
            {
                statusReporter.PostDebugWarning(CodeSegment, string.Format("The default configuration '{0}' is not in {1}", _defaultConfiguration, _configFile), RegAndConfigHelper.PostInstErrorEnum.DefaultConfigUnknown);
            }
            return true;
        }

        /// <summary>
        /// Writes the configuration back to its file; one that was not loaded is left alone.
        /// </summary>
        private void Save()
        {
            if (_document != null)
            {
                _document.Root.SetAttributeValue("default", _defaultConfiguration);
                _document.Save(_configFile);
            }
        }
    }

    /// <summary>
    /// One element ProcessConfiguration of the configuration file; a change is saved at once.
    /// </summary>
    internal class ProcessConfiguration : IProcessConfigMaintenance, IxSAProcessConfiguration
    {
        private readonly XElement _element;
        private readonly Action _save;
        private bool _enabled;
        private xSALaunchEnum _launchType;

        internal ProcessConfiguration(XElement element, Action save)
        {
            _element = element;
            _save = save;
            ConfigurationName = (string)element.Attribute("name");
            DisplayName = (string)element.Attribute("displayName");
            _enabled = (bool)element.Attribute("enabled");
            _launchType = (xSALaunchEnum)Enum.Parse(typeof(xSALaunchEnum), (string)element.Attribute("launchType"));
            TelnetPort = (int)element.Attribute("telnetPort");
            SocketPort = (int)element.Attribute("socketPort");
            PhysicsServerPort = (int)element.Attribute("physicsServerPort");
            HiSLIPDeviceNumber = (int)element.Attribute("hiSLIPDevice");
        }

        public string ConfigurationName { get; private set; }
        public string DisplayName { get; private set; }
        public int TelnetPort { get; private set; }
        public int SocketPort { get; private set; }
        public int PhysicsServerPort { get; private set; }
        public int HiSLIPDeviceNumber { get; private set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                _element.SetAttributeValue("enabled", value);
                _save();
            }
        }

        public xSALaunchEnum LaunchType
        {
            get { return _launchType; }
            set
            {
                _launchType = value;
                _element.SetAttributeValue("launchType", value);
                _save();
            }
        }

        public override string ToString()
        {
            return ConfigurationName;
        }
    }
}
