// Stand-in for the collection server, which can't be had here. It listens on the prefix given as
// its argument (for example http://127.0.0.1:5080/), decodes each POST body as the uploader's
// GiftBoxClientReportData, prints the report and answers 200; a body that does not decode gets 400.
namespace BIServer
{
    using System;
    using System.Net;
    using BusinessIntelligenceUploader;

    public static class Program
    {
        public static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            Serve(listener, Print);
        }

        /// <summary>
        /// Answers requests until the listener is stopped, handing each decoded report on.
        /// </summary>
        public static void Serve(HttpListener listener, Action<GiftBoxClientReportData> received)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                GiftBoxClientReportData report = null;
                try
                {
                    if (context.Request.HttpMethod == "POST")
                    {
                        report = ProtoBuf.Serializer.Deserialize<GiftBoxClientReportData>(context.Request.InputStream);
                    }
                }
                catch (Exception)
                {
                    report = null;
                }

                if (report != null)
                {
                    received(report);
                }
                context.Response.StatusCode = (report != null) ? 200 : 400;
                context.Response.Close();
            }
        }

        private static void Print(GiftBoxClientReportData report)
        {
            Console.WriteLine("Report {0}, serial count {1}", report.Track_ID, report.Track_Serial_Count);
            foreach (GiftBoxAccountEvents account in report.Client_AccountEvents)
            {
                Console.WriteLine("  Account {0}", account.BRIVERIA_CUS_ID);
                foreach (GiftBoxClientEvent item in account.Client_Events)
                {
                    Console.WriteLine("    subject {0}, catalog {1}, app id {2}, action {3}, page {4}, count {5}",
                        item.EventSubject, item.EventCatalog, item.EventAppID, item.EventAction, item.EventPage, item.EventCount);
                }
            }
        }
    }
}
