// Stand-in for the update web service (DataAccessingServices.asmx, CheckBIZDocsJavaSignUpdate). Arguments: see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace UpdateServer
{
    static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/", Tempuri = "http://tempuri.org/";

        static XElement List(string name, IEnumerable<string> values)
        {
            return new XElement(Tempuri + name, values.Select(value => new XElement(Tempuri + "string", value)));
        }

        static void Main(string[] args)
        {
            string prefix = args[0], folder = args[1], version = args[2], saveFolder = args[3];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                string file = Path.Combine(folder, Path.GetFileName(path));
                byte[] body = new byte[0];

                if (context.Request.HttpMethod == "POST" && path.EndsWith("DataAccessingServices.asmx", StringComparison.OrdinalIgnoreCase))
                {
                    XElement request = XDocument.Load(context.Request.InputStream).Descendants(Tempuri + "CheckBIZDocsJavaSignUpdate").First();
                    Console.WriteLine(request.Element(Tempuri + "machineName").Value + " " + request.Element(Tempuri + "minOsVersion").Value);

                    string[] names = Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();
                    XElement response = new XElement(Tempuri + "CheckBIZDocsJavaSignUpdateResponse",
                        new XElement(Tempuri + "CheckBIZDocsJavaSignUpdateResult", true),
                        List("fileNames", names),
                        List("servicePaths", names.Select(name => prefix)),
                        List("updateNames", names),
                        List("savePaths", names.Select(name => saveFolder)),
                        new XElement(Tempuri + "version", version),
                        new XElement(Tempuri + "anyOldFileExists", false));
                    body = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XElement(Soap + "Body", response)).ToString());
                    context.Response.ContentType = "text/xml";
                }
                else if (context.Request.HttpMethod == "GET" && File.Exists(file))
                    body = File.ReadAllBytes(file);
                else
                    context.Response.StatusCode = 404;

                context.Response.Close(body, true);
            }
        }
    }
}
