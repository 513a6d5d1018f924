/*
 * Tests signing and verifying manifests, path validation, the download path filter and the byte
 * limit on copies. Core.Sign and Core.Verify must round-trip a listing and reject an envelope
 * whose payload was swapped. ValidatePath and Validate must refuse each unsafe listing with its
 * own message. HttpsTransport.Fetch must reject other paths before writing any byte, and
 * CopyLimited must enforce its maximum.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BrareLia;
using Xunit;

public class ManifestTests
{
    static Manifest Listing(params string[] paths)
    {
        // Every entry gets size 1 and a 64-character hash, so only the paths vary between cases.
        return new Manifest { sequence = 1, version = "1.0", issuedUtc = 1, files = paths.Select(p => new Entry { path = p, size = 1, sha256 = new string('A', 64) }).ToArray() };
    }

    [Fact]
    public void SignedManifestVerifiesAndAlteredPayloadIsRefused()
    {
        byte[] signed = Core.Sign(Listing("main.exe", "Data/a.bmd"), Keys.A[0]);
        Manifest back = Core.Verify(signed, Keys.A[1]);
        Assert.Equal(new[] { "main.exe", "Data/a.bmd" }, back.files.Select(f => f.path));

        var envelope = Core.Json.Deserialize<Envelope>(Encoding.UTF8.GetString(signed));
        // Keeps the original signature but base64-encodes a different listing as the payload, so
        // Verify must reject it.
        envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Core.Json.Serialize(Listing("main.exe", "Data/b.bmd"))));
        var error = Assert.Throws<Exception>(() => Core.Verify(Encoding.UTF8.GetBytes(Core.Json.Serialize(envelope)), Keys.A[1]));
        Assert.Equal("Assinatura do update invalida.", error.Message);
    }

    /// <summary>
    /// The duplicate case shows names compared without regard to case, and the last case shows that
    /// an entry which is also a parent folder of another entry is refused.
    /// </summary>
    [Theory]
    [InlineData("Nome de arquivo de update invalido.", "../x")]
    [InlineData("Nome de arquivo de update invalido.", "Data//x")]
    [InlineData("Nome de arquivo de update invalido.", "Data/nul.txt")]
    [InlineData("Arquivo da raiz nao pode ser atualizado: x.txt", "x.txt")]
    [InlineData("Pasta nao permitida: Other", "Other/x")]
    [InlineData("Arquivo privado, temporario ou backup nao permitido.", "Data/.private/x")]
    [InlineData("Arquivo privado, temporario ou backup nao permitido.", "assets/a.log")]
    [InlineData("Arquivo duplicado ou invalido.", "Data/a.bmd", "data/A.BMD")]
    [InlineData("Um arquivo do update ocupa o caminho de uma pasta.", "Data/a", "Data/a/b.bmd")]
    public void ValidateRefusesUnsafeListings(string expected, params string[] paths)
    {
        // ValidatePath only sees one path, so it is checked only for single-path cases; the
        // duplicate and folder cases need Validate over the whole listing.
        if (paths.Length == 1) Assert.Equal(expected, Assert.Throws<Exception>(() => Core.ValidatePath(paths[0])).Message);
        Assert.Equal(expected, Assert.Throws<Exception>(() => Core.Validate(Listing(paths))).Message);
    }

    /// <summary>
    /// Each path fails the anchored pattern through a dot segment, lowercase hex or an extra
    /// segment after .bin, and the throw comes before any request is made.
    /// </summary>
    [Theory]
    [InlineData("stable/../manifest.json")]
    [InlineData("files/aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.bin")]
    [InlineData("files/AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA.bin/x")]
    public void FetchRefusesOtherPathsBeforeAnyRequest(string relative)
    {
        var output = new MemoryStream();
        Assert.Equal("Destino de download invalido.", Assert.Throws<Exception>(() => new HttpsTransport().Fetch(relative, output, 100)).Message);
        Assert.Equal(0, output.Length);
    }

    [Fact]
    public void CopyLimitedStopsAtTheMaximum()
    {
        var output = new MemoryStream();
        // With 300 bytes and a limit of 100, the copy throws and the test expects the output to be
        // left empty.
        Assert.Throws<Exception>(() => Core.CopyLimited(new MemoryStream(new byte[300]), output, 100));
        Assert.Equal(0, output.Length);
        // Exactly 100 bytes is accepted, so the limit is inclusive.
        Core.CopyLimited(new MemoryStream(new byte[100]), output, 100);
        Assert.Equal(100, output.Length);
    }
}
