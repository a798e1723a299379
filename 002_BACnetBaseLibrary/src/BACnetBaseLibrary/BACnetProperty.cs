using System;
using System.Linq;
using SolreZo.BACnet.ToolsCommon;
#if NETFX_CORE
using Windows.UI.Popups;
#endif

#if (!WINDOWS_PHONE && !SILVERLIGHT && !WINDOWS_PHONE_APP && !EMBEDDED)
#endif

namespace SolreZo.BACnet.BACnetBaseLibrary
{
    public class BACnetPropertyBase : BACnetBase
    {
        #region member definition

        private BACnetObjectBase _object;
        private UIntPtr _ptrPropertyContent;
        private BACnetPropertyContents _propertyContents;

        #endregion

        /// <summary>
        /// default property constructor without description and default index
        /// </summary>
        public BACnetPropertyBase(BACnetPropertyDescription propdescr)
        {
            PropertyDescription = propdescr;
            Index = BACnetConstants.ArrayVoidIndex;
            PropertyContents.Tag = propdescr.DataType;
            PropertyContents.Elements = 0;
        }

        /// <summary>
        /// copy constructor
        /// </summary>
        /// <param name="origin">the origin backup</param>
        /// <remarks>create all internal fields with values from the origin</remarks>
        protected BACnetPropertyBase(BACnetPropertyBase origin)
            : this(origin != null ? origin.PropertyDescription : BACnetPropertyDescription.Undefined)
        {
            if (origin != null)
            {
                Index = origin.Index;
                PropertyContents = origin.PropertyContents;
                PtrPropertyContent = origin.PtrPropertyContent;
            }
        }

        /// <summary>
        /// constructor for the API level, can be used within the higher level 
        /// (the ObjectInstanceBaseNet class)
        /// <param name="propdescr">metadata for the property</param>
        /// <param name="propertyContents"></param>
        /// <param name="arrayIndex">the actual array index of the property</param>
        /// </summary>
        protected BACnetPropertyBase(BACnetPropertyDescription propdescr,
            BACnetPropertyContents propertyContents, int arrayIndex)
        {
            PropertyDescription = propdescr;
            Index = arrayIndex;
            PropertyContents = propertyContents;
        }

        #region public properties

        /// <summary>
        /// the parent object, which owns this property
        /// </summary>
        [LogParam()]
        public BACnetObjectBase Object
        {
            get { return _object; }
            internal set
            {
                var old = _object;
                if (old != value)
                {
                    if (old != null)
                    {
                        old.RemoveProperty(PropertyId);
                    }
                    _object = value;
                    NotifyPropertyChanged("Object");
                }
            }
        }

        /// <summary>
        /// BACnet property identificator
        /// </summary>
        [LogParam()]
        public BACnetPropertyId PropertyId
        {
            get { return PropertyDescription.PropertyId; }
        }

        /// <summary>
        /// propetry data type
        /// </summary>
        [LogParam()]
        public BACnetDataType DataType
        {
            get { return PropertyDescription.DataType; }
        }

        /// <summary>
        /// Property metadata
        /// </summary>
        public BACnetPropertyDescription PropertyDescription { get; private set; }

        /// <summary>
        /// in case of array property the index in property - see BACNetConstants
        /// </summary>
        [LogParam()]
        public int Index { get; set; }

        /// <summary>
        /// is array property
        /// </summary>
        public bool IsIndexed
        {
            get { return Index != BACnetConstants.ArrayVoidIndex; }
        }

        /// <summary>
        /// is count of elements in array
        /// </summary>
        public bool IsCount
        {
            get { return (PropertyDescription.IsArray || PropertyDescription.IsList) && Index == BACnetConstants.ArrayCount; }
        }

        /// <summary>
        /// flag indicating whether the property contains valid data
        /// </summary>
        public bool HasData { get { return PropertyContents.Buffer != null; } }

        /// <summary>
        /// pointer to native data content for BACnet stack, which allocate internaly memory
        /// and create structure using the pointer
        /// </summary>
        public UIntPtr PtrPropertyContent { get { return _ptrPropertyContent; } set { _ptrPropertyContent = value; } }

        /// <summary>
        /// part of native buffer, which holds additional property data
        /// </summary>
        public BACnetPropertyContents PropertyContents
        {
            get { return _propertyContents ?? (_propertyContents = new BACnetPropertyContents()); }
            set { _propertyContents = value; }
        }
        #endregion

        #region public methods

        public virtual void Clear()
        {
        }
        #endregion
    }
}
