// Stand-in for the licence server, which can't be had: it answers every request with a refusal.
// Syntax: LicenseServer [prefix], by default http://127.0.0.1:8087/ (the License/Server setting).
using System;
using System.Net;
using System.Text;

namespace LicenseServer
{
    class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:8087/");
            listener.Start();
            Console.WriteLine("Licence stand-in listening on " + String.Join(" ", listener.Prefixes));
            byte[] refusal = Encoding.UTF8.GetBytes("<License><Paid>false</Paid><Status>Licence refused</Status></License>");
            while (true)
            {
                HttpListenerResponse response = listener.GetContext().Response;
                response.ContentType = "text/xml";
                response.OutputStream.Write(refusal, 0, refusal.Length);
                response.Close();
            }
        }
    }
}
