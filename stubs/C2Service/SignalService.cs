// Stand-in of the remote signal service that the add-on sends its trade signals to; that server
// can't be had here. It listens on 127.0.0.1 and keeps real state: API keys, the systems each key
// owns and the signals submitted to each system. The add-on's own requests reach it unchanged:
// a prefix registered for the service's address hands back a request for the same path and query
// on this loopback port. It is a licence server too, and as such it always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace C2Service
{
    public class ServiceSignal
    {
        public string msID = "";
        public string msAction = "";
        public int mnQuantity;
        public string msSymbol = "";
        public string msTypeOfSymbol = "";
        public string msDuration = "";
        public DateTime mPostedTime;
        public string msStatus = "";
    }

    public class ServiceTrade
    {
        public string msSymbol = "";
        public string msSide = "";
        public int mnOpened;
        public int mnClosed;
    }

    public class ServiceSystem
    {
        public string msID = "";
        public string msName = "";
        public string msAPIKey = "";
        public List<ServiceSignal> mSignals = new List<ServiceSignal>();
    }

    public class SignalService : IWebRequestCreate, IDisposable
    {
        private const string msServiceAddress = "https://www.collective2.com/world/";
        private static SignalService msCurrent;
        private static bool mbPrefixRegistered;

        private readonly HttpListener mListener = new HttpListener();
        private readonly JavaScriptSerializer mSerializer = new JavaScriptSerializer();
        private readonly List<string> msAPIKeys = new List<string>();
        private readonly List<ServiceSystem> mSystems = new List<ServiceSystem>();
        private int mnPort;
        private int mnLastSignalID = 1000;

        /// <summary>
        /// Starts a service with no keys on a free loopback port; the add-on's requests go to the
        /// service started last.
        /// </summary>
        public static SignalService start()
        {
            SignalService service = new SignalService();
            TcpListener portFinder = new TcpListener(IPAddress.Loopback, 0);
            portFinder.Start();
            service.mnPort = ((IPEndPoint)portFinder.LocalEndpoint).Port;
            portFinder.Stop();
            service.mListener.Prefixes.Add("http://127.0.0.1:" + service.mnPort + "/");
            service.mListener.Start();
            new Thread(service.listen) { IsBackground = true }.Start();

            msCurrent = service;
            if (!mbPrefixRegistered)
                mbPrefixRegistered = WebRequest.RegisterPrefix(msServiceAddress, service);
            return service;
        }

        public WebRequest Create(Uri uri)
        {
            return WebRequest.CreateDefault(new Uri("http://127.0.0.1:" + msCurrent.mnPort + uri.PathAndQuery));
        }

        public void Dispose()
        {
            mListener.Close();
        }

        public void addAPIKey(string sAPIKey)
        {
            lock (mSystems)
                msAPIKeys.Add(sAPIKey);
        }

        public void addSystem(string sAPIKey, string sID, string sName)
        {
            lock (mSystems)
            {
                if (!msAPIKeys.Contains(sAPIKey))
                    msAPIKeys.Add(sAPIKey);
                mSystems.Add(new ServiceSystem { msAPIKey = sAPIKey, msID = sID, msName = sName });
            }
        }

        public List<ServiceSignal> getSignals(string sSystemID)
        {
            lock (mSystems)
                return mSystems.First(s => s.msID == sSystemID).mSignals.ToList();
        }

        /// <summary>
        /// Records a market signal and fills it at once. Answers the new signal id, or null with
        /// the reason when the key, the system or the action is not known.
        /// </summary>
        public string submitSignal(string sAPIKey, string sSystemID, string sAction, int nQuantity, string sSymbol, string sTypeOfSymbol, string sDuration, out string sError)
        {
            lock (mSystems)
            {
                ServiceSystem system = findSystem(sAPIKey, sSystemID, out sError);
                if (system == null)
                    return null;
                if (!new[] { "BTO", "STO", "BTC", "STC" }.Contains(sAction))
                {
                    sError = "The signal has no valid action";
                    return null;
                }
                ServiceSignal signal = new ServiceSignal
                {
                    msID = (++mnLastSignalID).ToString(), msAction = sAction, mnQuantity = nQuantity, msSymbol = sSymbol,
                    msTypeOfSymbol = sTypeOfSymbol, msDuration = sDuration, mPostedTime = easternNow(), msStatus = "traded"
                };
                system.mSignals.Add(signal);
                return signal.msID;
            }
        }

        private ServiceSystem findSystem(string sAPIKey, string sSystemID, out string sError)
        {
            sError = null;
            if (!msAPIKeys.Contains(sAPIKey))
            {
                sError = "invalid password: unknown API key";
                return null;
            }
            ServiceSystem system = mSystems.FirstOrDefault(s => s.msAPIKey == sAPIKey && s.msID == sSystemID);
            if (system == null)
                sError = "Unknown system id " + sSystemID + " for this API key";
            return system;
        }

        private static DateTime easternNow()
        {
            return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Eastern Standard Time");
        }

        private void listen()
        {
            while (mListener.IsListening)
            {
                try
                {
                    HttpListenerContext context = mListener.GetContext();
                    string sAnswer;
                    try
                    {
                        lock (mSystems)
                            sAnswer = answer(context.Request);
                    }
                    catch (Exception ex)
                    {
                        sAnswer = error("Service error", ex.Message);
                    }
                    byte[] data = Encoding.UTF8.GetBytes(sAnswer);
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The service was stopped, or the caller went away.
                }
            }
        }

        private string answer(HttpListenerRequest request)
        {
            Dictionary<string, object> body = new Dictionary<string, object>();
            if (request.HttpMethod == "POST")
                using (StreamReader reader = new StreamReader(request.InputStream))
                    body = mSerializer.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            // A POST carries its parameters in the body, a GET in the query.
            Func<string, string> parameter = sName => body.ContainsKey(sName) ? body[sName] as string : request.QueryString[sName];
            string sAPIKey = parameter("apikey");
            string sSystemID = parameter("systemid");
            string sError;
            ServiceSystem system = findSystem(sAPIKey, sSystemID, out sError);

            switch (request.Url.Segments.Last())
            {
                case "getLicenseStatus":
                    return toJson(new JsonObject("ok", "0", "errorcode", "no licence for this product", "licenseCurrentlyValid", "0",
                        "freeSecondsRemaining", "0", "licenseValidUntil", "", "autoLaunchURL", ""));
                case "listAllSystems":
                    if (!msAPIKeys.Contains(sAPIKey))
                        return error("Login failed", "invalid password");
                    List<object> systems = mSystems.Where(s => s.msAPIKey == sAPIKey)
                        .Select(s => (object)new JsonObject("system_id", s.msID, "systemName", s.msName, "signals", s.mSignals.Count)).ToList();
                    if (systems.Count == 0)
                        return error("Login failed", "No systems owned by this API key");
                    return toJson(new JsonObject("ok", "1", "response", systems));
                case "submitSignal":
                    Dictionary<string, object> signal = body["signal"] as Dictionary<string, object>;
                    string sSignalID = submitSignal(sAPIKey, sSystemID, signal.ContainsKey("action") ? signal["action"] as string : null,
                        Convert.ToInt32(signal["quant"]), signal["symbol"] as string, signal["typeofsymbol"] as string, signal["duration"] as string, out sError);
                    if (sSignalID == null)
                        return error("Signal refused. ", sError);
                    return toJson(new JsonObject("ok", "1", "signalid", sSignalID, "comments", "Signal " + sSignalID + " traded"));
                case "requestTradesOpen":
                    if (system == null)
                        return error("Request refused. ", sError);
                    return toJson(new JsonObject("ok", "1", "response", openTrades(system)));
                case "retrieveSignalsAll":
                    if (system == null)
                        return error("Request refused. ", sError);
                    IEnumerable<ServiceSignal> signals = system.mSignals;
                    DateTime start, end;
                    if (request.QueryString["filter_type"] == "time_posted"
                        && DateTime.TryParse(request.QueryString["filter_date_time_start"], out start)
                        && DateTime.TryParse(request.QueryString["filter_date_time_end"], out end))
                        signals = signals.Where(s => s.mPostedTime >= start && s.mPostedTime <= end);
                    return toJson(new JsonObject("ok", "1", "response",
                        signals.Select(s => (object)new JsonObject("signal_id", s.msID, "status", s.msStatus)).ToList()));
            }
            return error("Unknown request", request.Url.AbsolutePath);
        }

        /// <summary>
        /// A system's open trades from its filled signals: a trade opens with BTO or STO and ends
        /// when as much is closed as was opened.
        /// </summary>
        private static List<object> openTrades(ServiceSystem system)
        {
            List<ServiceTrade> trades = new List<ServiceTrade>();
            foreach (ServiceSignal signal in system.mSignals.Where(s => s.msStatus == "traded"))
            {
                ServiceTrade trade = trades.FirstOrDefault(t => t.msSymbol == signal.msSymbol);
                if (signal.msAction == "BTO" || signal.msAction == "STO")
                {
                    if (trade == null)
                        trades.Add(trade = new ServiceTrade { msSymbol = signal.msSymbol, msSide = signal.msAction == "BTO" ? "long" : "short" });
                    trade.mnOpened += signal.mnQuantity;
                }
                else if (trade != null)
                {
                    trade.mnClosed += signal.mnQuantity;
                    if (trade.mnClosed >= trade.mnOpened)
                        trades.Remove(trade);
                }
            }
            return trades.Select(t => (object)new JsonObject("symbol", t.msSymbol, "quant_opened", t.mnOpened,
                "quant_closed", t.mnClosed, "long_or_short", t.msSide)).ToList();
        }

        private string error(string sTitle, string sMessage)
        {
            return toJson(new JsonObject("ok", "0", "error", new JsonObject("title", sTitle, "message", sMessage)));
        }

        /// <summary>
        /// Pretty-printed JSON, one field a line, written as "name" : "value".
        /// </summary>
        private string toJson(object value, string sIndent = "")
        {
            JsonObject fields = value as JsonObject;
            List<object> items = value as List<object>;
            if (fields == null && items == null)
                return mSerializer.Serialize(Convert.ToString(value));
            string sInner = sIndent + "   ";
            IEnumerable<string> lines = fields != null
                ? fields.Select(f => sInner + "\"" + f.Key + "\" : " + toJson(f.Value, sInner))
                : items.Select(i => sInner + toJson(i, sInner));
            return (fields != null ? "{" : "[") + Environment.NewLine + string.Join("," + Environment.NewLine, lines)
                + Environment.NewLine + sIndent + (fields != null ? "}" : "]");
        }
    }

    /// <summary>
    /// A JSON object as its fields in order, built from name, value pairs.
    /// </summary>
    public class JsonObject : List<KeyValuePair<string, object>>
    {
        public JsonObject(params object[] namesValues)
        {
            for (int nIndex = 0; nIndex < namesValues.Length; nIndex += 2)
                Add(new KeyValuePair<string, object>((string)namesValues[nIndex], namesValues[nIndex + 1]));
        }
    }
}
