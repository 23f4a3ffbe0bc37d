// Stand-in for the licensing server, which can't be had: it never issues a license. Every POST to
// Request.ashx is refused with 403 and an X-LicMessage header that tells what the request carried.
// Start: mono LicensingServer.exe http://127.0.0.1:PORT/
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace LicensingServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on {0}", args[0]);
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath.EndsWith("/Request.ashx", StringComparison.OrdinalIgnoreCase))
                {
                    long bodyLength;
                    using (var body = new MemoryStream())
                    {
                        request.InputStream.CopyTo(body);
                        bodyLength = body.Length;
                    }
                    var query = request.QueryString;
                    var message = "Refused: " + string.Join("; ", query.AllKeys.Select(key => key + "=" + query[key])) + "; body " + bodyLength + " bytes";
                    Console.WriteLine(message);
                    response.StatusCode = 403;
                    response.Headers["X-LicMessage"] = message;
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}
