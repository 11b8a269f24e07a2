// Stand-in for the signature service. It serves, from a folder of user-at-domain/ folders and root
// files (default.*, config.xml), a zip made on request: the whole folder for any path, only one
// user's folder (with the root config.xml) for a path ending in that user's address, 404 when the
// user has no folder. "?lastModified=yyyy-MM-dd HH:mm:ss" (UTC) keeps only files changed after it;
// every zip holds timestamp.txt with the server's UTC time.
// Usage: SignatureServer <folder> <http port> [<https port> <certificate .pfx>]
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace SignatureServer
{
    internal static class Program
    {
        private static string root;

        private static void Main(string[] args)
        {
            root = Path.GetFullPath(args[0]);
            var certificate = args.Length > 3 ? new X509Certificate2(args[3], string.Empty) : null;
            if (certificate != null)
            {
                new Thread(() => Listen(int.Parse(args[2]), certificate)) { IsBackground = true }.Start();
            }
            Listen(int.Parse(args[1]), null);
        }

        private static void Listen(int port, X509Certificate2 certificate)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Serving {0} on {1}://127.0.0.1:{2}/", root, certificate == null ? "http" : "https", port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client, certificate));
            }
        }

        private static void Serve(TcpClient client, X509Certificate2 certificate)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    if (certificate != null)
                    {
                        var sslStream = new SslStream(stream);
                        sslStream.AuthenticateAsServer(certificate);
                        stream = sslStream;
                    }

                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var target = reader.ReadLine()?.Split(' ')[1] ?? "/";
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }

                    var status = "200 OK";
                    var body = Zip(target);
                    if (body == null)
                    {
                        status = "404 Not Found";
                        body = Encoding.ASCII.GetBytes("No signature is set up for this address.");
                    }

                    var header = $"HTTP/1.1 {status}\r\nContent-Type: application/zip\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(header), 0, header.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                    Console.WriteLine("{0} {1}", status, target);
                }
            }
            catch (Exception exception) when (exception is IOException || exception is SocketException)
            {
                Console.WriteLine("Request failed: " + exception.Message);
            }
        }

        private static byte[] Zip(string target)
        {
            var query = target.Contains('?') ? target.Substring(target.IndexOf('?') + 1) : string.Empty;
            var path = Uri.UnescapeDataString(target.Split('?')[0].TrimEnd('/'));
            var address = path.Substring(path.LastIndexOf('/') + 1);

            var lastModified = DateTime.MinValue;
            foreach (var pair in query.Split('&').Where(p => p.StartsWith("lastModified=", StringComparison.Ordinal)))
            {
                lastModified = DateTime.ParseExact(Uri.UnescapeDataString(pair.Substring(13)), "yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            }

            string[] files;
            if (address.Contains('@'))
            {
                var userFolder = Path.Combine(root, address.Replace("@", "-at-"));
                if (!Directory.Exists(userFolder))
                {
                    return null;
                }
                files = Directory.GetFiles(userFolder, "*", SearchOption.AllDirectories)
                    .Concat(Directory.GetFiles(root, "config.xml")).ToArray();
            }
            else
            {
                files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            }

            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            using (var memoryStream = new MemoryStream())
            {
                using (var zip = new ZipArchive(memoryStream, ZipArchiveMode.Create))
                {
                    // Times are compared to the second, as timestamp.txt holds them: changed after means a later second.
                    foreach (var file in files.Where(f => File.GetLastWriteTimeUtc(f) >= lastModified.AddSeconds(1)))
                    {
                        zip.CreateEntryFromFile(file, file.Substring(root.Length + 1).Replace(Path.DirectorySeparatorChar, '/'));
                    }

                    using (var writer = new StreamWriter(zip.CreateEntry("timestamp.txt").Open()))
                    {
                        writer.Write(timestamp);
                    }
                }
                return memoryStream.ToArray();
            }
        }
    }
}
