/*
 * Reads the first processor ID and first disk serial number through WMI queries, plus the version
 * of this assembly, and caches all three in static fields. The properties only return the cached
 * values, so they stay null until Init has run.
 */
using System;
using System.Management;
using System.Reflection;

namespace PeldaVio
{
    class MachineUtils
    {
        private static string _CpuSerialNumber;
        private static string _DiskSerialNumber;
        private static Version _AssemblyVersion;

        public static string CpuSerialNumber
        {
            get
            {
                return MachineUtils._CpuSerialNumber;
            }
        }
        public static string DiskSerialNumber
        {
            get
            {
                return MachineUtils._DiskSerialNumber;
            }
        }
        public static Version AssemblyVersion
        {
            get
            {
                return MachineUtils._AssemblyVersion;
            }
        }

        /// <summary>
        /// Runs both WMI queries on every call; call it once before reading any property.
        /// </summary>
        public static void Init()
        {
            _CpuSerialNumber = GetCpuSerialNumber();
            _DiskSerialNumber = GetDiskSerialNumber();
            _AssemblyVersion = GetAssemblyVersion();
        }

        private static string GetCpuSerialNumber()
        {
            string cpu = "";
            // Only the first processor WMI lists is read; the result stays an empty string if none
            // is listed.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            foreach (ManagementObject processor in searcher.Get())
            {
                cpu = processor["ProcessorId"].ToString();
                break;
            }
            return cpu;
        }
        /// <summary>
        /// Uses only the first drive WMI lists, so the result depends on enumeration order. It is
        /// an empty string when no drive is listed or that drive reports no serial number.
        /// </summary>
        private static string GetDiskSerialNumber()
        {
            string disk = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject drive in searcher.Get())
            {
                disk = Convert.ToString(drive["SerialNumber"]);
                break;
            }
            return disk;
        }
        private static Version GetAssemblyVersion()
        {
            // Gives the version of the assembly holding this code, which need not be the entry
            // executable.
            return Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
