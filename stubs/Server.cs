// Stand-in for the remote servers (config service, preprod config service, downloads), reached as the HTTP proxy.
// Each CONNECT host:443 is answered, then TLS with the run's certificate, then one GET served from SITE/<host>/<path>:
// that file as it is, else SITE/<host>/<path>.json as the config service sends it (an unsigned JWT), else 404.
// Usage: mono Server.exe SITE PFX; prints "listening on PORT", then each request.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

class Server
{
    static string site;
    static X509Certificate2 certificate;

    static void Main(string[] args)
    {
        site = args[0];
        certificate = new X509Certificate2(args[1], "");
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Console.WriteLine("listening on " + ((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)).Start();
        }
    }

    static string ReadLine(Stream stream)
    {
        StringBuilder line = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) >= 0 && b != '\n')
        {
            if (b != '\r')
            {
                line.Append((char)b);
            }
        }
        return line.ToString();
    }

    // Reads a request's first line and skips its headers.
    static string ReadRequest(Stream stream)
    {
        string request = ReadLine(stream);
        while (ReadLine(stream) != "")
        {
        }
        return request;
    }

    static void Serve(TcpClient client)
    {
        try
        {
            using (client)
            {
                NetworkStream network = client.GetStream();
                string[] connect = ReadRequest(network).Split(' ');
                if (connect[0] != "CONNECT")
                {
                    Console.WriteLine("not a CONNECT: " + string.Join(" ", connect));
                    return;
                }
                string host = connect[1].Split(':')[0];
                byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                network.Write(established, 0, established.Length);
                using (SslStream ssl = new SslStream(network))
                {
                    ssl.AuthenticateAsServer(certificate);
                    string target = ReadRequest(ssl).Split(' ')[1];
                    Console.WriteLine("GET " + host + target);
                    string path = Path.Combine(site, host, Uri.UnescapeDataString(target.Split('?')[0].TrimStart('/')));
                    byte[] body = null;
                    string status = "200 OK";
                    if (File.Exists(path))
                    {
                        body = File.ReadAllBytes(path);
                    }
                    else if (File.Exists(path + ".json"))
                    {
                        body = Encoding.ASCII.GetBytes(Jwt(host, File.ReadAllText(path + ".json")));
                    }
                    else
                    {
                        status = "404 Not Found";
                        body = new byte[0];
                    }
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    ssl.Write(head, 0, head.Length);
                    ssl.Write(body, 0, body.Length);
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + e.Message);
        }
    }

    // The config service's answer: an unsigned JWT whose second claim holds the JSON text as a JSON string.
    static string Jwt(string host, string json)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        string payload = "{\"iss\":" + serializer.Serialize(host) + ",\"data\":" + serializer.Serialize(serializer.Serialize(json)) + "}";
        return Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(payload) + ".";
    }

    static string Base64Url(string text)
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
