// Stand-in for the Beko X30 IntegrationHub SDK (class IntegrationHub.POSCommunication). It is not the
// hub and reaches no device: one simulated register per hub name reports itself connected through
// the device-state callback, checks each basket (items and tax-free amount against the payments)
// and answers on the serial-in callback with type 3 {status, message, receiptNo, zNo, UUID}.
// Written from the program's calls only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;

namespace IntegrationHub
{
    public class POSCommunication
    {
        public delegate void DeviceStateCallback(bool isConnected, string id);
        public delegate void SerialInCallback(int type, string value);

        private static readonly Dictionary<string, POSCommunication> Hubs = new Dictionary<string, POSCommunication>();
        private static readonly string[] Names = { "BekoX30", "YazarkasaPOS" };
        private static readonly int[] SectionTax = { 0, 100, 1000, 2000 };

        private readonly object _sync = new object();
        private DeviceStateCallback _state;
        private SerialInCallback _serialIn;
        private bool _connected;
        private int _receiptNo, _zNo = 1;

        /// <summary>Serial number the simulated register reports.</summary>
        public static string DeviceId = "AV00000001";
        /// <summary>Receipt limit in kuruş reported by getFiscalInfo.</summary>
        public static int ReceiptLimit = 10000000;

        private POSCommunication() { }

        public static POSCommunication getInstance(string name)
        {
            if (Array.IndexOf(Names, name) < 0)
                throw new ArgumentException("Unknown hub: " + name);
            lock (Hubs)
            {
                POSCommunication hub;
                if (!Hubs.TryGetValue(name, out hub))
                    Hubs[name] = hub = new POSCommunication();
                return hub;
            }
        }

        public void setDeviceStateCallback(DeviceStateCallback callback)
        {
            _state = callback;
            Later(() => SetConnected(true));
        }

        public void setSerialInCallback(SerialInCallback callback) { _serialIn = callback; }
        public void reConnect() { Later(() => SetConnected(true)); }

        public void deleteCommunication()
        {
            lock (Hubs)
            {
                foreach (string n in Names)
                    if (Hubs.TryGetValue(n, out var h) && h == this) Hubs.Remove(n);
            }
            SetConnected(false);
            // A deleted communication reports no more states (a pending reconnect is dropped).
            _state = null;
        }

        /// <summary>1 = taken for printing (the result follows on the serial-in callback); -1 = not connected or not a basket.</summary>
        public int sendBasket(string basketJson)
        {
            Dictionary<string, object> basket;
            try { basket = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(basketJson); }
            catch (ArgumentException) { return -1; }
            if (!_connected || basket == null) return -1;

            long total = Long(basket, "taxFreeAmount"), paid = 0;
            int lines = 0;
            foreach (Dictionary<string, object> item in List(basket, "items"))
            {
                total += (long)Math.Round(Long(item, "price") * Long(item, "quantity") / 1000m, MidpointRounding.AwayFromZero);
                lines++;
            }
            foreach (Dictionary<string, object> pay in List(basket, "paymentItems"))
                paid += Long(pay, "amount");

            var answer = new Dictionary<string, object>();
            if (total <= 0 || paid < total)
            {
                answer["status"] = 1;
                answer["message"] = total <= 0 ? "Sepet boş" : "Ödeme tutarı eksik";
            }
            else
            {
                int receiptNo, zNo;
                lock (_sync) { receiptNo = ++_receiptNo; zNo = _zNo; }
                answer["status"] = 0;
                answer["message"] = "OK";
                answer["receiptNo"] = receiptNo.ToString();
                answer["zNo"] = zNo.ToString();
                answer["UUID"] = Guid.NewGuid().ToString();
            }
            string json = new JavaScriptSerializer().Serialize(answer);
            Later(() => _serialIn?.Invoke(3, json));
            return 1;
        }

        /// <summary>Sections 1-4 with VAT 0, 1, 10 and 20 % (taxPercent = rate × 100) and the receipt limit.</summary>
        public string getFiscalInfo()
        {
            var sections = new List<object>();
            for (int i = 0; i < SectionTax.Length; i++)
                sections.Add(new Dictionary<string, object>
                {
                    ["sectionNo"] = i + 1, ["name"] = "KISIM " + (i + 1), ["taxPercent"] = SectionTax[i], ["vatID"] = i + 1, ["limit"] = 0
                });
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { ["sections"] = sections, ["receiptLimit"] = ReceiptLimit });
        }

        private void SetConnected(bool connected)
        {
            _connected = connected;
            _state?.Invoke(connected, DeviceId);
        }

        private static void Later(Action action)
        {
            ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(50); action(); });
        }

        private static long Long(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : 0;
        }

        private static IEnumerable List(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v is IEnumerable e && !(v is string) ? e : new object[0];
        }
    }
}
