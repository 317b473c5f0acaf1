// Stand-in for the update server, which cannot be had here. Run as
// `mono UpdateServer.exe <releases folder> <prefix>` with a loopback prefix such as
// http://127.0.0.1:8080/. `GET /<route>`, where <releases>/<route>/ holds version folders, answers
// the newest version, the url of the one file in its folder and that file's MD5; `GET` of that
// url sends the file; anything else is 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace UpdateServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono UpdateServer.exe <releases folder> <prefix>");
                return 2;
            }

            var releases = Path.GetFullPath(args[0]);
            var prefix = args[1].EndsWith("/") ? args[1] : args[1] + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Serving {releases} at {prefix}");

            while (true)
            {
                var context = listener.GetContext();
                using (var response = context.Response)
                {
                    // Mono's listener can drop a kept-alive connection that the client then reuses.
                    response.KeepAlive = false;
                    var route = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/');
                    var path = Path.GetFullPath(Path.Combine(releases, route));
                    Console.WriteLine($"{context.Request.HttpMethod} /{route}");
                    if (context.Request.HttpMethod != "GET" || !path.StartsWith(releases))
                    {
                        response.StatusCode = 404;
                    }
                    else if (File.Exists(path))
                    {
                        Send(response, File.ReadAllBytes(path), "application/octet-stream");
                    }
                    else if (Directory.Exists(path) && Newest(path) is string file)
                    {
                        var version = Path.GetFileName(Path.GetDirectoryName(file));
                        var answer = new
                        {
                            version,
                            url = $"{prefix}{route}/{version}/{Uri.EscapeDataString(Path.GetFileName(file))}",
                            checksum = Md5(file)
                        };
                        Send(response, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)), "application/json");
                    }
                    else
                    {
                        response.StatusCode = 404;
                    }
                }
            }
        }

        /// <summary>
        /// The one file in the folder of the newest version, or null.
        /// </summary>
        private static string Newest(string route)
        {
            var newest = Directory.GetDirectories(route)
                .Where(folder => Version.TryParse(Path.GetFileName(folder), out _))
                .OrderByDescending(folder => Version.Parse(Path.GetFileName(folder)))
                .FirstOrDefault();
            var files = newest == null ? new string[0] : Directory.GetFiles(newest);
            return files.Length == 1 ? files[0] : null;
        }

        private static string Md5(string file)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(file))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        private static void Send(HttpListenerResponse response, byte[] body, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
