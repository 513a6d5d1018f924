/*
 * Tests that the DEP script quotes the executable path once for adding and once for removing the
 * exclusion, and that the windowed setting survives a save and read through the registry.
 */
using Xunit;

public class SettingsTests
{
    [Fact]
    public void DepScriptAddsAndRemovesWithOneLiteral()
    {
        string add = DepCompatibility.BuildScript(@"C:\O'Neil\main.exe", true);
        // The apostrophe is doubled inside single quotes, which is how a single-quoted PowerShell
        // literal escapes it.
        Assert.Contains(@"Set-ProcessMitigation -Name 'C:\O''Neil\main.exe' -Disable DEP -ErrorAction Stop;", add);
        Assert.Contains(@"Set-ProcessMitigation -Name 'C:\O''Neil\main.exe' -Remove -Disable DEP -ErrorAction Stop;", DepCompatibility.BuildScript(@"C:\O'Neil\main.exe", false));
    }

    [Fact]
    public void DisplayModeIsKeptInTheRegistry()
    {
        // Saving false and then true shows the read follows the last save and not a fixed default.
        DisplayOptions.Save(false);
        Assert.False(DisplayOptions.ReadWindowed());
        DisplayOptions.Save(true);
        Assert.True(DisplayOptions.ReadWindowed());
    }
}
