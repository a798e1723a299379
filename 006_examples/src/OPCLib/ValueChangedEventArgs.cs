/*
 * Carries one batch of data changes. DataValueDescription holds a node's value, status text and
 * both timestamps, and ValueChangedEventArgs starts with an empty list that UAClient fills, one
 * entry per notification.
 */
using System;
using System.Collections.Generic;

namespace SolreZo.OPCLib
{
    public class DataValueDescription
    {
        public string NodeId;
        public object Value;
        public string StatusCode;
        public DateTime ServerTimeStamp;
        public DateTime SourceTimeStamp;
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public List<DataValueDescription> ValueDescriptions;

        public ValueChangedEventArgs()
        {
            ValueDescriptions = new List<DataValueDescription>();
        }
    }
}
