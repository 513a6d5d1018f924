using System;
using System.IO;
using Xunit;

public class LicensingTests
{
    static ServerLicense Valid(long now)
    {
        // IssuedUtc lies before now, so the baseline passes the skew check, and no ExpiresUtc is
        // set; the passing test shows Verify accepts a licence without one.
        return new ServerLicense { Version = 1, ServerId = "mu-brasaren", ServerName = "MU BRASAREN", ClientSha256 = "AB12", LicenseId = Guid.NewGuid().ToString(), IssuedUtc = now - 10000000L };
    }

    [Fact]
    public void SignedLicencePassesVerify()
    {
        long now = Licensing.Now;
        ServerLicense license; string error;
        // The licence holds "AB12" but the expected hash is passed as "ab12" and verification
        // still succeeds, so the hash comparison ignores letter case.
        Assert.True(Licensing.Verify(Licensing.Sign(Valid(now), Keys.A[0]), Keys.A[1], "mu-brasaren", "ab12", now, out license, out error));
        Assert.Null(error);
        Assert.Equal("MU BRASAREN", license.ServerName);
    }

    [Theory]
    [InlineData("server", "Licença emitida para outro servidor.")]
    [InlineData("skew", "Data do computador anterior à emissão da licença.")]
    [InlineData("expired", "Licença vencida ou com validade inválida.")]
    [InlineData("hash", "O cliente difere da versão autorizada. Solicite uma licença atualizada.")]
    [InlineData("signature", "Licença inválida. Solicite um código ao responsável.")]
    public void EachRefusalGivesItsMessage(string change, string expected)
    {
        long now = Licensing.Now;
        var licence = Valid(now);
        if (change == "server") licence.ServerId = "outro";
        // An issue time 3,010,000,000 after now is expected to give the clock-skew refusal rather
        // than any other.
        if (change == "skew") licence.IssuedUtc = now + 3010000000L;
        if (change == "expired") licence.ExpiresUtc = now - 1;
        if (change == "hash") licence.ClientSha256 = "CD34";
        string code = Licensing.Sign(licence, Keys.A[0]);
        int dot = code.IndexOf('.') + 1;
        // Swaps the first character after the first dot to 'B' if it was 'A' and to 'A' otherwise,
        // so it always changes, and the test expects the signature refusal.
        if (change == "signature") code = code.Substring(0, dot) + (code[dot] == 'A' ? 'B' : 'A') + code.Substring(dot + 1);
        ServerLicense license; string error;
        Assert.False(Licensing.Verify(code, Keys.A[1], "mu-brasaren", "AB12", now, out license, out error));
        Assert.Equal(expected, error);
        // Every refusal is expected to leave the out licence null.
        Assert.Null(license);
    }

    [Fact]
    public void CheckRefusesMissingLicenceAndOneOfAnotherKey()
    {
        string root = Folder.Make();
        string main = Path.Combine(root, "main.exe");
        File.WriteAllText(main, "cliente");
        ServerLicense license; string error;
        // The folder holds no server.license yet, so Check gives the activation message.
        Assert.False(Licensing.Check(root, main, out license, out error));
        Assert.Equal("Ative a licença deste servidor para jogar.", error);

        var licence = Valid(Licensing.Now);
        licence.ClientSha256 = Licensing.Hash(main);
        // Keys.A is not the launcher's built-in key, so Check rejects this correctly formed
        // licence as invalid.
        File.WriteAllText(Path.Combine(root, "server.license"), Licensing.Sign(licence, Keys.A[0]));
        Assert.False(Licensing.Check(root, main, out license, out error));
        Assert.Equal("Licença inválida. Solicite um código ao responsável.", error);
    }
}
