/*
 * Plain settings holder with two read-write string properties, each null until assigned.
 */
/// <summary>
/// Configuration
/// </summary>
public sealed class Settings
{
    public string ClientDirectory { get; set; }
    public string SiteUrl { get; set; }
}
