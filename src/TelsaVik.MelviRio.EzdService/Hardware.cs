/*
 * Reads machine details through WMI: the BIOS serial number, the computer name, and a one-letter
 * chassis code derived from PCSystemType. Each method runs its own query and returns a value from
 * the first result object that reads without throwing. When a read throws, the method logs it and
 * tries the next object. It returns null if no object gives a value. The injected logger is the
 * only shared state.
 */
using System;
using Cogito.Autofac;
using Microsoft.Extensions.Logging;
using System.Management;

namespace TelsaVik.MelviRio.EzdService
{
    /// <summary>
    /// Cogito.Autofac registers this class under its own concrete type.
    /// </summary>
    [RegisterAs(typeof(Hardware))]
    public class Hardware
    {
        private readonly ILogger logger;

        public Hardware(ILogger<Hardware> logger)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public string? GetSerial()
        {
            using var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_Bios");
            using var results = searcher.Get();
            foreach (ManagementObject service in results)
            {
                // Disposes each ManagementObject when its iteration ends, including on the early
                // return.
                using var instance = service;
                try
                {
                    // A null SerialNumber makes ToString throw, so the catch logs it and the loop
                    // moves on.
                    return service.GetPropertyValue("SerialNumber").ToString();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception getting serial number hardware specification.");
                }
            }
            return null;
        }

        public string? GetChassis()
        {
            using var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            foreach (ManagementObject service in results)
            {
                using var instance = service;
                try
                {
                    var chassisType = service.GetPropertyValue("PCSystemType").ToString();

                    logger.LogInformation("Hardware PCSystemType ID: " + chassisType);

                    // The value is matched as a string: PCSystemType 2 gives "l", and any other
                    // value, such as 1, gives "d".
                    switch (chassisType)
                    {
                        case "2":
                            return "l";

                        default:
                            return "d";
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception getting chassis hardware specification.");
                }
            }
            return null;
        }

        public string? GetComputerName()
        {
            using var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_ComputerSystem");
            using var results = searcher.Get();
            foreach (ManagementObject service in results)
            {
                using var instance = service;
                try
                {
                    return service.GetPropertyValue("Name").ToString();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception getting computer name.");
                }
            }
            // Reached when the query returns no objects or every read threw.
            return null;
        }
    }
}
