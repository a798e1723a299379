/*
 * Holds one BACnet device for the gateway: its identifier, device instance, object models, last
 * poll time and state text. The COV-time methods pass through to the device instance and return
 * false when it is null. ReadPropMultipleSupported finds the device's own object in the list,
 * rereads its protocol-services-supported property and returns one bit of it.
 */
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.BACnetObjectLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Linq;

namespace SolreZo.WindowsGateway
{
    /// <summary>
    /// The purpose of this model is to hold the properties of BACnet devices
    /// These Include: State, LastPollRequest
    /// </summary>
    public class BACnetDeviceModel
    {
        public string Identifier;
        public BACnetDeviceInstance Object;

        public List<BACnetObjectModel> Objects = new List<BACnetObjectModel>();
        public DateTime LastPollRequest = DateTime.MinValue;
        public EDeviceState State = EDeviceState.Undefined;
        public string StateMessage = "State is unknown";

        public bool SetFixSubscribeCovTime(uint hour, uint minute, uint second)
        {
            // With no device instance there is nothing to configure, so false is returned instead
            // of throwing.
            if (Object != null)
                return Object.SetFixSubscribeCovTime(hour, minute, second);
            return false;
        }

        public bool DeleteFixSubscribeCovTime()
        {
            if (Object != null)
                return Object.DeleteFixSubscribeCovTime();
            return false;
        }

        public bool ReadPropMultipleSupported
        {
            get
            {
                // Needs both the instance and at least one object model; otherwise the result is
                // false.
                if (this.Object != null && Objects.Count > 0)
                {
                    // Matches on the instance's DeviceObjectId and skips models whose Object is
                    // null.
                    var deviceObject = Objects.FirstOrDefault(o => o.Object != null && o.Object.ObjectId.Equals(this.Object.DeviceObjectId))?.Object;
                    if (deviceObject != null)
                    {
                        deviceObject.ReadAllPropertyDataContents((BACnetPropertyId)eBACnetPropertyId.PROP_PROTOCOL_SERVICES_SUPPORTED, 100);
                        var propertyBase = deviceObject[(BACnetPropertyId)eBACnetPropertyId.PROP_PROTOCOL_SERVICES_SUPPORTED];
                        BACnetProperty property = new BACnetProperty(propertyBase);
                        if (propertyBase != null)
                        {
                            var bs = property.DataToBitString;
                            // Any missing step along the way, including an absent bit string, also
                            // gives false.
                            if (bs != null)
                                return bs[14];
                        }
                    }
                }
                return false;
            }
        }

    }
}
