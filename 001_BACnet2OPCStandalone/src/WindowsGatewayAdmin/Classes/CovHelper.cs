using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Timers;
using Newtonsoft.Json;

namespace WindowsGatewayAdmin
{
    public class CovValuesChangedEventArgs : EventArgs
    {
        public List<List<KeyValuePair<string, string>>> Results { get; set; }
    }

    /// <summary>
    /// Registers COV subscriptions at the gateway for several callers and polls the values of the registered data values.
    /// </summary>
    public class CovHelper
    {
        private readonly HttpClient _client;
        private readonly string _address;
        private readonly string _cmd;
        private readonly Timer _timer;
        /// <summary>
        /// Maps each identifier to the callers holding it. An identifier stays registered at the
        /// gateway while at least one caller holds it.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _callersPerIdentifier = new Dictionary<string, HashSet<string>>();
        private string _channelGuid;
        private string _protocolGuid;

        public event EventHandler CovValuesChangedEvent;

        public CovHelper(HttpClient client, string address, string cmd, int updateInterval)
        {
            _client = client;
            _address = address;
            _cmd = cmd;
            _timer = new Timer(updateInterval);
            _timer.Elapsed += Timer_Elapsed;
        }

        /// <summary>
        /// The channel and protocol GUIDs are overwritten on each call, so polling uses those of
        /// the most recent caller.
        /// </summary>
        public void RegisterCov(List<string> identifiers, string channelGuid, string protocolGuid, string caller)
        {
            List<string> newIdentifiers;
            lock (_callersPerIdentifier)
            {
                _channelGuid = channelGuid;
                _protocolGuid = protocolGuid;
                // Computed before the loop adds entries, so only identifiers unknown before this
                // call are sent. Distinct sends a repeated one once. Example: with A held, [A, B,
                // B] sends [B].
                newIdentifiers = identifiers.Where(i => !_callersPerIdentifier.ContainsKey(i)).Distinct().ToList();
                foreach (var id in identifiers)
                {
                    if (!_callersPerIdentifier.ContainsKey(id))
                        _callersPerIdentifier[id] = new HashSet<string>();
                    _callersPerIdentifier[id].Add(caller);
                }
            }

            if (newIdentifiers.Count > 0)
            {
                try
                {
                    Send("RegisterPropertiesForCOV/", newIdentifiers, channelGuid, Strings.ErrorRegisterCOVTemplate);
                }
                catch
                {
                    // A failed send drops the new identifiers entirely, including this caller.
                    // Identifiers that were already held keep the caller added above.
                    lock (_callersPerIdentifier)
                    {
                        foreach (var id in newIdentifiers)
                            _callersPerIdentifier.Remove(id);
                    }
                    throw;
                }
            }
            // Started even when nothing new was sent, so a caller joining existing identifiers
            // still gets polling.
            _timer.Start();
        }

        public void UnRegisterCov(List<string> identifiers, string channelGuid, string protocolGuid, string caller)
        {
            var unusedIdentifiers = new List<string>();
            lock (_callersPerIdentifier)
            {
                foreach (var id in identifiers)
                {
                    // callers.Remove is false for a caller that never registered, so it cannot
                    // release an identifier that others hold.
                    if (_callersPerIdentifier.TryGetValue(id, out var callers) && callers.Remove(caller) && callers.Count == 0)
                    {
                        _callersPerIdentifier.Remove(id);
                        unusedIdentifiers.Add(id);
                    }
                }
                // Polling stops only when no identifier is held by anyone.
                if (_callersPerIdentifier.Count == 0)
                    _timer.Stop();
            }

            if (unusedIdentifiers.Count > 0)
                Send("DeregisterPropertiesFromCOV/", unusedIdentifiers, channelGuid, Strings.ErrorDeregisterCOVTemplate);
        }

        private void Send(string action, List<string> identifiers, string channelGuid, string errorTemplate)
        {
            var parameters = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("channelguid", channelGuid) };
            parameters.AddRange(identifiers.Select(i => new KeyValuePair<string, string>("identifier", i)));
            var content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");
            var response = _client.PutAsync(_address + _cmd + action, content).Result;
            if (!response.IsSuccessStatusCode)
                throw new ApplicationException(string.Format(errorTemplate, response.ReasonPhrase));
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            List<KeyValuePair<string, string>> parameters;
            // Snapshot taken under the lock so the HTTP call runs without holding it.
            lock (_callersPerIdentifier)
            {
                parameters = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("channelguid", _channelGuid),
                    new KeyValuePair<string, string>("protocolguid", _protocolGuid)
                };
                parameters.AddRange(_callersPerIdentifier.Keys.Select(i => new KeyValuePair<string, string>("identifier", i)));
            }

            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");
                var response = _client.PostAsync(_address + _cmd + "GetDataValueResults/", content).Result;
                if (response.IsSuccessStatusCode)
                {
                    var results = JsonConvert.DeserializeObject<List<List<KeyValuePair<string, string>>>>(response.Content.ReadAsStringAsync().Result);
                    // Raised on the timer's thread-pool thread, so handlers must marshal to the UI
                    // themselves.
                    CovValuesChangedEvent?.Invoke(this, new CovValuesChangedEventArgs { Results = results });
                }
            }
            catch (Exception) { }
        }
    }
}
