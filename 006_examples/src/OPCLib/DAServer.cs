/*
 * DAServer drives the toolkit's Application singleton to configure, populate and run a combined
 * OPC DA and AE server, and keeps its own lists that mirror the DA address space. The intended
 * order is: the constructor activates the features, then Initialize registers the server identity
 * and hands the toolkit a DAServerCreator, then BuildAddressSpace adds the DA root element and the
 * AE event element and category, and Start and Ready follow. The node add, edit and remove methods
 * keep _adressSpaceElements, _nodeInfos and the static GlobalDA.Cache (last ValueQT per ItemId) in
 * step. Value updates go through the element's ValueChanged plus the cache, and the Fire_ and
 * Handle methods turn calls into .NET events or model callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Calrito.OPCToolbox;
using Calrito.OPCToolbox.Server;

namespace SolreZo.OPCLib
{
    /// <summary>
    /// Application.Instance and GlobalDA are static, so every DAServer object in the process
    /// configures and reads the same toolkit application, license flag and value cache.
    /// </summary>
    public class DAServer
    {
        /// <summary>Address space element for events. </summary>
        private AeAddressSpaceElement _eventElement;

        /// <summary>OPC Server Name specified in Win32 Registry.</summary>
        private const string cRootName = "Northwind OPC DA Server";

        /// <summary>Event category specified in Win32 Registry.</summary>
        private const int cEventCategoryId = 1;

        /// <summary>Event category name specified in Win32 Registry.</summary>
        private const string cEventCategoryName = "DefaultEventElementCategory";

        public DAServer()
        {
            // The result starts at 0. When both activations are skipped because the flag is
            // already set, the tracing block below still runs on that initial success value.
            int result = 0;

            if (!GlobalDA.ToolkitLicenseChecked)
            {
                // activate DA server feature
                result = Application.Instance.Activate(EnumFeature.DA_SERVER, "YOUR-DA-SERVER-LICENSE-KEY");
                // A failed activation throws before the flag is set, so the next construction
                // attempts activation again.
                if (!ResultCode.SUCCEEDED(result))
                {
                    throw new ApplicationException("OPC DA Server: Initialization failed");
                }
            }

            // The flag is still unchanged here, because it is only set after both blocks, so the
            // first construction activates the DA and AE features in the same pass.
            if (!GlobalDA.ToolkitLicenseChecked)
            {
                // activate AE server feature
                result = Application.Instance.Activate(EnumFeature.AE_SERVER, "YOUR-AE-SERVER-LICENSE-KEY");
                if (!ResultCode.SUCCEEDED(result))
                {
                    throw new ApplicationException("OPC DA Server: Initialization failed");
                }
            }

            // enable tracing
            if (ResultCode.SUCCEEDED(result))
            {
                // The flag is set only after every activation that ran has succeeded. Later
                // constructions then skip activation.
                GlobalDA.ToolkitLicenseChecked = true;
                Application.Instance.EnableTracing(
                    EnumTraceGroup.ALL, EnumTraceGroup.ALL,
                    EnumTraceGroup.SERVER, EnumTraceGroup.SERVER,
                    "Trace.txt", 1000000, 0);
            }
        }

        /// <summary>
        /// Holds one information model per node added through AddNode. RemoveNode and
        /// HandleWriteRequest find a model here by Identifier.
        /// </summary>
        private List<NodeInformationModel> _nodeInfos = new List<NodeInformationModel>();

        /// <summary>
        /// Holds the root element and every node element, searched linearly by ItemId or Name. The
        /// first match wins, so a duplicated identifier always resolves to the earliest element
        /// added.
        /// </summary>
        private List<DaAddressSpaceElement> _adressSpaceElements = new List<DaAddressSpaceElement>();

        /// <summary>
        /// Holds distinct identifiers, kept by the Fire_ methods. GetMonitoredNodeIDs returns this
        /// same list, so callers see and can change the live contents.
        /// </summary>
        private List<string> _monitoredItemsNames = new List<string>();

        /// <summary>
        /// Must run after construction and before BuildAddressSpace, because the build methods cast
        /// Application.Instance.Creator to the DAServerCreator passed at the end here. instanceID
        /// only changes the two ProgIds. The CLSIDs and version-independent ProgIds are the same
        /// for every instance.
        /// </summary>
        public void Initialize(int instanceID)
        {
            try
            {

                // set toolkit configuration
                Application.Instance.VersionOtb = 445;
                // OPC Specific Settings:
                Application.Instance.AppType = EnumApplicationType.EXECUTABLE;
                Application.Instance.ClsidDa = "{8814E385-1891-4679-B46E-DC78586F5A26}";
                Application.Instance.ProgIdDa = "Northwind.BACnetOPC.DA." + instanceID;
                Application.Instance.VerIndProgIdDa = "Northwind.CS.DA";
                Application.Instance.ClsidAe = "{0E62FFA5-B7A9-4070-9144-60DCD0B9D0B9}";
                Application.Instance.ProgIdAe = "Northwind.BACnetOPC.AE." + instanceID;
                Application.Instance.VerIndProgIdAe = "Northwind.CS.AE";
                Application.Instance.Description = "Northwind BACnet OPC DA Server";
                Application.Instance.ServiceName = "Northwind GatewayService";
                Application.Instance.MajorVersion = 4;
                Application.Instance.MinorVersion = 45;
                Application.Instance.PatchVersion = 0;
                Application.Instance.BuildNumber = 0;
                Application.Instance.VendorInfo = "Northwind Ltd";
                Application.Instance.MinUpdateRateDa = 100;
                Application.Instance.ClientCheckPeriod = 30000;
                Application.Instance.AddressSpaceDelimiter = '.';
                Application.Instance.PropertyDelimiter = '/';
                Application.Instance.SupportDisableConditions = true;
                Application.Instance.IpPortHTTP = 8079;
                Application.Instance.UrlDa = "/OPC/DA";

                // register the shutdown handler
                Application.Instance.ShutdownRequest += new ShutdownHandler(DAServer.Shutdown);

                // initialize the server.
                // this will open the toolkit configuration and create the
                // address space.
                Application.Instance.Initialize(new DAServerCreator());

            }
            catch (Exception ex)
            {
                // Any failure is rethrown with the instance id in the message and the toolkit
                // exception kept as InnerException.
                throw new ApplicationException("Error in DAServer.Initialize with instance Id = " + instanceID, ex);
            }
        }

        /// <summary>
        /// Returns the ProgId set by Initialize. For instanceID 3 it ends in ".DA.3".
        /// </summary>
        public string GetProgId()
        {
            return Application.Instance.ProgIdDa;
        }

        /// <summary>
        /// Shuts down the server.
        /// </summary>
        static public int Shutdown()
        {
            return 0;
        }

        /// <summary>
        /// Starts the DA- and AE-Server. Has to be called once the address space is built.
        /// </summary>
        public void Start()
        {
            // Only a result equal to this exact code throws. Any other result, including other
            // failure codes, returns normally.
            const int fail = unchecked((int)0x80004005L);
            int result = Application.Instance.Start();

            if (result == fail)
            {
                throw new ApplicationException("Starting da server failed");
            }
        }

        public int Stop()
        {
            return Application.Instance.Stop();
        }

        public int Ready()
        {
            // Anything other than S_OK throws, so a normal return always yields the S_OK value.
            int result = Application.Instance.Ready();

            if (result != (int)EnumResultCode.S_OK)
            {
                throw new System.ApplicationException("Server not ready");
            }

            return result;
        }

        public int Terminate()
        {
            // Drops the cached value of every tracked element before the toolkit terminates. The
            // element lists themselves are left as they are.
            foreach (var el in _adressSpaceElements)
            {
                GlobalDA.Cache.Remove(el.ItemId);
            }
            return Application.Instance.Terminate();
        }

        public int ProcessCommandLine(String commandLine)
        {
            return Application.Instance.ProcessCommandLine(commandLine);
        }

        public int GetNumberOfConnectedClients()
        {
            // The count is a static on DAServerSession, shared by all DAServer objects.
            return DAServerSession.ClientCount;
        }

        public int GetNumberOfMonitoredNodes()
        {
            return _monitoredItemsNames.Count;
        }

        public List<string> GetMonitoredNodeIDs()
        {
            return _monitoredItemsNames;
        }

        /// <summary>
        /// No value is returned here. Each identifier is raised in order as a separate
        /// ClientSimpleReadEvent, and with no subscribers the loop does nothing.
        /// </summary>
        public void HandleReadRequests(List<string> identifiers)
        {
            foreach (var identifier in identifiers)
            {
                OnClientSimpleReadEvent(new MonitoredItemsEventArgs(identifier));
            }
        }

        /// <summary>
        /// Builds DA first, then AE. A DA failure throws before the AE elements and category are
        /// created.
        /// </summary>
        public void BuildAddressSpace()
        {
            const int fail = unchecked((int)0x80004005L);
            int result = BuildDAAddressSpace();

            if (result == fail)
            {
                throw new ApplicationException("BuildDAAddressSpace failed");
            }

            result = BuildAEAddressSpace();

            if (result == fail)
            {
                throw new ApplicationException("BuildDAAddressSpace failed");
            }
        }

        /// <summary>
        /// Creates the DA-Address-Space.
        /// </summary>
        public int BuildDAAddressSpace()
        {
            // The cast throws InvalidCastException unless Initialize passed a DAServerCreator.
            DAServerCreator creator = (DAServerCreator)Application.Instance.Creator;

            AddressSpaceRoot root = Application.Instance.DaAddressSpaceRoot;

            // create server root
            DaAddressSpaceElement element = creator.CreateDaAddressSpaceElement();
            // Later root lookups in AddDeviceNode, RemoveDeviceNode and AddNode find this element
            // by its Name, using the same constant.
            element.Name = cRootName;
            element.HasChildren = true;
            if (!root.AddChild(element))
            {
                return unchecked((int)0x80004005L);
            }
            // Only elements added to this list can be found by those lookups. If AddChild fails,
            // the root is never listed and later device nodes find no parent.
            _adressSpaceElements.Add(element);
            return 0;
        }

        /// <summary>
        /// Creates an address space element for the AE-Server and a default category.
        /// </summary>
        public int BuildAEAddressSpace()
        {
            int result = (int)EnumResultCode.S_OK;
            DAServerCreator creator = (DAServerCreator)Application.Instance.Creator;
            AeAddressSpaceRoot aeroot = Application.Instance.AeAddressSpaceRoot;
            _eventElement = creator.CreateAeAddressSpaceElement();
            _eventElement.Name = "DefaultEventElement";
            _eventElement.HasChildren = false;

            if (!aeroot.AddChild(_eventElement))
            {
                return unchecked((int)0x80004005L);
            }

            // create event categories
            AeCategory category_PointAlarm = new AeCategory(EnumEventType.SIMPLE, cEventCategoryId, cEventCategoryName);
            // The result of AddAeCategory is not inspected, so this method returns S_OK whenever
            // AddChild succeeded.
            Application.Instance.AddAeCategory(category_PointAlarm);

            return result;
        }

        /// <summary>
        /// A FolderInformationModel makes AddNode create a TYPE_DEVICE element with children,
        /// placed directly under the root element.
        /// </summary>
        public NodeInformationModel AddDeviceNode(string name, string identifier)
        {
            try
            {
                var rootNode = _adressSpaceElements.FirstOrDefault(e => e.Name.Equals(cRootName));

                var nodeInfo = new FolderInformationModel()
                {
                    NodeName = name,
                    Identifier = identifier
                };

                AddNode(nodeInfo, rootNode, name, identifier);
                return nodeInfo;

            }
            catch (Exception ex)
            {
                // Failures from AddNode, such as a rejected AddChild, arrive wrapped in this
                // ApplicationException.
                throw new ApplicationException("Error in DAServer.AddDeviceNode", ex);
            }
        }

        public void EditDeviceNode(string identifier)
        {
            try
            {
                // An identifier with no matching element yields null here. The resulting
                // NullReferenceException is wrapped by the catch below.
                var deviceNode = _adressSpaceElements.FirstOrDefault(n => n.ItemId.Equals(identifier));
                deviceNode.ItemId = identifier;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.EditDeviceNode", ex);
            }
        }

        /// <summary>
        /// Detaches the element from the root and drops its model, but the element stays in
        /// _adressSpaceElements and GlobalDA.Cache. Object and variable nodes go through RemoveNode
        /// instead, which clears both.
        /// </summary>
        public void RemoveDeviceNode(string identifier)
        {
            try
            {
                var nodeInfo = _nodeInfos.FirstOrDefault(f => f.Identifier.Equals(identifier));
                _nodeInfos.Remove(nodeInfo);
                var rootNode = _adressSpaceElements.FirstOrDefault(e => e.Name.Equals(cRootName));
                var deviceNode = _adressSpaceElements.FirstOrDefault(n => n.ItemId.Equals(identifier));
                rootNode.RemoveChild(deviceNode);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.RemoveDeviceNode", ex);
            }
        }

        public NodeInformationModel AddObjectNode(string parentId, string name, string identifier)
        {
            var rootNode = _adressSpaceElements.FirstOrDefault(e => e.Name.Equals(cRootName));
            NodeInformationModel nodeInfo = new ObjectInformationModel()
            {
                NodeName = name,
                Identifier = identifier
            };
            string parentItemId = parentId;
            // An unknown parentId makes FirstOrDefault return null, and AddNode then falls back to
            // the root element.
            AddNode(nodeInfo, _adressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(parentItemId)), name, identifier);

            return nodeInfo;
        }

        public void EditObjectNode(string identifier)
        {
            try
            {
                var objectNode = _adressSpaceElements.FirstOrDefault(n => n.ItemId.Equals(identifier));
                // The element's Name becomes its ItemId. An unknown identifier throws and is
                // wrapped, as in EditDeviceNode.
                objectNode.Name = identifier;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.EditObjectNode", ex);
            }
        }

        public void RemoveObjectNode(string identifier)
        {
            RemoveNode(identifier);
        }

        public NodeInformationModel AddVariableNode(string parentNodeId, string name, string identifier)
        {
            VariableInformationModel nodeInfo = new VariableInformationModel()
            {
                NodeName = name,
                Identifier = identifier
            };

            // The variable model makes AddNode create a TYPE_VARIABLE leaf with no children.
            AddNode(nodeInfo, _adressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(parentNodeId)), name, identifier);

            return nodeInfo;
        }

        public void EditVariableNode(string identifier)
        {
            try
            {
                var variableNode = _adressSpaceElements.FirstOrDefault(n => n.ItemId.Equals(identifier));
                variableNode.Name = identifier;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.EditVariableNode", ex);
            }
        }

        public NodeInformationModel RemoveVariableNode(string identifier)
        {
            return RemoveNode(identifier);
        }

        public NodeInformationModel AddStateNode(string parentNodeId, string name, string identifier)
        {
            VariableInformationModel nodeInfo = new VariableInformationModel()
            {
                NodeName = name,
                Identifier = identifier
            };

            // A blank parent id compares cRootName against ItemId. If nothing matches, AddNode
            // repeats the lookup against Name.
            DaAddressSpaceElement parentNode = !String.IsNullOrWhiteSpace(parentNodeId)
                ? _adressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(parentNodeId))
                : _adressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(cRootName));
            AddNode(nodeInfo, parentNode, name, identifier);

            return nodeInfo;
        }

        /// <summary>
        /// Always publishes GOOD quality with local time. An identifier with no element is ignored
        /// without error.
        /// </summary>
        public void UpdateStateNode(string identifier, object value)
        {
            try
            {
                DaAddressSpaceElement element = _adressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(identifier));
                if (element != null)
                {
                    ValueQT val = new ValueQT(value, EnumQuality.GOOD, DateTime.Now);
                    element.ValueChanged(val);
                    // The cache keeps the last value per ItemId, and GetStatusCodes reads its
                    // quality from here.
                    GlobalDA.Cache[element.ItemId] = val;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.UpdateStateNode", ex);
            }
        }

        /// <summary>
        /// The element is added to the toolkit parent before any local list changes. A rejected
        /// AddChild therefore throws with _adressSpaceElements and _nodeInfos untouched, so both
        /// hold only elements the toolkit accepted.
        /// </summary>
        public void AddNode(NodeInformationModel model, DaAddressSpaceElement parentNode, string name, string identifier)
        {
            if (parentNode == null)
            {
                // Covers callers that pass a parent lookup which found nothing.
                parentNode = _adressSpaceElements.FirstOrDefault(e => e.Name.Equals(cRootName));
            }
            // create variable (item)
            DAAddressSpaceElement element =
                ((DAServerCreator)Application.Instance.Creator).CreateMyDaAddressSpaceElement();
            element.ItemId = identifier;
            element.Name = name;
            // REPORT mode and read-write access are set for every node type alike.
            element.IoMode = EnumIoMode.REPORT;
            element.AccessRights = EnumAccessRights.READWRITEABLE;
            // A model that is none of the three checked types keeps the element's default Type and
            // HasChildren.
            if (model is VariableInformationModel)
            {
                element.Type = DAAddressSpaceElement.TYPE_VARIABLE;
                element.HasChildren = false;
            }
            else if (model is ObjectInformationModel)
            {
                element.Type = DAAddressSpaceElement.TYPE_OBJECT;
                element.HasChildren = true;
            }
            else if (model is FolderInformationModel)
            {
                element.Type = DAAddressSpaceElement.TYPE_DEVICE;
                element.HasChildren = true;
            }
            if (!parentNode.AddChild(element))
            {
                throw new ApplicationException("AddNodeFailed");
            }
            _adressSpaceElements.Add(element);
            element.ItemId = identifier;

            var rootNode = parentNode;
            model.ParentNodeName = rootNode?.Name;
            // RemoveNode later looks the parent up by this ItemId. If no tracked element has it,
            // RemoveNode detaches the node from DaAddressSpaceRoot instead.
            model.ParentNodeIdentifier = rootNode.ItemId;
            _nodeInfos.Add(model);
        }

        /// <summary>
        /// The event is raised whether or not the identifier was being monitored.
        /// </summary>
        public void Fire_MonitoredItemDeletedEvent(string identifier)
        {
            if (_monitoredItemsNames.Contains(identifier))
            {
                _monitoredItemsNames.Remove(identifier);
            }
            OnMonitoredItemDeletedEvent(new MonitoredItemsEventArgs(identifier));
        }

        public void Fire_MonitoredItemCreatedEvent(string identifier)
        {
            // The Contains check keeps the list free of duplicates when the same item is created
            // twice.
            if (!_monitoredItemsNames.Contains(identifier))
            {
                _monitoredItemsNames.Add(identifier);
            }
            // Pushes a null value with state code 64 through UpdateNodeValue, so the element and
            // cache hold that quality before subscribers are told.
            UpdateNodeValue(identifier, null, 64);
            OnMonitoredItemCreatedEvent(new MonitoredItemsEventArgs(identifier));
        }

        public void UpdateNodeValue(string identifier, object value, uint stateCode)
        {
            try
            {
                DaAddressSpaceElement element = _adressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(identifier));
                // A state code of zero means GOOD. Any other code is truncated to 16 bits before
                // the cast, so 65600 becomes 64.
                var stateValue = stateCode != 0 ? (EnumQuality)(ushort)stateCode : EnumQuality.GOOD;
                if (element != null)
                {
                    ValueQT val = new ValueQT(value, stateValue, DateTime.Now);
                    element.ValueChanged(val);
                    GlobalDA.Cache[element.ItemId] = val;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.UpdateStateNode", ex);
            }
        }

        /// <summary>
        /// Handlers receive MonitoredItemsEventArgs typed as EventArgs and must cast it to read the
        /// identifier.
        /// </summary>
        public event EventHandler MonitoredItemCreatedEvent;

        protected virtual void OnMonitoredItemCreatedEvent(MonitoredItemsEventArgs e)
        {
            // With no subscribers the null-conditional call makes raising a no-op.
            MonitoredItemCreatedEvent?.Invoke(this, e);
        }

        public event EventHandler MonitoredItemDeletedEvent;

        protected virtual void OnMonitoredItemDeletedEvent(MonitoredItemsEventArgs e)
        {
            MonitoredItemDeletedEvent?.Invoke(this, e);
        }

        public event EventHandler ClientSimpleReadEvent;

        protected virtual void OnClientSimpleReadEvent(MonitoredItemsEventArgs e)
        {
            ClientSimpleReadEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Output has the same order and count as the input, with duplicates repeated. An
        /// identifier missing from the cache matches the default pair, whose null Value gives a
        /// null status string.
        /// </summary>
        public List<KeyValuePair<string, string>> GetStatusCodes(List<string> identifiers)
        {
            List<KeyValuePair<string, string>> returnValue = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < identifiers.Count; i++)
            {
                var id = identifiers[i];
                var statusCode = GlobalDA.Cache.FirstOrDefault(x => x.Key.Equals(id));
                returnValue.Add(new KeyValuePair<string, string>(id, statusCode.Value?.Quality.ToString()));
            }

            return returnValue;
        }

        public void HandleWriteRequest(string identifier, object value)
        {
            try
            {
                // Only the model's callback is invoked. The element and GlobalDA.Cache are not
                // updated here, and an unknown identifier is ignored through the null-conditional
                // call.
                _nodeInfos.FirstOrDefault(n => n.Identifier.Equals(identifier))?
                    .OnNodeValueChangedEvent(new NodeValueChangedEventArgs(identifier, value));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.HandleWriteRequest", ex);
            }
        }

        /// <summary>
        /// Fires a simple event in the category registered by BuildAEAddressSpace, with fixed
        /// severity 10 and the caller's timestamp. Identifier "T1" with message "high" gives the
        /// text "(T1)-high".
        /// </summary>
        public void AddEvent(string identifier, string message, DateTime timestamp)
        {
            try
            {
                var ev = new AeEvent(EnumEventType.SIMPLE, cEventCategoryName, cEventCategoryId);
                ev.Severity = 10;
                ev.ActorId = identifier;
                ev.Message = string.Format("({0})-{1}", identifier, message);
                ev.OccurenceTime = timestamp;
                ev.AttributeValueList = new System.Collections.ArrayList { identifier };
                ev.Fire();
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error in DAServer.AddEvent", ex);
            }
        }

        /// <summary>
        /// Removes Nodes from server stack sturct by identifier.
        /// </summary>
        /// <param name="identifier">Identifier string to locate the node.</param>
        /// <returns>Information model that locally holds the server stack information</returns>
        private NodeInformationModel RemoveNode(string identifier)
        {
            // An unknown identifier leaves nodeInfo null, and reading its ParentNodeIdentifier
            // below throws NullReferenceException, which this method does not wrap.
            var nodeInfo = _nodeInfos.FirstOrDefault(f => f.Identifier.Equals(identifier));
            _nodeInfos.Remove(nodeInfo);
            var node = _adressSpaceElements.FirstOrDefault(n => n.ItemId.Equals(identifier));
            var parent = _adressSpaceElements.FirstOrDefault(e => e.ItemId.Equals(nodeInfo.ParentNodeIdentifier));
            // The cached value and list entry are removed before the toolkit detaches the node.
            GlobalDA.Cache.Remove(node.ItemId);
            _adressSpaceElements.Remove(node);
            if (parent != null)
            {
                parent.RemoveChild(node);
            }
            else
            {
                // Reached when the recorded parent ItemId matches no tracked element, which can
                // happen for nodes placed directly under the root.
                Application.Instance.DaAddressSpaceRoot.RemoveChild(node);
            }
            return nodeInfo;
        }
    }
}
