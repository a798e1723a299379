using System;
using System.Collections.Generic;
#if !(WINDOWS_PHONE || SILVERLIGHT || WINDOWS_PHONE_APP || EMBEDDED)
using SolreZo.BACnet.ToolsCommon;
#endif

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    public class BACnetObjectBase : BACnetClientCallerBase
    {
        #region member definition

        private BACnetDeviceInstanceBase _device;
        private readonly DictionaryMt<BACnetPropertyId, BACnetPropertyBase> _properties
            = new DictionaryMt<BACnetPropertyId, BACnetPropertyBase>();
        #endregion

        public BACnetObjectBase(BACnetObjectId id, BACnetString name)
        {
            ObjectId = id;
            ObjectName = name;
        }
        #region public properties

        /// <summary>
        /// unique object identificator, Type + Instance
        /// </summary>
        public BACnetObjectId ObjectId { get; internal set; }

        /// <summary>
        /// object name - any string
        /// </summary>
        [LogParam()]
        public BACnetString ObjectName { get; set; }

        /// <summary>
        /// instance number
        /// </summary>
        public uint InstanceNumber
        {
            get { return ObjectId.InstNumber; }
            set { ObjectId = new BACnetObjectId(ObjectType, value); }
        }

        /// <summary>
        /// object type
        /// </summary>
        public BACnetObjectType ObjectType
        {
            get { return ObjectId.Type; }
        }

        /// <summary>
        /// parent device of the orbject, they own objects
        /// </summary>
        [LogParam()]
        public BACnetDeviceInstanceBase Device
        {
            get { return _device; }
            internal set 
            {
                if (_device != null && _device != value)
                {
                    _device.RemoveObject(this);
                }
                if (_device != value)
                {
                    _device = value;
                    NotifyPropertyChanged("Device");
                }
            }
        }
        #endregion

        #region public methods
        
        /// <summary>
        /// Easy way to get the property object, which owns all property information
        /// </summary>
        /// <param name="id">BACNet property indentificator</param>
        /// <returns>property object</returns>
        public BACnetPropertyBase this[BACnetPropertyId id]
        {
            get 
            {
                BACnetPropertyBase result = null;
                if (_properties.ContainsKey(id))
                {
                    result = _properties[id];
                }
                return result;
            }

            protected set 
            {
                lock (_properties.SyncRoot)
                {
                    BACnetPropertyBase existing;
                    var found = _properties.TryGetValue(id, out existing);
                    if (!found || (object) existing != value)
                    {
                        if (found && existing != null)
                        {
                            existing.Object = null;
                        }
                        _properties[id] = value;
                        if (value != null)
                        {
                            value.Object = this;
                        }
                    }
                }
            }
        }

        internal void RemoveProperty(BACnetPropertyId id)
        {
            lock (_properties.SyncRoot)
            {
                BACnetPropertyBase value;
                if (_properties.TryGetValue(id, out value))
                {
                    value.Clear();
                    _properties.Remove(id);
                }
            }
        }

        public virtual void Clear()
        {
            lock (_properties.SyncRoot)
            {
                foreach (var kp in _properties)
                {
                    if (kp.Value != null)
                    {
                        kp.Value.Clear();
                    }
                }
            }
        }

        #endregion
    }
}
