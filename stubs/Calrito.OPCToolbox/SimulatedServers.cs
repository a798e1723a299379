// Stand-in for remote OPC DA servers on the network: the DaServer entries of SimulatedOpcServers.xml (beside this dll, or the file named by OPC_SIM_SERVERS), registered on first use of ServerRegistry, each an address space of its folders and items with their values.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Calrito.OPCToolbox.Server;

namespace Calrito.OPCToolbox
{
    internal static class SimulatedServers
    {
        private static readonly object Lock = new object();
        private static bool _registered;

        public static void EnsureRegistered()
        {
            lock (Lock)
            {
                if (_registered)
                    return;
                _registered = true;
                var file = Environment.GetEnvironmentVariable("OPC_SIM_SERVERS");
                if (string.IsNullOrEmpty(file))
                    file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(SimulatedServers).Assembly.CodeBase).LocalPath), "SimulatedOpcServers.xml");
                if (!File.Exists(file))
                    return;
                foreach (var description in XDocument.Load(file).Root.Elements("DaServer"))
                {
                    var root = new DaAddressSpaceRoot();
                    foreach (var folderElement in description.Elements("Folder"))
                    {
                        var folder = new DaAddressSpaceElement { Name = (string)folderElement.Attribute("Name"), HasChildren = true };
                        root.AddChild(folder);
                        foreach (var itemElement in folderElement.Elements("Item"))
                        {
                            var item = new DaAddressSpaceElement { Name = (string)itemElement.Attribute("Name") };
                            folder.AddChild(item);
                            var value = Convert.ChangeType((string)itemElement.Attribute("Value"), Type.GetType("System." + (string)itemElement.Attribute("Type"), true), CultureInfo.InvariantCulture);
                            item.ValueChanged(new ValueQT(value, EnumQuality.GOOD, DateTime.Now));
                        }
                    }
                    ServerRegistry.Register((string)description.Attribute("Url"), (string)description.Attribute("Description"), new Creator(), root);
                }
            }
        }
    }
}
