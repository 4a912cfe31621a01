/*
 * Loads the shared configuration, prints its TRX modules in sorted order, then lists the VISA
 * resources that match a search expression and describes each one. The configuration step sits
 * outside the try block, so only VISA failures during the listing are caught, reported and turned
 * into exit code 1.
 */
using Agilent.Sa.SystemBase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TRXConfigurator
{
    /// <summary>
    ///  Lists the TRX modules of the shared configuration and the instruments that VISA finds.
    ///  Arguments: [configuration file] [VISA search expression].
    /// </summary>
    internal static class Program
    {
        internal static int Main(string[] args)
        {
            // An empty first argument counts as none, so both cases pass null as the configuration
            // file.
            xSAConfiguration.CreateInstance("TRXConfigurator", args.Length > 0 && args[0].Length > 0 ? args[0] : null);

            List<TRXModule> modules = xSAConfiguration.MaintenanceInstance.ProcessConfigurations.Select(c => new TRXModule(c)).ToList();
            // Sort uses TRXModule's default comparer, so the printed order is whatever TRXModule's
            // own comparison defines.
            modules.Sort();
            foreach (TRXModule module in modules)
            {
                // The leading * marks the default module, and a space keeps the other lines
                // aligned.
                Console.WriteLine("{0} {1} ({2}): Enabled={3} LaunchType={4} TelnetPort={5} SocketPort={6} PhysicsPort={7} HISLIPDev={8}",
                    module.IsDefault ? "*" : " ", module.ConfigurationName, module.DisplayName, module.Enabled, module.LaunchType,
                    module.TelnetPort, module.SocketPort, module.PhysicsPort, module.HISLIPDev);
            }

            try
            {
                ResourceManager manager = ResourceManager.GetLocalManager();
                // The default ?*INSTR matches any resource string that ends in INSTR.
                foreach (string resource in manager.FindResources(args.Length > 1 ? args[1] : "?*INSTR"))
                {
                    Console.WriteLine("{0}: {1}", resource, Describe(manager, resource));
                }
            }
            catch (VisaException ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        ///  Opens the resource by its kind and tells what and where it is.
        /// </summary>
        private static string Describe(ResourceManager manager, string resource)
        {
            // The branch is chosen by a case-insensitive prefix, so a resource that starts with
            // none of PXI, USB or TCPIP reports only its model name.
            if (resource.StartsWith("PXI", StringComparison.OrdinalIgnoreCase))
            {
                PxiSession pxi = manager.OpenPxi(resource);
                string[] aliases = pxi.GetAllAliases();
                // X4 pads the model code to four hex digits, so 42 prints as 0x002A.
                return string.Format("{0} (model code 0x{1:X4}), slot {2}, aliases: {3}",
                    pxi.ModelName, pxi.ModelCode, pxi.SlotNumber, aliases == null ? "none" : string.Join(", ", aliases));
            }
            if (resource.StartsWith("USB", StringComparison.OrdinalIgnoreCase))
            {
                UsbSession usb = manager.OpenUsb(resource);
                return string.Format("USB interface {0}, serial number {1}", usb.UsbInterfaceNumber, usb.UsbSerialNumber);
            }
            if (resource.StartsWith("TCPIP", StringComparison.OrdinalIgnoreCase))
            {
                TcpipSession tcp = manager.OpenTcp(resource);
                return string.Format("{0}, serial number {1}, address {2}", tcp.ModelName, tcp.SerialNumber, tcp.IPAddress);
            }
            return manager.Open(resource).ModelName;
        }
    }
}
