// Stand-in for the upgrade web server, which sells feature upgrades: a billing service, so it is a
// plain stand-in that answers unpaid. It takes the XML documents that FeaturePricing posts and
// answers Response/Status/Code and Message, with Pricing, UpgradeHex and Balance where asked. An
// account is paid, and an upgrade code has credit, only where a test's own call says so.
// It listens on 127.0.0.1 only: UpgradeServer.exe PORT [prices.xml].
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace UpgradeServer
{
    public class Server
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly XmlDocument prices = new XmlDocument();
        private readonly HashSet<string> paidAccounts = new HashSet<string>();
        private readonly Dictionary<string, decimal> credit = new Dictionary<string, decimal>();

        /// <summary>
        /// Upgrade packets issued, by retry code and by their own hex.
        /// </summary>
        private readonly Dictionary<string, string> issued = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Server(string pricesFile, int port)
        {
            prices.Load(pricesFile);
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
        }

        public string Url { get; private set; }

        public void MarkPaid(string account)
        {
            paidAccounts.Add(account);
        }

        public void GiveCredit(string upgradeCode, decimal amount)
        {
            credit[upgradeCode] = amount;
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;     // stopped
                    }
                    XmlDocument doc = new XmlDocument();
                    using (StreamReader r = new StreamReader(ctx.Request.InputStream))
                        doc.LoadXml(r.ReadToEnd());
                    byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?>\r\n<Response>" + Answer(doc.DocumentElement.ChildNodes.OfType<XmlElement>().First()) + "</Response>");
                    ctx.Response.ContentType = "text/xml";
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private static string Status(int code, string message)
        {
            return "<Status><Code>" + code + "</Code><Message>" + message + "</Message></Status>";
        }

        private static string Text(XmlElement request, string name)
        {
            XmlNode n = request.SelectSingleNode(name);
            return n == null ? "" : n.InnerText.Trim();
        }

        private string Answer(XmlElement request)
        {
            switch (request.Name)
            {
                case "RequestPriceList":
                    return Status(0, "OK") + "<Pricing>" + prices.DocumentElement.OuterXml + "</Pricing>";
                case "RequestUpgrade":
                    return Status(1, "Quote submitted");
                case "RequestInstantUpgrade":
                    if (!paidAccounts.Contains(Text(request, "Account")))
                        return Status(101, "No payment has been received for this account.");
                    return Upgrade(request);
                case "RequestInstantUpgradeByUpgradeCode":
                    decimal have;
                    string code = Text(request, "UpgradeCode");
                    decimal quote = decimal.Parse(Text(request, "Quote"));
                    credit.TryGetValue(code, out have);
                    if (quote > have)
                        return Status(211, "Not enough credit on this upgrade code.");
                    credit[code] = have - quote;
                    return Upgrade(request) + "<Balance>" + (have - quote) + "</Balance>";
                case "RequestCode":
                    string hex;
                    if (issued.TryGetValue(Text(request, "Code"), out hex))
                        return Status(0, "OK") + "<UpgradeHex>" + hex + "</UpgradeHex>";
                    return Status(2, "Unknown code, or the order has not been processed yet.");
            }
            return Status(100, "Unknown request " + request.Name);
        }

        /// <summary>
        /// The upgrade packet is the Get Info packet with the requested feature bytes in its info
        /// block, remembered under its retry code (model X4, revision X2, serial X4).
        /// </summary>
        private string Upgrade(XmlElement request)
        {
            string info = Text(request, "GetInfoFile");
            byte[] p = Enumerable.Range(0, info.Length / 2).Select(i => Convert.ToByte(info.Substring(i * 2, 2), 16)).ToArray();
            for (int i = 0; i < 3; i++)
                p[56 + i] = byte.Parse(Text(request, "UpgradeTo/Feature" + (i + 1)));
            string hex = string.Concat(p.Select(b => b.ToString("x2")));
            issued[string.Format("{0:X4}{1:X2}{2:X4}", p[49] | p[50] << 8, p[51], p[54] | p[55] << 8)] = hex;
            issued[hex] = hex;
            return Status(0, "OK") + "<UpgradeHex>" + hex + "</UpgradeHex>";
        }

        static void Main(string[] args)
        {
            Server s = new Server(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "prices.xml"), int.Parse(args[0]));
            s.Start();
            Console.WriteLine("Upgrade server stand-in at " + s.Url);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
