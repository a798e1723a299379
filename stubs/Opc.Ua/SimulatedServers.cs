// Stand-in for remote OPC UA servers on the network: the UaServer entries of SimulatedOpcServers.xml (beside this dll, or the file named by OPC_SIM_SERVERS), started in this process on first use of ServerRegistry, each serving its folders of variables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Opc.Ua.Configuration;

namespace Opc.Ua.Server
{
    internal static class SimulatedServers
    {
        private static readonly object s_lock = new object();
        private static bool s_started;

        public static void EnsureStarted()
        {
            lock (s_lock)
            {
                if (s_started)
                    return;
                s_started = true;
                string file = Environment.GetEnvironmentVariable("OPC_SIM_SERVERS");
                if (string.IsNullOrEmpty(file))
                    file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SimulatedServers).Assembly.CodeBase).LocalPath), "SimulatedOpcServers.xml");
                if (!File.Exists(file))
                    return;
                foreach (XElement description in XDocument.Load(file).Root.Elements("UaServer"))
                {
                    MessageSecurityMode securityMode = (MessageSecurityMode)Enum.Parse(typeof(MessageSecurityMode), (string)description.Attribute("SecurityMode"));
                    ApplicationConfiguration configuration = new ApplicationConfiguration
                    {
                        ApplicationName = (string)description.Attribute("Name"),
                        ApplicationType = ApplicationType.Server,
                        ServerConfiguration = new ServerConfiguration
                        {
                            BaseAddresses = new StringCollection { (string)description.Attribute("EndpointUrl") },
                            SecurityPolicies = new ServerSecurityPolicyCollection { new ServerSecurityPolicy { SecurityMode = securityMode, SecurityPolicyUri = securityMode == MessageSecurityMode.None ? SecurityPolicies.None : SecurityPolicies.Basic256Sha256 } }
                        }
                    };
                    configuration.Validate(ApplicationType.Server).Wait();
                    new ApplicationInstance { ApplicationConfiguration = configuration }.Start(new SimulatedServer(description)).Wait();
                }
            }
        }
    }

    internal class SimulatedServer : StandardServer
    {
        private readonly XElement m_description;

        public SimulatedServer(XElement description) { m_description = description; }

        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new MasterNodeManager(server, configuration, null, new SimulatedNodeManager(server, configuration, m_description));
        }
    }

    internal class SimulatedNodeManager : CustomNodeManager2
    {
        private readonly XElement m_description;

        public SimulatedNodeManager(IServerInternal server, ApplicationConfiguration configuration, XElement description)
            : base(server, configuration, configuration.ApplicationUri)
        {
            m_description = description;
        }

        public override void CreateAddressSpace(IDictionary<NodeId, IList<IReference>> externalReferences)
        {
            IList<IReference> objects;
            if (!externalReferences.TryGetValue(ObjectIds.ObjectsFolder, out objects))
                externalReferences[ObjectIds.ObjectsFolder] = objects = new List<IReference>();
            foreach (XElement folderElement in m_description.Elements("Folder"))
            {
                FolderState folder = new FolderState(null);
                foreach (XElement variableElement in folderElement.Elements("Variable"))
                {
                    string name = (string)variableElement.Attribute("Name");
                    BaseDataVariableState variable = new BaseDataVariableState(folder) { BrowseName = new QualifiedName(name, NamespaceIndex), DisplayName = name, AccessLevel = AccessLevels.CurrentRead, UserAccessLevel = AccessLevels.CurrentRead };
                    variable.Value = Convert.ChangeType((string)variableElement.Attribute("Value"), Type.GetType("System." + (string)variableElement.Attribute("Type"), true), CultureInfo.InvariantCulture);
                    variable.StatusCode = StatusCodes.Good;
                    variable.Timestamp = DateTime.UtcNow;
                    folder.AddChild(variable);
                }
                string folderName = (string)folderElement.Attribute("Name");
                folder.Create(SystemContext, New(SystemContext, folder), new QualifiedName(folderName, NamespaceIndex), folderName, true);
                folder.AddReference(ReferenceTypeIds.Organizes, true, ObjectIds.ObjectsFolder);
                objects.Add(new NodeStateReference(ReferenceTypeIds.Organizes, false, folder.NodeId));
                AddPredefinedNode(SystemContext, folder);
            }
        }
    }
}
