/*
 * Event data pairing a node name with its new value, passed to subscribers by
 * NodeInformationModel.OnNodeValueChangedEvent.
 */
using System;

namespace SolreZo.OPCLib
{
	public class NodeValueChangedEventArgs : EventArgs
    {
	   public NodeValueChangedEventArgs(string nodeName, Object value)
       {
	      NodeName = nodeName;
          Value = value;
	   }
       public string NodeName { get; private set; }
       public Object Value { get; private set; }
    }
}
