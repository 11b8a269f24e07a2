// Stand-in for the update service: answers any request with the JSON that AutoUpdateResponse reads,
// its SHA-1 hash computed from the installer file at that moment, and serves that file at /download.
// Usage: UpdateServer <installer file> <port> <latest version> [forceDowngrade]
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace UpdateServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var installer = Path.GetFullPath(args[0]);
            var prefix = $"http://127.0.0.1:{args[1]}/";
            var forceDowngrade = args.Length > 3 && args[3] == "forceDowngrade";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Offering {0} as version {1} on {2}", installer, args[2], prefix);

            while (true)
            {
                var context = listener.GetContext();
                byte[] body;
                if (context.Request.Url.AbsolutePath.StartsWith("/download", StringComparison.Ordinal))
                {
                    body = File.ReadAllBytes(installer);
                }
                else
                {
                    string hash;
                    using (var sha1 = SHA1.Create())
                    using (var stream = File.OpenRead(installer))
                    {
                        hash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
                    }
                    body = Encoding.UTF8.GetBytes(
                        $"{{\"latestVersion\":\"{args[2]}\",\"forceDowngrade\":\"{forceDowngrade.ToString().ToLowerInvariant()}\"," +
                        $"\"downloadUrl\":\"{prefix}download/{Path.GetFileName(installer)}\",\"sha1Hash\":\"{hash}\"}}");
                    context.Response.ContentType = "application/json";
                }

                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                Console.WriteLine("200 {0}", context.Request.Url.PathAndQuery);
            }
        }
    }
}
