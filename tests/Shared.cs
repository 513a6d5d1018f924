using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Key pairs made for the tests; the launcher's built-in keys have no private half here.
/// </summary>
static class Keys
{
    public static readonly string[] A = Make(), B = Make();

    static string[] Make()
    {
        using (var rsa = new RSACryptoServiceProvider(2048))
            return new[] { rsa.ToXmlString(true), rsa.ToXmlString(false) };
    }
}

static class Folder
{
    public static string Make()
    {
        string path = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
