// Stand-in for the instrument platform's service interfaces (Agilent.SA.InstInterfaces), which
// cannot be had here: the static reset registry, the service provider and the diagnostics
// service interface, with only the members TRXConfigurator calls.
using System;
using System.Collections.Generic;

namespace Agilent.SA.InstInterfaces
{
    /// <summary>
    /// Keeps, per type, the method that clears that type's statics.
    /// </summary>
    public static class StaticResetHandler
    {
        private static readonly Dictionary<Type, Action> _resetters = new Dictionary<Type, Action>();

        public static void Register(Type owner, Action reset)
        {
            lock (_resetters)
            {
                _resetters[owner] = reset;
            }
        }
    }

    /// <summary>
    /// One service per interface type; a later AddService replaces the earlier one.
    /// </summary>
    public static class InstrumentServiceProvider
    {
        private static readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static void AddService<T>(T service)
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        /// <summary>
        /// Null when no service of that type is registered.
        /// </summary>
        public static T GetService<T>() where T : class
        {
            lock (_services)
            {
                object service;
                return _services.TryGetValue(typeof(T), out service) ? (T)service : null;
            }
        }
    }

    public enum DiagRuntimeCategory
    {
        Default
    }

    /// <summary>
    /// The diagnostics service that the host platform registers.
    /// </summary>
    public interface IDiagRuntimeData
    {
        void AddCodeMarker(DiagRuntimeCategory category, string codeSegment, string message);
    }
}
