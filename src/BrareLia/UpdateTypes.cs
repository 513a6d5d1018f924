/*
 * Declares the update data shapes and an HTTPS transport that downloads update data. The manifest
 * lists each file by path, size and SHA-256, and the envelope pairs a payload with a signature. A
 * receipt records a sequence and version, and the journal keeps each file's previous and desired
 * hash with a backup. Fetch accepts only the manifest path or a content-addressed file name. It
 * requests it over TLS 1.2 with no redirects and no caching, and streams at most the given byte
 * count into the caller's stream.
 */
namespace BrareLia
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Cache;
    using System.Text.RegularExpressions;

    public sealed class Entry
    {
        public string path;
        public long size;
        public string sha256;
    }

    public sealed class Manifest
    {
        public int schema = 1;
        public string serverId = "mu-brasaren";
        public long sequence;
        public string version;
        public long issuedUtc;
        public Entry[] files;
    }

    public sealed class Envelope
    {
        public string payload;
        public string signature;
    }

    public sealed class Receipt
    {
        public long sequence;
        public string version;
    }

    public sealed class Undo
    {
        public string path;
        public bool existed;
        public string previousHash;
        public string desiredHash;
        public string backup;
    }

    public sealed class Journal
    {
        public string root;
        public Undo[] files;
    }

    public sealed class HttpsTransport : ITransport
    {
        public void Fetch(string relative, Stream output, long maximum)
        {
            // Both ends of the pattern are anchored and only uppercase hex is allowed. A lowercase
            // hash, an extra segment or any "../" is therefore rejected before a URL is built.
            if (relative != "stable/manifest.json" && !Regex.IsMatch(relative, @"^files/[A-F0-9]{64}\.bin$"))
                throw new Exception("Destino de download invalido.");
            // This sets a process-wide ServicePointManager value, so it also applies to every
            // later request the process makes.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(UpdateProfile.BaseUrl + relative);
            // With redirects off, a 3xx reply is not followed and then fails the status check,
            // because only 200 passes.
            request.AllowAutoRedirect = false;
            request.Timeout = 20000;
            request.ReadWriteTimeout = 30000;
            request.UserAgent = "MU-BRASAREN-Updater/1";
            request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new Exception("Servidor de updates indisponivel.");
                // ContentLength is -1 when the server sends no length, so this check passes in
                // that case and the limit rests on CopyLimited receiving maximum.
                if (response.ContentLength > maximum)
                    throw new Exception("Download maior que o permitido.");
                using (var source = response.GetResponseStream())
                    Core.CopyLimited(source, output, maximum);
            }
        }
    }
}
