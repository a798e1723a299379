// Stand-in for the server part of the vendor's OPC Toolbox (Calrito.OPCToolbox.Server), the OPC DA/AE (COM) server
// toolkit: application singleton, creator, DA and AE address spaces, transactions and requests, sessions, AE events.
// Called members only. In-process: a started server is held in the ServerRegistry, where the client part finds it;
// no COM registration. Licence activation always refuses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Calrito.OPCToolbox.Server
{
    public enum EnumFeature
    {
        DA_SERVER,
        AE_SERVER
    }

    public enum EnumApplicationType
    {
        EXECUTABLE
    }

    public enum EnumIoMode
    {
        NONE,
        REPORT
    }

    [Flags]
    public enum EnumAccessRights
    {
        READABLE = 1,
        READWRITEABLE = 3
    }

    public enum EnumTransactionType
    {
        READ,
        WRITE
    }

    public enum EnumSessionType
    {
        DA
    }

    public enum EnumEventType
    {
        SIMPLE = 1
    }

    public delegate int ShutdownHandler();

    public class Application
    {
        public static Application Instance { get; } = new Application();

        private readonly List<AeCategory> _categories = new List<AeCategory>();
        private string _url;

        private Application()
        {
            AddressSpaceDelimiter = '.';
        }

        public event ShutdownHandler ShutdownRequest;

        public int VersionOtb { get; set; }
        public EnumApplicationType AppType { get; set; }
        public string ClsidDa { get; set; }
        public string ProgIdDa { get; set; }
        public string VerIndProgIdDa { get; set; }
        public string ClsidAe { get; set; }
        public string ProgIdAe { get; set; }
        public string VerIndProgIdAe { get; set; }
        public string Description { get; set; }
        public string ServiceName { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int PatchVersion { get; set; }
        public int BuildNumber { get; set; }
        public string VendorInfo { get; set; }
        public uint MinUpdateRateDa { get; set; }
        public uint ClientCheckPeriod { get; set; }
        public char AddressSpaceDelimiter { get; set; }
        public char PropertyDelimiter { get; set; }
        public bool SupportDisableConditions { get; set; }
        public int IpPortHTTP { get; set; }
        public string UrlDa { get; set; }

        public Creator Creator { get; private set; }
        public DaAddressSpaceRoot DaAddressSpaceRoot { get; private set; }
        public AeAddressSpaceRoot AeAddressSpaceRoot { get; private set; }

        /// <summary>The stand-in holds no licence keys: every activation is refused.</summary>
        public int Activate(EnumFeature feature, string key)
        {
            return (int)EnumResultCode.E_FAIL;
        }

        /// <summary>The stand-in writes no trace.</summary>
        public void EnableTracing(EnumTraceGroup errorGroups, EnumTraceGroup warningGroups, EnumTraceGroup infoGroups,
            EnumTraceGroup debugGroups, string fileName, int maxFileSize, int maxBackupFiles)
        {
        }

        public int Initialize(Creator creator)
        {
            if (creator == null)
                return (int)EnumResultCode.E_FAIL;
            Creator = creator;
            DaAddressSpaceRoot = creator.CreateDaAddressSpaceRoot();
            AeAddressSpaceRoot = new AeAddressSpaceRoot();
            return (int)EnumResultCode.S_OK;
        }

        /// <summary>COM self-registration switches have nothing to register in-process.</summary>
        public int ProcessCommandLine(string commandLine)
        {
            return (int)EnumResultCode.S_OK;
        }

        public int Start()
        {
            if (Creator == null || _url != null)
                return (int)EnumResultCode.E_FAIL;
            _url = "opcda:///" + ProgIdDa + "/" + ClsidDa;
            ServerRegistry.Register(_url, Description, Creator, DaAddressSpaceRoot);
            return (int)EnumResultCode.S_OK;
        }

        public int Ready()
        {
            return _url != null ? (int)EnumResultCode.S_OK : (int)EnumResultCode.E_FAIL;
        }

        public int Stop()
        {
            if (_url == null)
                return (int)EnumResultCode.S_FALSE;
            ServerRegistry.Unregister(_url);
            _url = null;
            return (int)EnumResultCode.S_OK;
        }

        public int Terminate()
        {
            Stop();
            Creator = null;
            DaAddressSpaceRoot = null;
            AeAddressSpaceRoot = null;
            _categories.Clear();
            ShutdownRequest = null;
            return (int)EnumResultCode.S_OK;
        }

        public int AddAeCategory(AeCategory category)
        {
            if (_categories.Any(c => c.Id == category.Id))
                return (int)EnumResultCode.E_FAIL;
            _categories.Add(category);
            return (int)EnumResultCode.S_OK;
        }

        internal bool HasCategory(int id)
        {
            return _url != null && _categories.Any(c => c.Id == id);
        }
    }

    public class Creator
    {
        public virtual DaAddressSpaceElement CreateInternalDaAddressSpaceElement(string itemId, string name,
            uint userData, uint objectHandle, uint parentHandle)
        {
            return new DaAddressSpaceElement(itemId, name, userData, objectHandle, parentHandle);
        }

        public virtual DaAddressSpaceRoot CreateDaAddressSpaceRoot()
        {
            return new DaAddressSpaceRoot();
        }

        public virtual DaTransaction CreateTransaction(EnumTransactionType transactionType, DaRequest[] requests, uint sessionKey)
        {
            return new DaTransaction(transactionType, requests, sessionKey);
        }

        public virtual DaRequest CreateRequest(EnumTransactionType transactionType, uint sessionHandle,
            DaAddressSpaceElement element, int propertyId, uint requestHandle)
        {
            return new DaRequest(transactionType, sessionHandle, element, propertyId, requestHandle);
        }

        public virtual WebTemplate CreateWebTemplate()
        {
            return new WebTemplate();
        }

        public virtual DaSession CreateSession(EnumSessionType type, uint handle)
        {
            return new DaSession(type, handle);
        }

        public virtual DaAddressSpaceElement CreateDaAddressSpaceElement()
        {
            return new DaAddressSpaceElement();
        }

        public virtual AeAddressSpaceElement CreateAeAddressSpaceElement()
        {
            return new AeAddressSpaceElement();
        }
    }

    public class AddressSpaceElement
    {
        private readonly List<AddressSpaceElement> _children = new List<AddressSpaceElement>();

        public string Name { get; set; }
        public bool HasChildren { get; set; }
        public AddressSpaceElement Parent { get; private set; }

        public AddressSpaceElement[] GetChildren()
        {
            return _children.ToArray();
        }

        /// <summary>A DA element added without item id gets its parent's item id and its name, joined by the delimiter.</summary>
        public bool AddChild(AddressSpaceElement child)
        {
            if (child == null || child.Parent != null || !(this is AddressSpaceRoot || HasChildren))
                return false;
            var daChild = child as DaAddressSpaceElement;
            if (daChild != null && string.IsNullOrEmpty(daChild.ItemId))
            {
                var parentId = (this as DaAddressSpaceElement)?.ItemId;
                daChild.ItemId = string.IsNullOrEmpty(parentId)
                    ? child.Name
                    : parentId + Application.Instance.AddressSpaceDelimiter + child.Name;
            }
            child.Parent = this;
            _children.Add(child);
            return true;
        }

        public bool RemoveChild(AddressSpaceElement child)
        {
            if (child == null || !_children.Remove(child))
                return false;
            child.Parent = null;
            return true;
        }
    }

    public class AddressSpaceRoot : AddressSpaceElement
    {
    }

    public class DaAddressSpaceRoot : AddressSpaceRoot
    {
    }

    public class AeAddressSpaceRoot : AddressSpaceRoot
    {
    }

    public class DaAddressSpaceElement : AddressSpaceElement
    {
        private readonly List<Client.DaItem> _monitors = new List<Client.DaItem>();

        public DaAddressSpaceElement()
        {
            AccessRights = EnumAccessRights.READABLE;
        }

        public DaAddressSpaceElement(string itemId, string name, uint userData, uint objectHandle, uint parentHandle)
            : this()
        {
            ItemId = itemId;
            Name = name;
        }

        public string ItemId { get; set; }
        public EnumIoMode IoMode { get; set; }
        public EnumAccessRights AccessRights { get; set; }

        /// <summary>The value last reported by the application.</summary>
        public ValueQT Value { get; private set; }

        /// <summary>Reports a new value: it is kept and handed to every client item that monitors the element.</summary>
        public int ValueChanged(ValueQT value)
        {
            Value = value;
            foreach (var item in _monitors.ToArray())
                item.Deliver(value);
            return (int)EnumResultCode.S_OK;
        }

        /// <summary>Called when the first client item starts, or the last one stops, monitoring the element.</summary>
        public virtual void MonitoringChanged(bool monitored)
        {
        }

        internal void AddMonitor(Client.DaItem item)
        {
            if (_monitors.Count == 0)
                MonitoringChanged(true);
            _monitors.Add(item);
            if (Value != null)
                item.DeliverFirst(Value);
        }

        internal void RemoveMonitor(Client.DaItem item)
        {
            if (_monitors.Remove(item) && _monitors.Count == 0)
                MonitoringChanged(false);
        }
    }

    public class AeAddressSpaceElement : AddressSpaceElement
    {
        public AeAddressSpaceElement()
        {
        }

        public AeAddressSpaceElement(string name, uint userData, uint objectHandle, uint parentHandle)
        {
            Name = name;
        }

        public virtual int QueryConditions(string sourcePath, out string[] conditionNames)
        {
            conditionNames = new string[0];
            return (int)EnumResultCode.S_OK;
        }
    }

    public class AeCategory
    {
        public AeCategory(EnumEventType eventType, int id, string name)
        {
            Id = id;
        }

        public int Id { get; private set; }
    }

    public class AeEvent
    {
        public AeEvent(EnumEventType eventType, string source, int categoryId)
        {
            CategoryId = categoryId;
        }

        public int CategoryId { get; private set; }
        public int Severity { get; set; }
        public string ActorId { get; set; }
        public string Message { get; set; }
        public DateTime OccurenceTime { get; set; }
        public ArrayList AttributeValueList { get; set; }

        /// <summary>The stand-in has no AE clients to deliver to: an event of a registered category of a started server is accepted.</summary>
        public int Fire()
        {
            return Application.Instance.HasCategory(CategoryId) ? (int)EnumResultCode.S_OK : (int)EnumResultCode.E_FAIL;
        }
    }

    public class DaSession
    {
        public DaSession(EnumSessionType type, uint handle)
        {
            Handle = handle;
        }

        public uint Handle { get; private set; }

        /// <summary>Called when the client ends the session.</summary>
        public virtual void Disconnected()
        {
        }
    }

    public class DaRequest
    {
        public DaRequest(EnumTransactionType transactionType, uint sessionHandle, DaAddressSpaceElement element,
            int propertyId, uint requestHandle)
        {
            AddressSpaceElement = element;
            Result = (int)EnumResultCode.E_FAIL;
        }

        public DaAddressSpaceElement AddressSpaceElement { get; private set; }

        /// <summary>The value read, or to be written.</summary>
        public ValueQT Value { get; set; }

        /// <summary>Set by the handler; a request left unhandled fails.</summary>
        public int Result { get; set; }
    }

    public class DaTransaction
    {
        public DaTransaction(EnumTransactionType transactionType, DaRequest[] requests, uint sessionKey)
        {
            Requests = requests;
        }

        public DaRequest[] Requests { get; private set; }

        /// <summary>Without an application handler, reads answer with the value last reported.</summary>
        public virtual int HandleReadRequests()
        {
            foreach (var request in Requests.Where(r => r.AddressSpaceElement.Value != null))
            {
                request.Value = request.AddressSpaceElement.Value;
                request.Result = (int)EnumResultCode.S_OK;
            }
            return (int)EnumResultCode.S_OK;
        }

        /// <summary>Without an application handler, a write is reported as the element's new value.</summary>
        public virtual int HandleWriteRequests()
        {
            foreach (var request in Requests)
                request.Result = request.AddressSpaceElement.ValueChanged(request.Value);
            return (int)EnumResultCode.S_OK;
        }
    }

    public class WebTemplate
    {
    }
}
