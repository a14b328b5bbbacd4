using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FilesLock.Licensing;

/// <summary>This machine's identity, as a licence names it in machineId.</summary>
public static class MachineFingerprint
{
    /// <summary>
    /// Lower-case hex SHA-256 of the operating system's machine id (Windows: the Cryptography
    /// MachineGuid; elsewhere /etc/machine-id), so the raw id never leaves the machine. Falls back
    /// to the machine name when neither can be read.
    /// </summary>
    public static string Current()
    {
        string id = Environment.MachineName;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                id = key?.GetValue("MachineGuid") as string ?? id;
            }
            else if (File.Exists("/etc/machine-id"))
            {
                id = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("fileslock:" + id))).ToLowerInvariant();
    }
}
