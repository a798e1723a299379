/*
 * Shows one data value in the tree, named by the part of its identifier after the last semicolon,
 * or by the whole identifier when there is none.
 */
using System.Xml;

namespace WindowsGatewayAdmin
{
    public class DataValueViewModel : ItemViewModel
    {
        public DataValueViewModel(XmlNode node, ObjectViewModel parent) : base(node, parent)
        {
            if (node == null)
                Identifier = string.Empty;
            else
                DisplayName = Identifier?.Substring(Identifier.LastIndexOf(';') + 1);
        }
    }
}
