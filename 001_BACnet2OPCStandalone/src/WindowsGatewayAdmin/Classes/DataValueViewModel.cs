using System.Xml;

namespace WindowsGatewayAdmin
{
    public class DataValueViewModel : ViewModel
    {
        public string Identifier { get; private set; }

        public DataValueViewModel(XmlNode node, ObjectViewModel parent)
        {
            Parent = parent;
            XMLNode = node;
            if (node == null)
            {
                Identifier = string.Empty;
                DisplayName = "loading...";
                return;
            }

            Identifier = GetChildText(node, "Identifier");
            DisplayName = Identifier?.Substring(Identifier.LastIndexOf(';') + 1);
            ToolTip = Identifier;
        }
    }
}
