/*
 * Checks a server licence, a code in the form base64(JSON payload) "." base64(RSA SHA-256
 * signature). Check reads server.license from the client folder, hashes the client executable and
 * calls Verify with the embedded public key and server id. Verify first checks the signature over
 * the raw payload bytes. It then checks the fields in order: format, server id, issue time, expiry
 * and client hash. Each failure sets its own message. Sign builds the same format from a private
 * key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

public sealed class ServerLicense
{
    public int Version { get; set; }
    public string ServerId { get; set; }
    public string ServerName { get; set; }
    public string ClientSha256 { get; set; }
    public string LicenseId { get; set; }
    public long IssuedUtc { get; set; }
    public long ExpiresUtc { get; set; }
}

public static class Licensing
{
    public static RSACryptoServiceProvider Rsa()
    {
        // PersistKeyInCsp = false keeps an imported key from being stored in the key container
        // after disposal.
        return new RSACryptoServiceProvider(2048, new CspParameters(24)) { PersistKeyInCsp = false };
    }

    /// <summary>
    /// UTC ticks are 100 ns units, the same unit Verify expects for IssuedUtc and ExpiresUtc.
    /// </summary>
    public static long Now { get { return DateTime.UtcNow.Ticks; } }

    public static string Hash(string path)
    {
        using (FileStream file = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
        {
            // This gives 64 uppercase hex characters with no dashes; Verify compares the hash
            // case-insensitively.
            return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
        }
    }

    public static string Sign(ServerLicense license, string privateKey)
    {
        byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(license));
        using (RSACryptoServiceProvider rsa = Rsa())
        {
            rsa.FromXmlString(privateKey);
            // Base64 never contains '.', so Verify's split always finds exactly two pieces for a
            // code made here.
            return Convert.ToBase64String(payload) + "." + Convert.ToBase64String(rsa.SignData(payload, "SHA256"));
        }
    }

    public static bool Verify(string code, string publicKey, string serverId, string clientHash, long now, out ServerLicense license, out string error)
    {
        license = null;
        error = "Licença inválida. Solicite um código ao responsável.";
        try
        {
            // The size cap runs before any decoding, which bounds the work done on oversized
            // input.
            if (string.IsNullOrWhiteSpace(code) || code.Length > 16 * 1024) return false;
            string[] pieces = code.Trim().Split('.');
            if (pieces.Length != 2) return false;
            // Bad base64 throws; the catch below turns that into false with the generic message.
            byte[] payload = Convert.FromBase64String(pieces[0]);
            byte[] signature = Convert.FromBase64String(pieces[1]);
            using (RSACryptoServiceProvider rsa = Rsa())
            {
                rsa.FromXmlString(publicKey);
                // The signature is checked before parsing, so field checks only ever see signed
                // content.
                if (!rsa.VerifyData(payload, "SHA256", signature)) return false;
            }

            ServerLicense parsed = new JavaScriptSerializer().Deserialize<ServerLicense>(Encoding.UTF8.GetString(payload));
            Guid ignored;
            // These format failures keep the generic message set at the top.
            if (parsed == null || parsed.Version != 1 || !Guid.TryParse(parsed.LicenseId, out ignored) ||
                string.IsNullOrWhiteSpace(parsed.ServerName) || parsed.ServerName.Length > 100) return false;
            if (!string.Equals(parsed.ServerId, serverId, StringComparison.Ordinal))
            {
                error = "Licença emitida para outro servidor.";
                return false;
            }
            // 3000000000 ticks is 300 seconds of allowed clock skew. For example, with now = T, an
            // IssuedUtc of T + 2000000000 passes, while T + 4000000000 fails.
            if (parsed.IssuedUtc <= 0L || parsed.IssuedUtc > now + 3000000000L)
            {
                error = "Data do computador anterior à emissão da licença.";
                return false;
            }
            // An ExpiresUtc of 0 means no expiry. Any other value must be later than IssuedUtc and
            // later than now. For example, issued 100 and expiring 100 is rejected.
            if (parsed.ExpiresUtc < 0 || (parsed.ExpiresUtc != 0L && (parsed.ExpiresUtc <= parsed.IssuedUtc || now >= parsed.ExpiresUtc)))
            {
                error = "Licença vencida ou com validade inválida.";
                return false;
            }
            if (!string.Equals(parsed.ClientSha256, clientHash, StringComparison.OrdinalIgnoreCase))
            {
                error = "O cliente difere da versão autorizada. Solicite uma licença atualizada.";
                return false;
            }
            license = parsed;
            error = null;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// A missing executable makes Hash throw, which is reported through the catch message rather
    /// than the licence message.
    /// </summary>
    public static bool Check(string directory, string main, out ServerLicense license, out string error)
    {
        license = null;
        error = "Ative a licença deste servidor para jogar.";
        try
        {
            string path = Path.Combine(directory, "server.license");
            if (!File.Exists(path)) return false;
            // The file size is checked before reading, matching Verify's 16 KiB code limit.
            if (new FileInfo(path).Length > 16 * 1024) return false;
            return Verify(File.ReadAllText(path), LicenseProfile.PublicKey, LicenseProfile.ServerId, Hash(main), Now, out license, out error);
        }
        catch
        {
            error = "Não foi possível verificar a licença e os arquivos do cliente.";
            return false;
        }
    }
}
