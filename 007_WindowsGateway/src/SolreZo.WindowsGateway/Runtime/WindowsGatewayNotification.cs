/*
 * Plain data record tying a message, timestamp and priority to one data value identifier.
 */
using System;

namespace SolreZo.WindowsGateway
{
    public class WindowsGatewayNotification
    {
        public string DataValueIdentifier;
        public string Message;
        public DateTime Timestamp;
        public int Priority;
    }
}
