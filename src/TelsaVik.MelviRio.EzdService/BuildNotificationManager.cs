/*
 * Reads and writes values under two HKLM keys, the policies System key and the Winlogon LostMode
 * key, through RegistryKey. Each method opens the key in both the 64-bit and the 32-bit registry
 * view and uses the 32-bit one when it exists, falling back to the 64-bit one. Every method
 * catches and logs exceptions through Serilog instead of throwing, so callers see no difference
 * between a failure and a missing key; the getter returns null in both cases.
 */
namespace TelsaVik.MelviRio.EzdService
{
    using System;
    using Cogito.Autofac;
    using Microsoft.Win32;
    using Newtonsoft.Json;
    using Serilog;
    using TelsaVik.MelviRio.Shared.Models;

    [RegisterAs(typeof(BuildNotificationManager))]
    public class BuildNotificationManager
    {
        private const string NoticeRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
        private const string LostModeRegistryPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\LostMode";

        private readonly ILogger _logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="BuildNotificationManager" /> class.
        /// </summary>
        /// <param name="logger">Logger.</param>
        public BuildNotificationManager(ILogger logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Gets value from Windows Notify Build Success registry key.
        /// </summary>
        /// <param name="valueName">Name of the registry key value to fetch from the registry.</param>
        /// <param name="write">Indicate if we're writing so we can set read write permissions on HKLM.</param>
        /// <returns>The value that was read.</returns>
        public object GetBuildNotificationRegKeyValue(string valueName, bool write = false)
        {
            try
            {
                // The write flag only changes the access the key is opened with; this method
                // itself never writes.
                var permissions = RegistryKeyPermissionCheck.ReadSubTree;
                if (write)
                {
                    permissions = RegistryKeyPermissionCheck.ReadWriteSubTree;
                }

                // Both base keys are opened before either is used, and each handle is disposed at
                // the end of the try block by the using declarations.
                using var regKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // OpenSubKey returns null when the key is absent in that view, which the checks
                // below rely on.
                using var subKey64 = regKey64.OpenSubKey(NoticeRegistryPath, permissions);
                using var regKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var subKey32 = regKey32.OpenSubKey(NoticeRegistryPath, permissions);

                // When both views have the key, the 32-bit one wins and the 64-bit value is never
                // read; a value absent from the chosen key gives null.
                if (subKey32 != null)
                {
                    return subKey32.GetValue(valueName);
                }

                if (subKey64 != null)
                {
                    return subKey64.GetValue(valueName);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unexpected error getting Build Notification registry value for {registryValue}", valueName);
            }

            return null;
        }

        /// <summary>
        /// Sets value in Windows Notify Build Success registry key.
        /// </summary>
        /// <param name="valueName">Name of the registry key value to fetch from the registry.</param>
        /// <param name="value">Value to set for given registry name.</param>
        public void SetBuildNotificationRegKeyValue(string valueName, object value)
        {
            try
            {
                // Both views are opened read-write, so lacking write access to HKLM throws here
                // and is logged below.
                using var regKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKey64 = regKey64.OpenSubKey(NoticeRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                using var regKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var subKey32 = regKey32.OpenSubKey(NoticeRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                // If neither view has the key, nothing is written and nothing is logged.
                if (subKey32 != null)
                {
                    // The kind is set explicitly: an int becomes a DWORD and anything else a
                    // string, e.g. 1 is stored as DWORD 1 and "1" as REG_SZ.
                    subKey32.SetValue(valueName, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                }
                else if (subKey64 != null)
                {
                    // Here the API infers the kind from the value's runtime type, which matches
                    // the branch above for int and string values.
                    subKey64.SetValue(valueName, value);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unexpected error setting Build Notification registry value for {registryValue}", valueName);
            }
        }

        /// <summary>
        /// Writes LostModeMessage under the LostMode key with the same 32-bit-first rule; unlike
        /// the setter above, a missing key is logged.
        /// </summary>
        public void SetLostModeRegistryValue(object value)
        {
            try
            {
                using var regKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKey64 = regKey64.OpenSubKey(LostModeRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                using var regKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var subKey32 = regKey32.OpenSubKey(LostModeRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (subKey32 != null)
                {
                    subKey32.SetValue("LostModeMessage", value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
                }
                else if (subKey64 != null)
                {
                    subKey64.SetValue("LostModeMessage", value);
                }
                else
                {
                    _logger.Information("LostMode key not found, cannot set to: {LostModeKey}", value);
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unexpected error setting Lost Mode registry value to {registryValue}", value);
            }
        }

        /// <summary>
        /// Removes both LostMode values from one view only, the 32-bit one when present, and logs
        /// when neither view has the key.
        /// </summary>
        public void DeleteLostModeRegistryValues()
        {
            try
            {
                using var regKey64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var subKey64 = regKey64.OpenSubKey(LostModeRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);
                using var regKey32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var subKey32 = regKey32.OpenSubKey(LostModeRegistryPath, RegistryKeyPermissionCheck.ReadWriteSubTree);

                if (subKey32 != null)
                {
                    // A value that is already absent is passed over, so each value is removed
                    // whether or not the other is there.
                    subKey32.DeleteValue("LostModeMessage", false);
                    subKey32.DeleteValue("EnableLostMode", false);
                }
                else if (subKey64 != null)
                {
                    subKey64.DeleteValue("LostModeMessage", false);
                    subKey64.DeleteValue("EnableLostMode", false);
                }
                else
                {
                    _logger.Information("LostMode key not found, skipping delete");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Unexpected error deleting Lost Mode registry values");
            }
        }
    }
}
