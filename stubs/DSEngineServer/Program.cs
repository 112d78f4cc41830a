// Stand-in for the maker's data space engine SOAP service (a server that cannot be had), for local
// runs and tests of reporting plus. It answers the three SOAP 1.1 document/literal operations of
// the generated ReportingPlus.DSEngine.DSEngine proxy on 127.0.0.1: GetDataSpace computes the
// posted document's data space with the InForum stand-in; GetAdditions and PutAdditions keep the
// users' additions as files in a folder.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using InForum.DataEngine;
using InForum.Document.Template.ExternalFormatedDocument;

namespace DSEngineServer
{
    internal static class Program
    {
        private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
        private const string ServiceNs = "http://vendor.example/InForum/DataSpaceEngine/";

        private static string additionsFolder;
        private static readonly object additionsLock = new object();

        private static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: mono DSEngineServer.exe <port> <additionsFolder>");
                return 2;
            }
            additionsFolder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(additionsFolder);
            string prefix = "http://127.0.0.1:" + port + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("cannot listen on " + prefix + ": " + e.Message);
                return 1;
            }
            Console.WriteLine("listening on " + prefix);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(context); });
            }
        }

        /// <summary>Answers one request: the operation's response, or a SOAP fault with HTTP 500.</summary>
        private static void Serve(HttpListenerContext context)
        {
            string operation = null;
            try
            {
                if (context.Request.HttpMethod != "POST")
                    throw new InvalidOperationException("Only SOAP 1.1 POST requests are served.");
                XmlDocument request = new XmlDocument { XmlResolver = null };
                using (Stream body = context.Request.InputStream)
                    request.Load(body);
                XmlElement call = FirstElement(FirstChild(request.DocumentElement, "Body", SoapNs));
                if (request.DocumentElement.LocalName != "Envelope" || request.DocumentElement.NamespaceURI != SoapNs || call == null)
                    throw new InvalidOperationException("The request is not a SOAP 1.1 envelope with a body.");
                operation = call.LocalName;
                string action = (context.Request.Headers["SOAPAction"] ?? string.Empty).Trim().Trim('"');
                if (call.NamespaceURI != ServiceNs || (action.Length > 0 && action != ServiceNs + operation))
                    throw new InvalidOperationException("Unknown operation " + call.NamespaceURI + operation + (action.Length > 0 ? " (SOAPAction " + action + ")" : string.Empty) + ".");
                string result;
                switch (operation)
                {
                    case "GetDataSpace":
                        result = Convert.ToBase64String(GetDataSpace(Bytes(call, "content")));
                        break;
                    case "GetAdditions":
                        result = Convert.ToBase64String(GetAdditions(Text(call, "documentToken"), Text(call, "userToken")));
                        break;
                    case "PutAdditions":
                        result = PutAdditions(Text(call, "documentToken"), Text(call, "userToken"), Bytes(call, "content")).ToString();
                        break;
                    default:
                        throw new InvalidOperationException("Unknown operation " + operation + ".");
                }
                Answer(context, 200, operation + "Response", operation + "Result", result);
                Console.Error.WriteLine(operation + ": ok");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine((operation ?? "request") + ": " + e.Message);
                try
                {
                    Answer(context, 500, null, null, e.Message);
                }
                catch (Exception)
                {
                    // The client has gone; nothing more to tell it.
                }
            }
        }

        /// <summary>The posted document's data space, computed from its own sources.</summary>
        private static byte[] GetDataSpace(byte[] content)
        {
            if (content == null || content.Length == 0)
                throw new ArgumentException("No document was sent.");
            ExternalFormatedDocument document = new ExternalFormatedDocument(new MemoryStream(content));
            DataSpace data = document.GetDataSpace();
            MemoryStream ms = new MemoryStream();
            data.Serialize(ms);
            return ms.ToArray();
        }

        private static byte[] GetAdditions(string documentToken, string userToken)
        {
            string path = AdditionsPath(documentToken, userToken);
            lock (additionsLock)
                return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }

        private static int PutAdditions(string documentToken, string userToken, byte[] content)
        {
            string path = AdditionsPath(documentToken, userToken);
            lock (additionsLock)
            {
                File.WriteAllBytes(path + ".tmp", content ?? new byte[0]);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            return 0;
        }

        /// <summary>
        /// The file of a token pair: both tokens as UTF-8 hex, or a SHA-256 of them when that name
        /// would be too long for a file system.
        /// </summary>
        private static string AdditionsPath(string documentToken, string userToken)
        {
            string name = "x" + Hex(Encoding.UTF8.GetBytes(documentToken)) + "_x" + Hex(Encoding.UTF8.GetBytes(userToken));
            if (name.Length > 180)
                using (SHA256 sha = SHA256.Create())
                    name = "h" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(documentToken + "\0" + userToken)));
            return Path.Combine(additionsFolder, name + ".additions");
        }

        private static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        private static XmlElement FirstChild(XmlElement parent, string localName, string ns)
        {
            for (XmlNode node = parent != null ? parent.FirstChild : null; node != null; node = node.NextSibling)
                if (node is XmlElement && node.LocalName == localName && node.NamespaceURI == ns)
                    return (XmlElement)node;
            return null;
        }

        private static XmlElement FirstElement(XmlElement parent)
        {
            for (XmlNode node = parent != null ? parent.FirstChild : null; node != null; node = node.NextSibling)
                if (node is XmlElement)
                    return (XmlElement)node;
            return null;
        }

        /// <summary>A string parameter; an omitted one (a null string) is empty.</summary>
        private static string Text(XmlElement call, string name)
        {
            XmlElement e = FirstChild(call, name, ServiceNs);
            return e != null ? e.InnerText : string.Empty;
        }

        private static byte[] Bytes(XmlElement call, string name)
        {
            XmlElement e = FirstChild(call, name, ServiceNs);
            return e != null ? Convert.FromBase64String(e.InnerText.Trim()) : null;
        }

        /// <summary>
        /// Writes a SOAP 1.1 response envelope: the wrapped result, or (without a response element)
        /// a soap:Server fault whose faultstring is the text.
        /// </summary>
        private static void Answer(HttpListenerContext context, int status, string response, string result, string text)
        {
            MemoryStream ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartDocument();
                w.WriteStartElement("soap", "Envelope", SoapNs);
                w.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
                w.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
                w.WriteStartElement("Body", SoapNs);
                if (response != null)
                {
                    w.WriteStartElement(response, ServiceNs);
                    w.WriteElementString(result, ServiceNs, text);
                    w.WriteEndElement();
                }
                else
                {
                    w.WriteStartElement("Fault", SoapNs);
                    w.WriteElementString("faultcode", "soap:Server");
                    StringBuilder message = new StringBuilder();
                    foreach (char c in text ?? string.Empty)
                        message.Append(XmlConvert.IsXmlChar(c) || char.IsSurrogate(c) ? c : '?');
                    w.WriteElementString("faultstring", message.ToString());
                    w.WriteElementString("detail", string.Empty);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndDocument();
            }
            byte[] bytes = ms.ToArray();
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
