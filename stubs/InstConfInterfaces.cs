// Stand-in for the instrument platform's configuration interfaces (Keysight.SA.InstConfInterfaces),
// which cannot be had here, with only the members TRXConfigurator calls.
using System.Collections.Generic;
using Xsa.InstConfiguration;

namespace Keysight.SA.InstConfInterfaces
{
    /// <summary>
    /// How a process configuration is started.
    /// </summary>
    public enum xSALaunchEnum
    {
        Manual,
        Auto,
        Disabled
    }

    /// <summary>
    /// The read side of the shared configuration.
    /// </summary>
    public interface IxSAConfiguration
    {
        string DefaultConfigName { get; }
    }

    /// <summary>
    /// The maintenance side of the shared configuration; changes are written to its file.
    /// </summary>
    public interface IxSAConfigMaintenance
    {
        string DefaultConfiguration { get; set; }

        IEnumerable<IProcessConfigMaintenance> ProcessConfigurations { get; }
    }

    public interface IxSAProcessConfiguration
    {
        string ConfigurationName { get; }
    }
}
