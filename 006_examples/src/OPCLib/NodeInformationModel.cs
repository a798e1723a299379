/*
 * Models a node tree in which each node holds an identifier, a name and its parent's name and
 * identifier. Folder and object nodes keep child lists, and variable nodes add a ChangedBySource
 * flag. OnNodeValueChangedEvent raises NodeValueChangedEvent, typed as plain EventHandler, so
 * handlers must cast to NodeValueChangedEventArgs.
 */
using System;
using System.Collections.Generic;

namespace SolreZo.OPCLib {
	
	public class NodeInformationModel {
	
	    public string Identifier;
	    public string NodeName;
	    public string ParentNodeName;
	    public string ParentNodeIdentifier;

		public event EventHandler NodeValueChangedEvent;
        public virtual void OnNodeValueChangedEvent(NodeValueChangedEventArgs e)
        {
           NodeValueChangedEvent?.Invoke(this, e);
        }
	}
	
	
	public class FolderInformationModel : NodeInformationModel {
	
		public List<NodeInformationModel> Nodes = new List<NodeInformationModel>();
	}
	
	
	public class ObjectInformationModel : NodeInformationModel {
	
		public List<NodeInformationModel> Nodes = new List<NodeInformationModel>();
	}	

    public class VariableInformationModel : NodeInformationModel
    {
        public bool ChangedBySource;
    }
}
