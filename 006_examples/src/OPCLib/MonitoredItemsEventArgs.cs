/*
 * Event data that carries one string identifier, fixed at construction.
 */
using System;

namespace SolreZo.OPCLib {
	
	public class MonitoredItemsEventArgs : EventArgs {
	   public string Identifier { get; private set; }
	
	   public MonitoredItemsEventArgs(string identifier) {
	      Identifier = identifier;
	   }        
	}
}
