// Stand-in for the photo server (set.php/, get.php/) and the image service (v1/imagesshow) that
// PhotoRepository talks to, which can't be had here. It keeps the photos in a folder.
// Start: PhotoServer.exe <port> <folder>; it listens on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Stubs {

    public static class PhotoServer {

        public static void Main(string[] args) {
            Start(int.Parse(args[0]), args[1]);
            Console.WriteLine($"Listening on http://127.0.0.1:{args[0]}/ over {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string folder) {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() => {
                while (listener.IsListening) {
                    HttpListenerContext context;
                    try {
                        context = listener.GetContext();
                    } catch {
                        return;
                    }
                    Answer(context, folder);
                }
            });
            return listener;
        }

        private static void Answer(HttpListenerContext context, string folder) {
            var route = context.Request.Url.AbsolutePath;
            var status = 200;
            byte[] answer;
            try {
                if (route == "/v1/imagesshow") {
                    var path = Path.Combine(folder, "images", context.Request.QueryString["file"]);
                    status = File.Exists(path) ? 200 : 404;
                    answer = status == 200 ? File.ReadAllBytes(path) : new byte[0];
                } else if (route == "/set.php/" || route == "/get.php/") {
                    var body = JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        new StreamReader(context.Request.InputStream).ReadToEnd());
                    var name = $"{body["dir"]}/{body["date"]}/{body["id"]}.jpg";
                    var path = Path.Combine(folder, name);
                    string text;
                    if (route == "/set.php/") {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, Convert.FromBase64String(body["photo"]));
                        text = $"Stored {name}";
                    } else {
                        text = File.Exists(path)
                            ? JsonConvert.SerializeObject(new Dictionary<string, byte[]> {{"photo", File.ReadAllBytes(path)}})
                            : "No such file";
                    }
                    answer = Encoding.UTF8.GetBytes(text);
                } else {
                    status = 404;
                    answer = new byte[0];
                }
            } catch (Exception e) {
                status = 500;
                answer = Encoding.UTF8.GetBytes(e.Message);
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
