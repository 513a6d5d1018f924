/*
 * Stores the windowed-mode choice as a DWORD under the current user in the 32-bit registry view,
 * so reads and writes address the same key.
 */
using System;
using Microsoft.Win32;

public static class DisplayOptions
{
    public const string KeyPath = @"Software\ElleRix\Config";
    public static bool ReadWindowed()
    {
        using (RegistryKey user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
        using (RegistryKey key = user.OpenSubKey(KeyPath))
            return key == null || Convert.ToInt32(key.GetValue("WindowMode", 1)) != 0;
    }
    public static void Save(bool windowed)
    {
        using (RegistryKey user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32))
        using (RegistryKey key = user.CreateSubKey(KeyPath))
            key.SetValue("WindowMode", windowed ? 1 : 0, RegistryValueKind.DWord);
    }
}
