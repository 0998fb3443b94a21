/*
 * Stands in for the web servers the manager reaches: the update server (latestVersion.xml) and the
 * CRL server of the certificates. It serves the files of a folder over HTTP on 127.0.0.1, answering
 * GET by the request's path whatever the host, so the programs reach it through the http_proxy
 * setting without any change to their fixed addresses.
 *   WebServer.exe FOLDER [PORT]   (port 18080 by default)
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WebServer
{
    class WebServer
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Uso: WebServer.exe CARPETA [PUERTO]");
                return 2;
            }
            string folder = Path.GetFullPath(args[0]);
            TcpListener listener = new TcpListener(IPAddress.Loopback, args.Length > 1 ? int.Parse(args[1]) : 18080);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => serve(client, folder)) { IsBackground = true }.Start();
            }
        }

        static void serve(TcpClient client, string folder)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] request = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }

                // "GET http://host/path HTTP/1.1" through a proxy, "GET /path HTTP/1.1" directly.
                string path = request.Length > 1 ? request[1] : "/";
                Uri uri;
                if (Uri.TryCreate(path, UriKind.Absolute, out uri))
                    path = uri.AbsolutePath;
                string file = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/')));

                byte[] body;
                string status;
                if (request[0] == "GET" && file.StartsWith(folder) && File.Exists(file))
                {
                    body = File.ReadAllBytes(file);
                    status = "200 OK";
                }
                else
                {
                    body = Encoding.ASCII.GetBytes("No encontrado");
                    status = "404 Not Found";
                }
                Console.WriteLine(request[0] + " " + path + " " + status);
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}
