/*
 * Represents one object of a remote device and turns the client's asynchronous answers into
 * blocking calls. Invoke gives each request an invoke id, registers a BACnetInvokeProperty under
 * it, sends the request through BACnetClient and waits. The answer callbacks move to a pool task,
 * take the entry out of the pending table, record received properties through the indexer, signal
 * the waiting call, raise the matching event and release the invoke id. Datapoints map each
 * property to a native handle kept in a dictionary that is locked for each change, and
 * OnDatapointValue feeds COV or polled values into the same property cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.CliBACnetWrapper;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// A BACnet object of a remote device: reads and writes its properties and registers COV datapoints.
    /// </summary>
    public class BACnetObject : BACnetObjectBase
    {
        #region Private fields

        /// <summary>
        /// Keyed by property only, so one handle exists per property; the array index given at
        /// registration is not part of the key.
        /// </summary>
        private readonly Dictionary<BACnetPropertyId, IntPtr> _registeredDatapoints = new Dictionary<BACnetPropertyId, IntPtr>();

        #endregion

        #region Events

        public event EventHandler<BACnetReceiveReadPropertyAnswerEventArgs> ReceivedReadPropertyAnswer;

        public event EventHandler<BACnetReadPropertyMultipleCompleteEventArgs> ReceivedReadPropertyMultipleComplete;

        public event EventHandler<BACnetWritePropertyAnswerEventArgs> ReceivedWritePropertyAnswer;

        public event EventHandler<BACnetReceivedDatapointValueEventArgs> ReceivedDatapointValueCallback;

        #endregion

        public BACnetObject(BACnetObjectId id, BACnetString name)
            : base(id, name)
        {
        }

        /// <summary>
        /// The registered datapoints by property
        /// </summary>
        public IDictionary<BACnetPropertyId, IntPtr> RegisteredDatapoints
        {
            // Returns the live dictionary rather than a copy; RegisterDatapoint and
            // UnregisterDatapoint change it while holding a lock on it.
            get { return _registeredDatapoints; }
        }

        #region Read/Write

        public bool ReadProperty(BACnetPropertyId propertyId)
        {
            // WaitTurns follows BACnetObjectFactory.TimeOut; e.g. 10000 ms gives 100 turns of 100
            // ms.
            return ReadProperty(propertyId, BACnetObjectFactory.WaitTurns);
        }

        public bool ReadProperty(BACnetPropertyId propertyId, int waitTurns)
        {
            // Invoke calls the lambda with the allocated invoke id and the device address, and it
            // must return that same id for the request to count as sent.
            return Invoke("BACnetObject.ReadProperty", new BACnetInvokeProperty { PropertyId = propertyId, WaitTurns = waitTurns },
                (invokeId, addr) => BACnetClient.ReadProperty(invokeId, this, addr, ObjectId, (int)propertyId.EnumValue, BACnetConstants.ArrayVoidIndex));
        }

        public bool ReadAllPropertyDataContents(BACnetPropertyId propertyId, int waitTurns)
        {
            return Invoke("BACnetObject.ReadAllPropertyDataContents", new BACnetInvokeProperty { PropertyId = propertyId, WaitTurns = waitTurns },
                (invokeId, addr) => BACnetClient.ReadAllPropertyDataContents(invokeId, this, addr, ObjectId, (int)propertyId.EnumValue, BACnetConstants.ArrayVoidIndex));
        }

        /// <summary>
        /// Reads all properties of the object with one ReadPropertyMultiple
        /// </summary>
        public bool ReadPropertyMultipleAll(int waitTurns)
        {
            var calls = new List<ReadPropertyCall> { new ReadPropertyCall { ObjectId = ObjectId, PropertyId = eBACnetPropertyId.PROP_ALL } };
            return Invoke("BACnetObject.ReadPropertyMultipleAll", new BACnetInvokeProperty { PropertyId = eBACnetPropertyId.PROP_ALL, WaitTurns = waitTurns },
                (invokeId, addr) => BACnetClient.ReadPropertyMultiple(invokeId, this, addr, calls));
        }

        public bool WriteProperty(eBACnetPriorityLevel priority, BACnetPropertyId propertyId, BACnetPropertyContents contents, int index, int waitTurns, object tag)
        {
            return Invoke("BACnetObject.WriteProperty", new BACnetInvokeProperty { PropertyId = propertyId, WaitTurns = waitTurns, Tag = tag },
                (invokeId, addr) => BACnetClient.WriteProperty(invokeId, this, addr, ObjectId, propertyId, index, priority, contents));
        }

        public bool WriteProperty(eBACnetPriorityLevel priority, BACnetPropertyId propertyId, object value, BACnetDataType dataType, int waitTurns, object tag)
        {
            var contents = new BACnetPropertyContents().SetContent(value, dataType, 1);
            return WriteProperty(priority, propertyId, contents, BACnetConstants.ArrayVoidIndex, waitTurns, tag);
        }

        private bool Invoke(string function, BACnetInvokeProperty invoke, Func<IntPtr, BACnetAddress, IntPtr> request)
        {
            // LastError is cleared first, so after a false return it holds this call's error, or
            // stays null when the client is not connected or the object has no device.
            LastError = null;
            var device = Device;
            if (!BACnetObjectFactory.IsConnected || device == null)
            {
                return false;
            }
            invoke.InvokeId = BACnetClient.GetInvokeId();
            invoke.Timestamp = DateTime.UtcNow;
            invoke.DeviceInstNumber = device.InstNumber;
            bool ret;
            // The pending entry is locked while it is registered, sent and awaited; the answer
            // handlers lock the same object after taking it out of the table.
            lock (invoke)
            {
                // A second entry for an id that is still pending throws DuplicateInvokeIdException
                // instead of returning false.
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke))
                {
                    throw new DuplicateInvokeIdException(invoke.InvokeId);
                }
                // A return value other than the invoke id means the request failed, so the entry
                // and the id are given back and the client's last direct error is reported with
                // the caller's tag.
                if (request(invoke.InvokeId, device.Addr) != invoke.InvokeId)
                {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this, function, LastError, invoke.Tag);
                    return false;
                }
                ret = invoke.Wait();
                // When Wait returns true, the result depends on invoke.Error: an error answer
                // still makes the call return false.
                if (ret)
                {
                    LastError = invoke.Error;
                    ret = invoke.Error == null;
                }
                else if (BACnetInvoke.RemoveInvoke(invoke))
                {
                    // RemoveInvoke succeeds only if no answer handler took the entry first. In
                    // that case the request is canceled and a TIMEOUT error is reported; otherwise
                    // a late answer owns the entry and no timeout is reported.
                    BACnetClient.CancelInvoke(invoke.InvokeId);
                    LastError = BACnetObjectFactory.CreateTimeoutError(function);
                    BACnetObjectFactory.ReportError(this, function, LastError, invoke.Tag);
                }
            }
            return ret;
        }

        #endregion

        #region Datapoints

        public bool RegisterDatapoint(BACnetPropertyId propertyId, int index, bool subscribeCov, uint lifetime, bool poll, uint pollInterval,
                                      double increment, eBACnetClientSubscribeMode subscribeMode)
        {
            LastError = null;
            var device = Device;
            if (!BACnetObjectFactory.IsConnected || device == null)
            {
                return false;
            }
            // The check and the native registration run under one lock so two threads cannot
            // register the same property twice.
            lock (_registeredDatapoints)
            {
                if (_registeredDatapoints.ContainsKey(propertyId))
                {
                    // An already registered property counts as success; the other arguments of
                    // this call are ignored.
                    return true;
                }
                var handle = BACnetClient.RegisterDataPoint(device.InstNumber, ObjectId, propertyId, index, subscribeCov, lifetime, poll, pollInterval,
                                                            increment, subscribeMode, OnDatapointValue, null);
                if (handle == IntPtr.Zero)
                {
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this, "BACnetObject.RegisterDatapoint", LastError);
                    return false;
                }
                _registeredDatapoints[propertyId] = handle;
            }
            return true;
        }

        public bool UnregisterDatapoint(BACnetPropertyId propertyId)
        {
            IntPtr handle;
            lock (_registeredDatapoints)
            {
                if (!_registeredDatapoints.TryGetValue(propertyId, out handle))
                {
                    return false;
                }
                // The entry is removed under the lock, but the native unregister runs after
                // releasing it, so a slow client call does not block other registrations.
                _registeredDatapoints.Remove(propertyId);
            }
            return BACnetClient.UnregisterDataPoint(handle);
        }

        public void UnregisterAllDatapoints()
        {
            List<BACnetPropertyId> propertyIds;
            lock (_registeredDatapoints)
            {
                // Keys are copied first because UnregisterDatapoint takes the same lock and
                // changes the dictionary; properties registered after the copy stay registered.
                propertyIds = _registeredDatapoints.Keys.ToList();
            }
            foreach (var propertyId in propertyIds)
            {
                UnregisterDatapoint(propertyId);
            }
        }

        private void OnDatapointValue(uint devId, BACnetObjectId objId, BACnetPropertyBase prop, BACnetErrorReply err, bool valuePolled)
        {
            // && binds tighter than ||, so this returns for values of another object or when
            // neither a property nor an error arrived; devId is not checked.
            if (objId != ObjectId || prop == null && err == null)
            {
                return;
            }
            if (prop != null)
            {
                this[prop.PropertyId] = new BACnetProperty(prop);
            }
            if (err != null)
            {
                LastError = err;
                BACnetObjectFactory.ReportError(this, "BACnetObject.ReceivedDatapointValue", err);
            }
            // The event fires for property updates and errors alike; PropertyId is Undefined when
            // only an error came.
            ReceivedDatapointValueCallback?.Invoke(this, new BACnetReceivedDatapointValueEventArgs(prop?.PropertyId ?? BACnetPropertyId.Undefined, err, valuePolled));
        }

        #endregion

        #region BACnetClientCallerBase

        public override void ReceiveReadPropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err)
        {
            // The callback returns at once and the work runs on a pool task, so the client's
            // callback thread is not held by locks or event handlers.
            Task.Factory.StartNew(() => DoReceivePropertyAnswer(invokeId, prop, err, false));
        }

        public override void ReceiveWritePropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err)
        {
            Task.Factory.StartNew(() => DoReceivePropertyAnswer(invokeId, prop, err, true));
        }

        public override void ReceiveReadPropertyMultipleComplete(IntPtr invokeId, List<ReadPropertyCall> readProps, BACnetErrorReply err)
        {
            Task.Factory.StartNew(() => DoReceiveReadPropertyMultipleComplete(invokeId, readProps, err));
        }

        private void DoReceivePropertyAnswer(IntPtr invokeId, BACnetPropertyBase prop, BACnetErrorReply err, bool isWrite)
        {
            // If the entry was already removed, e.g. after a timeout in Invoke, there is nothing
            // to lock or signal, but the property cache, error report and event still happen.
            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke))
            {
                // Monitor.Enter and Exit are used instead of lock because the lock is taken only
                // when an entry exists.
                Monitor.Enter(tmpInvoke);
            }
            var invoke = tmpInvoke as BACnetInvokeProperty;
            try
            {
                // Only read answers update the cache; a write answer's property is passed on in
                // the event but not stored.
                if (prop != null && !isWrite)
                {
                    this[prop.PropertyId] = new BACnetProperty(prop);
                }
                if (err != null)
                {
                    BACnetObjectFactory.ReportError(this, isWrite ? "BACnetObject.ReceiveWritePropertyAnswer" : "BACnetObject.ReceiveReadPropertyAnswer",
                                                    err, invoke?.Tag);
                }
                tmpInvoke?.SignalReply(err);
            }
            finally
            {
                if (tmpInvoke != null)
                {
                    Monitor.Exit(tmpInvoke);
                }
            }
            if (isWrite)
            {
                ReceivedWritePropertyAnswer?.Invoke(this, new BACnetWritePropertyAnswerEventArgs(
                    invoke?.PropertyId ?? prop?.PropertyId ?? BACnetPropertyId.Undefined, prop, err, invoke?.Tag));
            }
            else
            {
                ReceivedReadPropertyAnswer?.Invoke(this, new BACnetReceiveReadPropertyAnswerEventArgs(prop, err));
            }
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        private void DoReceiveReadPropertyMultipleComplete(IntPtr invokeId, List<ReadPropertyCall> readProps, BACnetErrorReply err)
        {
            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke))
            {
                Monitor.Enter(tmpInvoke);
            }
            try
            {
                if (readProps != null)
                {
                    foreach (var call in readProps.Where(c => c.Result != null))
                    {
                        this[call.Result.PropertyId] = new BACnetProperty(call.Result);
                    }
                }
                if (err != null)
                {
                    BACnetObjectFactory.ReportError(this, "BACnetObject.ReceiveReadPropertyMultipleComplete", err);
                }
                // Unlike the single-property path, the event is raised while the entry is locked
                // and before the waiting caller is signaled, so handlers see the stored properties
                // before ReadPropertyMultipleAll returns.
                ReceivedReadPropertyMultipleComplete?.Invoke(this, new BACnetReadPropertyMultipleCompleteEventArgs(readProps, err));
                tmpInvoke?.SignalReply(err);
            }
            finally
            {
                if (tmpInvoke != null)
                {
                    Monitor.Exit(tmpInvoke);
                }
            }
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        #endregion

        /// <summary>
        /// Adds the requested property and the caller's tag to the pending entry so the answer
        /// handlers can fill in event arguments and error reports.
        /// </summary>
        private class BACnetInvokeProperty : BACnetInvoke
        {
            public BACnetPropertyId PropertyId { get; set; }

            public object Tag { get; set; }
        }
    }
}
