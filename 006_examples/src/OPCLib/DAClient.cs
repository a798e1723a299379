using Calrito.OPCToolbox.Client;

namespace SolreZo.OPCLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    
    using Calrito.OPCToolbox;

    public class DAClient
    {
        /// <summary>
        /// Data value callback event
        /// </summary>
        public event EventHandler DataValueChangedEvent;

        /// <summary>
        /// Callback for data value change event
        /// </summary>
        /// <param name="e">Hold data value description</param>
        protected virtual void OnDataValueChangedEvent(ValueChangedEventArgs e)
        {
            var handler = DataValueChangedEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }



        /// <summary>
        /// Collection of DaItems
        /// </summary>
        private List<DaItem> _daItems = new List<DaItem>();

        /// <summary>
        /// Collection of DA application space elements
        /// </summary>
        private readonly List<DaAddressSpaceElement> _dAAddressSpaceElements = new List<DaAddressSpaceElement>();

        /// <summary>
        /// Collection of Da properties
        /// </summary>
        private readonly List<DaProperty> _daProperties = new List<DaProperty>();

        /// <summary>
        /// Collection of sessions
        /// </summary>
        private readonly List<DAClientSession> _daSessions = new List<DAClientSession>();

        /// <summary>
        /// Collection of subscription
        /// </summary>
        private readonly List<DaSubscription> _daSubscriptions = new List<DaSubscription>();

        /// <summary>
        /// Property get options
        /// </summary>
        private readonly DaGetPropertiesOptions _propertyGetOptions = new DaGetPropertiesOptions();

        /// <summary>
        /// Execution options
        /// </summary>
        private readonly ExecutionOptions _executionOptions;

        /// <summary>
        /// Constructor
        /// </summary>
        public DAClient()
        {
            // set the required toolbox version
            Calrito.OPCToolbox.Client.Application.Instance.VersionOtb = 446;

            // Initialize Es Application
            int result = Calrito.OPCToolbox.Client.Application.Instance.Initialize();

            if (ResultCode.SUCCEEDED(result))
            {
                // Enable tracing for every trace group and level.
                Calrito.OPCToolbox.Client.Application.Instance.EnableTracing(
                    EnumTraceGroup.ALL,
                    EnumTraceGroup.ALL,
                    EnumTraceGroup.ALL,
                    EnumTraceGroup.ALL,
                    "TraceDAClient.txt", 1000000,0);
            }
            else
            {
                throw new ApplicationException("Initialization Error in OPC DA Client");
            }


            _executionOptions = new ExecutionOptions();
            _executionOptions.ExecutionContext = 0;
            if (!ResultCode.SUCCEEDED(result))
            {
                throw new ApplicationException("License Error in OPC DA Client");
            }
        }

        /// <summary>
        /// Close connections
        /// </summary>
        public void Terminate()
        {

            var urlList = _daSessions.Select(s => s.Url).ToList();

            for (var x = 0; x < urlList.Count; x++)
            {
                var url = urlList[x];

                var subscription = _daSubscriptions.FirstOrDefault(s => s.DaSession.Url.Equals(url));
             
                var session = _daSessions.FirstOrDefault(s => s.Url.Equals(url));

                if (subscription != null)
                {
                    if (subscription!=null && subscription.CurrentState != EnumObjectState.DISCONNECTED)
                        subscription.Disconnect(new ExecutionOptions());
                }
                if (session != null && session.CurrentState != EnumObjectState.DISCONNECTED)
                    session.Disconnect(new ExecutionOptions());

                if (subscription != null)
                    foreach (var item in _daItems)
                    {
                        if (item.DaSubscription.DaSession.Url.Equals(url))
                            subscription.RemoveDaItem(item);
                    }
                _daSessions.Remove(session);
                _daSubscriptions.Remove(subscription);
                if (session != null) session.RemoveDaSubscription(subscription);
                Calrito.OPCToolbox.Client.Application.Instance.RemoveDaSession(session);
                session = null;
                subscription = null;
            }
            _daItems.Clear();
            Calrito.OPCToolbox.Client.Application.Instance.Terminate();
        }

        /// <summary>
        /// Coonnection eastablished?
        /// </summary>
        /// <param name="serverUrl">Url</param>
        /// <returns>isConnected</returns>
        public bool IsConnected(string serverUrl)
        {
            var session = _daSessions.FirstOrDefault(s => s.Url.Equals(serverUrl));

            if (session == null) return false;

            return session.CurrentState == EnumObjectState.CONNECTED;
        }

        /// <summary>
        /// Create subscription
        /// </summary>
        /// <param name="serverUrl">Url</param>
        /// <param name="publishingInterval">Interval</param>
        public void CreateSubscription(string serverUrl, int publishingInterval)
        {
            // calls invoked depend on execution options
            // to retrieve results will have to wait for the opereations execution to complete and  if execution is asynchronous callbacks have to be used to receive the results
            // alternatively wait can be called to block calling thread until operation completes or fails

            var session = GetSession(serverUrl);

            if (session == null)
                throw new ApplicationException("Need to connect to server before creating subscription.");

            // only one subscription is created per session - because the items sent for reading and writing need  short request times, they are grouped in  one subscription and assigned to the session.

            if (!session.SubscriptionList.Any())
            {
                var subscription = new DASubscription((uint)publishingInterval, session);
                subscription.DataChanged += Subscription_DataChanged;
                _daSubscriptions.Add(subscription);
            }
        }

        /// <summary>
        /// Create a monitored item on a server
        /// </summary>
        /// <param name="serverUrl">Url of server</param>
        /// <param name="nodeId">Id of monitored item</param>
        public void CreateMonitoredItem(string serverUrl, string nodeId)
        {
            try
            {
                var session = GetSession(serverUrl);
                if (session == null)
                    throw new ApplicationException("Need to connect to server before creating monitored item.");

                if (!session.SubscriptionList.Any())
                    throw new ApplicationException("Need to create subscription before creating monitored item.");

                var subscription = _daSubscriptions.FirstOrDefault(s => s.DaSession == session);

                if (subscription.Valid)
                {
                    var item = new DAItem(nodeId, subscription);
                    _daItems.Add(item);
                }
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Error when creating monitored item.", exception);
            }
        }

        /// <summary>
        /// Delete a monitored item from a server
        /// </summary>
        /// <param name="serverUrl">Url of server</param>
        /// <param name="nodeId">NodeId of monitored item to be deleted</param>
        public void DeleteMonitoredItem(string serverUrl, string nodeId)
        {
            try
            {
                var session = GetSession(serverUrl);

                if (session == null || !session.SubscriptionList.Any())
                    return;

                var subscription = _daSubscriptions.FirstOrDefault(s => s.DaSession == session);

                if (subscription != null)
                {
                    var item = _daItems.FirstOrDefault(i => i.Id == nodeId && i.DaSubscription == subscription);
                    if (item != null)
                    {
                        subscription.RemoveDaItem(item);
                        _daItems.Remove(item);
                    }
                }
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Error when deleting monitored item.", exception);
            }
        }

        /// <summary>
        /// Read an item synch using the subscription
        /// </summary>
        /// <param name="serverUrl">url of server</param>
        public string ReadItems(string serverUrl)
        {
            var retVal = string.Empty;

            try
            {
                var subscription = _daSubscriptions.FirstOrDefault(s => s.DaSession.Url.Equals(serverUrl));

                // execute a read on a subscription. Read targets all items defined within the subscription.
                // execute read operation synchronously.

                ValueQT[] values;
                int[] results;
                var items = _daItems.Where(i => i.DaSubscription == subscription).ToArray();

                if (ResultCode.SUCCEEDED(subscription.Read(
                    0,
                    items,
                    out values,
                    out results,
                    null)))
                {
                    retVal += " \nRead item synchronously using subscription \n";

                    // read completed successfuly, the values can now be used.
                    for (int x = 0; x < values.Length; x++)
                    {
                        if (ResultCode.SUCCEEDED(results[x]))
                        {
                            var result = " " + items[x].Id + " - ";
                            result += values[x].ToString() + "\n\n";
                            retVal += result;
                        }
                        else
                        {
                            retVal += "Read failed for item " + items[x].Id + "\n\n";
                        }
                    }
                }
                else
                {
                    retVal += " Subscription synchronous read failed!\n\n";
                }
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Error in ReadItems", exception);
            }
            return retVal;
        }

        /// <summary>
        /// Activate session
        /// </summary>
        /// <param name="serverUrl">Url of session pending to be activated.</param>
        /// <param name="sync">Execution sync or async</param>
        public void ActivateSession(string serverUrl, bool sync)
        {
            var session = _daSessions.FirstOrDefault(s => s.Url.Equals(serverUrl));

            if (sync)
            {
                var result = session.Connect(true, true, new ExecutionOptions());
                if (ResultCode.FAILED(result))
                    throw new ApplicationException("Session activate failed!");
            }
            else
            {
                session.Connect(true, true, _executionOptions);

                _executionOptions.ExecutionContext++;
            }
        }

        /// <summary>
        /// Connect session
        /// </summary>
        /// <param name="serverUrl">Url of session pending to be activated.</param>
        /// <param name="sync">Execution sync or async</param>
        public void ConnectSession(string serverUrl, bool sync)
        {
            var session = new DAClientSession(serverUrl);

            _daSessions.Add(session);

            if (sync)
            {
                var result = session.Connect(true, false, new ExecutionOptions());
                if (ResultCode.FAILED(result))
                    throw new ApplicationException("Session connect failed!");
            }
            else
            {
                session.Connect(true, false, _executionOptions);

                _executionOptions.ExecutionContext++;
                session.ActivateConnectionMonitor(true, 5000, 0, 10000, 300000);
            }
        }

        /// <summary>
        /// Disconnect session
        /// </summary>
        /// <param name="serverUrl">Url of session pending to be activated.</param>
        /// <param name="sync">Execution sync or async</param>
        public void DisconnectSession(string serverUrl, bool sync)
        {
            var session = _daSessions.FirstOrDefault(s => s.Url.Equals(serverUrl));

            if (sync)
            {
                var result = session.Disconnect(new ExecutionOptions());
                if (ResultCode.FAILED(result))
                    throw new ApplicationException("Session disconnect failed!");

                _daSessions.Remove(session);
            }
            else
            {
                session.ActivateConnectionMonitor(false, 0, 0, 0, 0);
                session.Disconnect(_executionOptions);

                _executionOptions.ExecutionContext++;

                _daSessions.Remove(session);
            }
        }

        /// <summary>
        /// Browse OPC DA address space
        /// </summary>
        /// <param name="serverUrl">Url of session pending to be activated.</param>
        /// <param name="nodeId">Id of the object, from where it should branch.</param>
        /// <returns>List of element names of same level with regard to nodeId</returns>
        public List<string> Browse(string serverUrl, string nodeId)
        {
            _propertyGetOptions.WhatPropertyData = EnumPropertyData.NONE;

            var session = _daSessions.FirstOrDefault(s => s.Url.Equals(serverUrl));

            var returnValues = new List<string>();

            var browseOptions = new DaAddressSpaceElementBrowseOptions();
            DaAddressSpaceElement[] daAddressSpaceElements;

            browseOptions.ElementTypeFilter = EnumAddressSpaceElementType.BRANCH;
            if (ResultCode.SUCCEEDED(
                session.Browse(
                        nodeId, nodeId, browseOptions, out daAddressSpaceElements, _executionOptions)) &&
                daAddressSpaceElements != null)
            {
                foreach (var adrSpElm in daAddressSpaceElements)
                {
                    var element =
                        _dAAddressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(adrSpElm.ItemId));

                    if (element == null)
                        _dAAddressSpaceElements.Add(adrSpElm);

                    returnValues.Add(adrSpElm.QualifiedName);
                }
            }

            daAddressSpaceElements = null;

            browseOptions.ElementTypeFilter = EnumAddressSpaceElementType.LEAF;
            if (ResultCode.SUCCEEDED(
                    session.Browse(nodeId, nodeId, browseOptions, out daAddressSpaceElements, _executionOptions)) &&
                daAddressSpaceElements != null)
            {
                foreach (var adrSpElm in daAddressSpaceElements)
                {
                    var element =
                        _dAAddressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(adrSpElm.ItemId));

                    if (element == null)
                        _dAAddressSpaceElements.Add(adrSpElm);

                    returnValues.Add(adrSpElm.QualifiedName);
                }
            }
            return returnValues;
        }

        /// <summary>
        /// Discover DA servers
        /// </summary>
        /// <param name="ipAddress">Ip Address of server to look up</param>
        /// <param name="daSpecification">Da specification version</param>
        /// <returns>Returns all server urls with specified DA version specification</returns>
        public List<string> DiscoverServers(string ipAddress, int daSpecification)
        {
            var urlList = new List<string>();

            try
            {
                var specification = (EnumOPCSpecification)(byte)daSpecification;

                var serverBrowser = new ServerBrowser(ipAddress);

                ServerBrowserData[] serverBrowserDataArray;

                // perform synchronous operation
                if (ResultCode.SUCCEEDED(serverBrowser.Browse(
                    specification,
                    EnumServerBrowserData.ALL,
                    out serverBrowserDataArray,
                    _executionOptions)) &&
                    serverBrowserDataArray != null)
                {
                    foreach (var serverBrowserData in serverBrowserDataArray)
                    {
                        if (serverBrowserData.Description != string.Empty)
                        {
                            urlList.Add(serverBrowserData.Url);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Error in DA Client DiscoverServers", exception);
            }
            return urlList;
        }

        public void DoFinalize()
        {
            var urlList = _daSessions.Select(s => s.Url).ToList();

            for (var x = 0; x < urlList.Count; x++)
            {
                var url = urlList[x];
                DisconnectSession(url, true);
            }

            Terminate();
        }
        #region Private Members

        private DAClientSession GetSession(string serverUrl)
        {
            // find session
            var session = _daSessions.FirstOrDefault(s => s.Url.Equals(serverUrl));
            return session;
        }

        #region Callbacks

        private void Subscription_DataChanged(DaSubscription aDaSubscription, DaItem[] items, ValueQT[] values, int[] results)
        {
            var eventArguments = new ValueChangedEventArgs();

            foreach (var item in items)
            {
                var dataValue = new DataValueDescription();
                dataValue.Value = item.ValueQT.Data;
                dataValue.StatusCode = item.ValueQT.Quality.ToString();
                dataValue.ServerTimeStamp = item.ValueQT.TimeStamp;
                dataValue.SourceTimeStamp = item.ValueQT.TimeStamp;
                dataValue.NodeId = item.Id;
                eventArguments.ValueDescriptions.Add(dataValue);
            }

            if (eventArguments.ValueDescriptions.Any())
                OnDataValueChangedEvent(eventArguments);
        }

        #endregion

        #endregion

    }
}
