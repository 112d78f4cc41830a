using System.IO;
using System.Net;
using System.Net.Sockets;

namespace ReportingPlus.Tests
{
    /// <summary>
    /// Documents and free ports for the tests.
    /// </summary>
    static class Docs
    {
        /// <summary>
        /// A report on inline data (Region, Product, Sales) with a Year parameter; extra goes inside
        /// the root element, source replaces the inline source.
        /// </summary>
        internal static string Write(string folder, string name, string vendor, string source = null, string parameters = "<Parameter Name=\"Year\" Value=\"2024\" />")
        {
            string path = Path.Combine(folder, name + ".i3egl");
            File.WriteAllText(path, "<Document Name=\"" + name + "\" Description=\"Test\" DocumentType=\"10\" Vendor=\"" + vendor + "\">\n" +
                "<Parameters>" + parameters + "</Parameters>\n" +
                "<Space Kind=\"Measure\" Name=\"Fruit\" Id=\"1\">\n" +
                (source ?? "<Source Type=\"1\" Connection=\"Region,0&#xA;Product,0&#xA;Sales,7\"><Data>North;Apples;120\nSouth;Pears;80\nNorth;Plums;5</Data></Source>\n") +
                "<Field Name=\"Region\" Type=\"0\" /><Field Name=\"Product\" Type=\"0\" /><Field Name=\"Sales\" Type=\"7\" />\n</Space>\n</Document>");
            return path;
        }

        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
