/*
 * Represents one remote BACnet device and runs confirmed requests against it: reading the object
 * list, APDU properties and supported services, backup and restore, reinitialisation,
 * communication control, event, alarm and enrollment summaries, alarm acknowledgement, and object
 * creation and deletion. Each request takes an invoke id from BACnetClient and registers a
 * BACnetInvoke subclass in the shared invoke table. It then sends the request and calls Wait on
 * that record while holding the record's monitor. The client's Receive* overrides pass each answer
 * to a thread-pool task that removes or looks up the record, enters the same monitor, stores the
 * answer data on the record and calls SignalReply to release the waiter. Object loading instead
 * sends Who-Has and polls two pending-search fields that ReceiveIHave clears, and network-layer
 * table requests go through a nested caller that waits on its own monitor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.CliBACnetWrapper;

using BACnetNetworkManagementMessageBase = SolreZo.BACnet.BACnetBaseLibrary.BACnetNetworkManagementMessageBase;
using eClientSubscribeMode = SolreZo.BACnet.BACnetBaseLibrary.eBACnetClientSubscribeMode;

namespace SolreZo.BACnet.BACnetObjectLibrary {
    /// <summary>
    /// Encapsulates a BACnet device instance.
    /// (and visible on the ObjectLibrary Level)
    /// </summary>
    public class BACnetDeviceInstance : BACnetDeviceInstanceBase {
        /// <summary>
        /// Backing field for LockBackupRestore. The object is created on first access and is then
        /// used to serialise Backup, Restore and ReinitializeDevice on this instance.
        /// </summary>
        private object _lockBackupRestore;

        /// <summary>
        /// Name that LoadObject(BACnetString, int) is searching for with Who-Has. ReceiveIHave sets
        /// it to null when a matching I-Have arrives, and the polling loop in LoadObject treats
        /// null as success.
        /// </summary>
        private string _invokedObjectName;

        #region [BackupRestoreProgress - Event] ================================================

        /// <summary>
        /// Backup- or Restore-Progress Notification.
        /// </summary>
        public event EventHandler<BACnetBackupRestoreProgressEventArgs> BackupRestoreProgress;

        #endregion [BackupRestoreProgress - Event] =============================================

        #region [ReadObjIdArrayProgress - Event] ===============================================

        /// <summary>
        /// Indicates the progress of reading the object ID array property.
        /// </summary>
        public event EventHandler<BACnetReadObjIdArrayProgressEventArgs> ReadObjIdArrayProgress;

        #endregion [ReadObjIdArrayProgress - Event] ============================================

        #region [ReceivedAlarm - Event] ========================================================

        /// <summary>
        /// Indicates that an unconfirmed event notification or an event notification has been received.
        /// </summary>
        public event EventHandler<BACnetReceivedAlarmEventArgs> ReceivedAlarm;

        #endregion [ReceivedAlarm - Event] =====================================================

        #region [ReceivedAcknowledgeAlarmComplete - Event] =====================================

        /// <summary>
        /// Indicates that an acknowledge alarm was received from a remote device.
        /// </summary>
        public event EventHandler<BACnetReceivedAcknowledgeAlarmCompleteEventArgs> ReceivedAcknowledgeAlarmComplete;

        #endregion [ReceivedAcknowledgeAlarmComplete - Event] ==================================

        #region [ReceivedEventInformation - Event] =============================================

        /// <summary>
        /// Indicates that a complex acknowledge event information was received from a remote device.
        /// </summary>
        public event EventHandler<BACnetReceivedEventInformationEventArgs> ReceivedEventInformation;

        #endregion [ReceivedEventInformation - Event] ==========================================

        #region [ReceivedAlarmSummary - Event] =================================================

        /// <summary>
        /// Indicates that a complex acknowledge alarm summary was received from a remote device.
        /// </summary>
        public event EventHandler<BACnetReceivedAlarmSummaryEventArgs> ReceivedAlarmSummary;

        #endregion [ReceivedAlarmSummary - Event] ==============================================

        #region [ReceivedEnrollmentSummary - Event] ============================================

        /// <summary>
        /// Indicates that a complex acknowledge enrollment summary was received from a remote device.
        /// </summary>
        public event EventHandler<BACnetReceivedEnrollmentSummaryEventArgs> ReceivedEnrollmentSummary;

        #endregion [ReceivedEnrollmentSummary - Event] =========================================

        #region [Confirmed Event-Notifications] ================================================

        /// <summary>
        /// Indicates that an answer to create object request has been received from a remote device.
        /// </summary>
        public event EventHandler<BACnetCreateOrDeleteObjectAnswerEventArgs> ReceivedCreateOrDeleteObjectAnswer;

        #endregion [Confirmed Event-Notifications] =============================================


        #region [ReceivedNetworkManagementMessageAnswer - Event] ===============================

        /// <summary>
        /// Indicates that an answer on a network managment message has been received from a remote device.
        /// </summary>
        public event EventHandler<BACnetNetworkManagementMessageAnswerEventArgs> ReceivedNetworkManagementMessageAnswer;

        #endregion [ReceivedNetworkManagementMessageAnswer - Event] ===========================



        #region [CurrentBackupRestoreInvoke - Property(private)] ================================

        /// <summary>
        /// True while a backup or restore invoke is recorded. Backup and Restore set the record
        /// before sending. It is cleared when the send fails or when DoReceiveBackupRestoreProgress
        /// handles a progress call that carries an error, finished or aborted. If Wait returns
        /// before such a call arrives, the record stays set, and the next Backup or Restore throws.
        /// </summary>
        public bool BackupRestoreInProgress {
            get { return CurrentBackupRestoreInvoke != null; }
        }

        /// <summary>
        /// Shared by Backup, Restore, CancelBackupRestore and the progress handler.
        /// CancelBackupRestore reads it without taking LockBackupRestore, so a cancel can be issued
        /// while Backup or Restore holds that lock during its wait.
        /// </summary>
        private BACnetInvokeBackupRestore CurrentBackupRestoreInvoke {  get; set; }

        private object LockBackupRestore { get { return _lockBackupRestore ?? (_lockBackupRestore = new object()); } }

        #endregion [CurrentBackupRestoreInvoke - Property(private)] =============================

        #region [DeviceObjectId - Property] ====================================================

        /// <summary>
        /// Gets the device object identifier.
        /// </summary>
        public BACnetObjectId DeviceObjectId { get { return new BACnetObjectId(eBACnetObjectType.OBJECT_DEVICE, InstNumber); } }

        #endregion [DeviceObjectId - Property] =================================================

        #region [ServicesSupported - Property] =================================================

        /// <summary>
        /// Gets the services supported.
        /// </summary>
        public BACnetBitString ServicesSupported { get; private set; }

        #endregion [ServicesSupported - Property] ==============================================

        #region [IpEndPoint - Property] ========================================================

        /// <summary>
        /// Gets the ip end point.
        /// </summary>
        public IPEndPoint IpEndPoint {
            // The endpoint is rebuilt from Addr on every read, so changes to Addr show here at
            // once. The setter replaces Addr with a new address built from the endpoint, passing 0
            // as the second argument.
            get { return BACnetObjectFactory.CreateIpEndPoint(Addr); }
            set { Addr = BACnetObjectFactory.CreateBACnetAddress(value, 0); }
        }

        #endregion [IpEndPoint - Property] =====================================================

        #region [Indexer<BACnetServices>] ======================================================

        /// <summary>
        /// Gets a value indicating whether the specified service is supported.
        /// </summary>
        /// <param name="service">The service.</param>
        /// <returns>True, false or null if no Services are supported.</returns>
        public bool? this[eBACnetServiceBits service] {
            get {
                bool? ret = null;
                if (ServicesSupported != null) {
                    // The length check turns an out-of-range service bit into false instead of an
                    // index error. For example, with a 40-bit string, service 45 gives false and
                    // service 12 returns bit 12. The result is null only when
                    // LoadServicesSupported has never stored a bit string or has stored null.
                    ret = ServicesSupported.Length > (int)service && ServicesSupported[(int)service];
                }
                return ret;
            }
        }

        #endregion [Indexer<BACnetServices>] ===================================================

        #region [_invokedWhoHasId - Field] ============================================================

        /// <summary>
        /// Object id that a Who-Has by id is waiting for. Undefined means no search by id is
        /// pending. LoadObjectWithoutReregistering polls this field until it changes, and
        /// ReceiveIHave resets it when the matching I-Have arrives.
        /// </summary>
        private BACnetObjectId _invokedWhoHasId = BACnetObjectId.Undefined;

        #endregion [_invokedWhoHasId - Field] =============================================================

        #region [Constructors] =================================================================

        /// <summary>
        /// Initializes a new instance of the <see cref="BACnetDeviceInstance"/> class.
        /// </summary>
        public BACnetDeviceInstance() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BACnetDeviceInstance"/> class from a base device instance.
        /// </summary>
        /// <param name="basDev">The base device instance to copy from.</param>
        public BACnetDeviceInstance(BACnetDeviceInstanceBase basDev) {
            // Copies the state of the given base instance into this one. A null argument raises
            // NullReferenceException here.
            basDev.CopyTo(this);
        }

        #endregion [Constructors] ==============================================================

        #region [ReadAllObjectIds] =============================================================

        /// <summary>
        /// Reads all object ids.
        /// </summary>
        /// <returns></returns>
        public List<BACnetObjectId> ReadAllObjectIds() {
            // Uses the factory-wide default number of wait turns.
            return ReadAllObjectIds(BACnetObjectFactory.WaitTurns);
        }

        /// <summary>
        /// Reads all object ids.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <returns></returns>
        public List<BACnetObjectId> ReadAllObjectIds(int waitTurns) {
            List<BACnetObjectId> ret;
            if (BACnetObjectFactory.IsConnected) {
                int repeat = 0;
                // Tries at most five times: one call plus up to four repeats. A retry happens only
                // while the result is null and the read was not cancelled. Because the read is the
                // first operand of &&, it runs on every test. Trace: null, null, null, null gives
                // repeat 1 to 4, then the fifth null result fails repeat < 4 and the loop exits
                // with null.
                while (((ret = ReadObjIdArray((int) eBACnetPropertyId.PROP_OBJECT_LIST, waitTurns, out var isAborted)) == null) && !isAborted && repeat < 4) {
                    repeat++;
                }
            }
            else {
                // Being disconnected throws instead of returning null, so every LoadAllObjects*
                // caller throws in this case.
                throw new BACnetObjectLibraryException("Client not connected!");
            }
            return ret;
        }

        /// <summary>
        /// Convenience overload using the factory's default wait turns.
        /// </summary>
        private List<BACnetObjectId> ReadObjIdArray(int propId, out bool isCanceled) {
            return ReadObjIdArray(propId, BACnetObjectFactory.WaitTurns, out isCanceled);
        }

        /// <summary>
        /// Reads an object-identifier array property of the device object. It first asks for the
        /// whole array in one ReadProperty. If the device answers with an error, it falls back to
        /// ReadObjIdArrayStepByStep, which reads the length and then each element. The list is
        /// returned only when no error remains and nothing cancelled the read, otherwise null.
        /// isCanceled tells ReadAllObjectIds not to retry.
        /// </summary>
        private List<BACnetObjectId> ReadObjIdArray(int propId, int waitTurns, out bool isCanceled) {
            isCanceled = false;
            var ret = new List<BACnetObjectId>();
            BACnetErrorReply lastError = null;
            LastError = null;
            // Index -1 marks this invoke as the whole-array request. DoReceiveReadObjIdArrayAnswer
            // uses that mark to keep the error of this request out of the generic error report,
            // because the element-by-element fallback follows.
            var invokeReadObjIdArray = new BACnetInvokeReadObjIdArray {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                PropertyId = (eBACnetPropertyId)propId,
                Index = -1
            };
            // The monitor is held across registration, send and wait. The answer handler enters
            // the same monitor before storing data on the record, so it can only write while this
            // thread is inside Wait or has left the block.
            lock (invokeReadObjIdArray) {
                // AddInvoke returns false when the id is already in the shared invoke table.
                // Nothing has been sent at that point.
                if (!BACnetInvoke.AddInvoke(invokeReadObjIdArray.InvokeId, invokeReadObjIdArray)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invokeReadObjIdArray.InvokeId}.");
                }
                var invokeId = BACnetClient.ReadProperty(invokeReadObjIdArray.InvokeId, this, Addr, DeviceObjectId,
                    propId, BACnetConstants.EntireArray);
                // ReadProperty returns the id it was given when the request went out. Any other
                // value means nothing was sent. In that case no answer will ever remove the
                // record, so the else branch removes it and releases the id itself.
                if (invokeId == invokeReadObjIdArray.InvokeId) {
                    // A false Wait copies the record's cancel flag only. A timeout that is not a
                    // cancel leaves isCanceled and lastError unset, so the code below reports zero
                    // ids read and returns the still-empty list.
                    if (!invokeReadObjIdArray.Wait()) {
                        isCanceled = invokeReadObjIdArray.IsCanceled;
                    }
                    else {
                        if (invokeReadObjIdArray.Error != null) {
                            // An error reply is kept only locally, so that the fallback below is
                            // attempted before anything is exposed through LastError.
                            lastError = invokeReadObjIdArray.Error;
                        }
                        else if (invokeReadObjIdArray.ObjectIds != null) {
                            ret.AddRange(invokeReadObjIdArray.ObjectIds);
                        }
                    }
                }
                else {
                    BACnetInvoke.RemoveInvoke(invokeReadObjIdArray);
                    BACnetClient.ReleaseInvokeId(invokeReadObjIdArray.InvokeId);
                    lastError = BACnetObjectFactory.LastDirectError;
                    // check for error before
                    if (lastError is { IsFatalError: true }) {
                        isCanceled = true;
                    } else {
                        // Non-fatal send errors are exposed and reported here. The fallback below
                        // still runs because lastError is set.
                        LastError = lastError;
                        BACnetObjectFactory.ReportError(this,
                            $"BACnetObject.ReadObjIdArray({propId})",
                            BACnetObjectFactory.LastDirectError);
                    }
                }
            }
            if (!isCanceled) {
                if (lastError != null) {
                    // ret is still empty at this point, because only an error-free whole-array
                    // answer adds to it. The step-by-step read therefore fills it from index 1
                    // onward.
                    lastError = ReadObjIdArrayStepByStep(propId, waitTurns, ret, out isCanceled);
                }
                // On error the final progress reports 0 of 0. On success it reports the count as
                // both read and total, for example 12 of 12.
                var objIdsRead = lastError == null ? ret.Count : 0;
                // The out parameter overwrites any earlier cancel state, so the handler of this
                // final event decides. A handler that cancels here turns a completed read into a
                // null result.
                SendReadObjIdArrayProgress(objIdsRead, objIdsRead, lastError, out isCanceled);
            }
            LastError = lastError;
            // The list is returned only when there is no error and no cancel. LastError is set
            // just before, so after a null result it holds the reason, or null when the read was
            // cancelled.
            return (lastError == null && !isCanceled) ? ret : null;
        }

        /// <summary>
        /// Reads a BACnet array element by element. Index 0 returns the array length, and indices 1
        /// to N each return one object id, which is appended to objectIds. Progress is reported
        /// before the first element and after each element, so a size of 3 gives events 0/3, 1/3,
        /// 2/3 and 3/3. The first element error stops the loop and is returned.
        /// </summary>
        private BACnetErrorReply ReadObjIdArrayStepByStep(int propId, int waitTurns, List<BACnetObjectId> objectIds, out bool isCanceled) {
            BACnetErrorReply retError = null;
            isCanceled = false;
            var invokeReadObjIdArray = new BACnetInvokeReadObjIdArray() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                PropertyId = (eBACnetPropertyId)propId,
                Index = 0
            };
            lock (invokeReadObjIdArray) {
                if (!BACnetInvoke.AddInvoke(invokeReadObjIdArray.InvokeId, invokeReadObjIdArray)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invokeReadObjIdArray.InvokeId}.");
                }
                var invokeId = BACnetClient.ReadProperty(invokeReadObjIdArray.InvokeId, this, Addr, DeviceObjectId,
                    propId, 0);
                if (invokeId == invokeReadObjIdArray.InvokeId) {
                    // The result of Wait is not used. The outcome is judged from
                    // SizeOfObjectListArray, which the answer handler sets for index 0, and from
                    // the record's Error.
                    invokeReadObjIdArray.Wait();
                } else {
                    retError = BACnetObjectFactory.LastDirectError;
                }
            }
            if (retError == null) {
                // A size of 0 covers several cases: no answer, an empty array, or an error reply.
                // All of them return the record's Error. For an empty array that Error is null,
                // and the caller then treats the read as successful with no ids.
                if (invokeReadObjIdArray.SizeOfObjectListArray > 0) {
                    SendReadObjIdArrayProgress(0, invokeReadObjIdArray.SizeOfObjectListArray, null, out isCanceled);
                    // BACnet array elements are numbered from 1. The loop also ends when a
                    // progress handler sets IsCanceled.
                    for (int idx = 1; (idx <= invokeReadObjIdArray.SizeOfObjectListArray) && !isCanceled; idx++) {
                        retError = ReadSingleObjId(propId, idx, waitTurns, objectIds);
                        if (retError != null) {
                            break;
                        }
                        SendReadObjIdArrayProgress(idx, invokeReadObjIdArray.SizeOfObjectListArray, null, out isCanceled);
                    }
                } else {
                    retError = invokeReadObjIdArray.Error;
                }
            }
            return retError;
        }

        /// <summary>
        /// Reads element idx of the array property with its own invoke and appends the returned ids
        /// to objectIds. It returns the element's error reply or null.
        /// </summary>
        private BACnetErrorReply ReadSingleObjId(int propId, int idx, int waitTurns,  List<BACnetObjectId> objectIds) {
            BACnetErrorReply retError = null;
            var invokeReadObjIdArray = new BACnetInvokeReadObjIdArray() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                PropertyId = (eBACnetPropertyId)propId,
                Index = idx
            };
            lock (invokeReadObjIdArray) {
                if (!BACnetInvoke.AddInvoke(invokeReadObjIdArray.InvokeId, invokeReadObjIdArray)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invokeReadObjIdArray.InvokeId}.");
                }
                var invokeId = BACnetClient.ReadProperty(invokeReadObjIdArray.InvokeId, this, Addr, DeviceObjectId,
                    propId, idx);
                if (invokeId == invokeReadObjIdArray.InvokeId) {
                    invokeReadObjIdArray.Wait();
                } else {
                    // A failed send returns the factory's last direct error at once, from inside
                    // the lock.
                    return BACnetObjectFactory.LastDirectError;
                }
            }
            // Error and ObjectIds were stored on the record by DoReceiveReadObjIdArrayAnswer under
            // the same monitor before it released the waiter.
            if (invokeReadObjIdArray.Error != null) {
                retError = invokeReadObjIdArray.Error;
            } else if (invokeReadObjIdArray.ObjectIds != null) {
                objectIds.AddRange(invokeReadObjIdArray.ObjectIds);
            }
            return retError;
        }

        /// <summary>
        /// Handles a ReadProperty answer for an object-id array record. DoReceiveReadPropertyAnswer
        /// calls it while holding the record's monitor. A record already marked cancelled is
        /// ignored, so a late answer cannot change a finished request.
        /// </summary>
        private BACnetErrorReply DoReceiveReadObjIdArrayAnswer(
            BACnetInvokeReadObjIdArray invokeReadObjIdArray,
            BACnetPropertyBase prop,
            BACnetErrorReply err) {
            if (invokeReadObjIdArray != null && !invokeReadObjIdArray.IsCanceled) {
                if (prop != null) {
                    var bacProp = new BACnetProperty(prop);
                    // Index 0 is the length request, so only the array size is stored. Any other
                    // index, including -1 for the whole array, stores the decoded id list.
                    if (invokeReadObjIdArray.Index == 0) {
                        invokeReadObjIdArray.SizeOfObjectListArray = bacProp.DataToArraySize;
                    } else {
                        // ReadObjIdArray was successful

                        var idset = bacProp.DataToObjectIdList;
                        if (idset != null) {
                            invokeReadObjIdArray.ObjectIds = bacProp.DataToObjectIdList.ToList();
                        }
                    }
                }
                // The waiter is released before err is cleared, so the whole-array caller still
                // sees the error and starts its fallback.
                invokeReadObjIdArray.SignalReply(err);
                // Only for the whole-array request is the error returned as null. This stops
                // DoReceiveReadPropertyAnswer from reporting a failure that the fallback may still
                // recover from.
                if (err != null && (invokeReadObjIdArray.Index == -1)) {
                    err = null;
                }
            }
            return err;
        }

        /// <summary>
        /// Raises ReadObjIdArrayProgress and hands back whether the handler set IsCanceled on the
        /// event arguments. With no subscriber, the result is always not cancelled.
        /// </summary>
        private void SendReadObjIdArrayProgress(
            int numberOfObjectIdsRead, int totalNumberOfObjectIds, BACnetErrorReply errorReply,
            out bool isCanceled) {
            isCanceled = false;
            if (ReadObjIdArrayProgress != null) {
                var pea = new BACnetReadObjIdArrayProgressEventArgs(
                    InstNumber, numberOfObjectIdsRead, totalNumberOfObjectIds, errorReply);
                ReadObjIdArrayProgress(this, pea);
                isCanceled = pea.IsCanceled;
            }
        }

        #endregion [ReadAllObjectIds] ==========================================================

        #region [LoadDeviceObject] =============================================================

        /// <summary>
        /// Loads the device object.
        /// </summary>
        public bool LoadDeviceObject() {
            // Uses the factory-wide default wait turns.
            return LoadDeviceObject(BACnetObjectFactory.WaitTurns);
        }

        /// <summary>
        /// Loads the device object.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        public bool LoadDeviceObject(int waitTurns) {
            // Loads the device's own object, whose id is made from the device object type and this
            // instance number, through the same path as any other object.
            return LoadObject(DeviceObjectId, waitTurns);
        }

        #endregion [LoadDeviceObject] ==========================================================

        #region [RegisterCallerForAsynchronousObjectLoading] ===================================

        /// <summary>
        /// Registers a call-back receiver for the asynchronous client calls - LoadAllObjectsSingleRegisterClientCaller.
        /// </summary>
        public void RegisterCallerForAsynchronousObjectLoading() {
            // Adds this instance to the client's registrations.
            // LoadAllObjectsSingleRegisterClientCaller does this itself around its loop, and a
            // call here should be paired with UnRegisterCallerForAsynchronousObjectLoading.
            BACnetClient.Register(this);
        }

        #endregion [RegisterCallerForAsynchronousObjectLoading] ================================

        #region [UnRegisterCallerForAsynchronousObjectLoading] =================================

        /// <summary>
        /// Un-registers an call-back receiver for the asynchronous client calls - LoadAllObjectsSingleRegisterClientCaller.
        /// </summary>
        public void UnRegisterCallerForAsynchronousObjectLoading() {
            BACnetClient.Unregister(this);
        }

        #endregion [UnRegisterCallerForAsynchronousObjectLoading] ==============================

        #region [CreateNewBaseObject] ==========================================================

        /// <summary>
        /// Creates the new base object.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        public BACnetObject CreateNewBaseObject(BACnetObjectId id) {
            // Creates a local object for id through the factory and adds it with AddObject,
            // passing true. If AddObject refuses it, null is returned, and LoadObject then reports
            // false without sending anything.
            var obj = BACnetObjectFactory.CreateBACnetObject(id, BACnetString.Empty);
            return AddObject(obj, true) ? obj : null;
        }

        #endregion [CreateNewBaseObject] =======================================================

        #region [LoadObjectWithoutReregistering] ===============================================

        /// <summary>
        /// Loads a BACnetObject by BACnetObjectId.
        /// NO(!) Re-registering the Client Caller.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public bool LoadObjectWithoutReregistering(BACnetObjectId id) {
            // Loads by Who-Has without touching client registration. It always waits the factory's
            // WaitTurns, not a caller value. When disconnected it returns false and LastError
            // stays null.
            var ret = false;
            LastError = null;
            if (BACnetObjectFactory.IsConnected) {
                // Set before sending, so an I-Have that arrives quickly still finds the id to
                // match.
                _invokedWhoHasId = id;
                ret = BACnetClient.WhoHas(this.Addr, id);
                if (ret) {
                    var waited = 0;
                    // Polls until ReceiveIHave changes the field or the turns run out. With
                    // WaitTurns 10, WaitTurn is called at most 10 times.
                    while (_invokedWhoHasId == id && waited < BACnetObjectFactory.WaitTurns) {
                        waited++;
                        BACnetObjectFactory.WaitTurn();
                    }
                    // Success means only that the field changed. ReceiveIHave resets it in a
                    // finally block, so an I-Have whose object could not be added also counts as
                    // success here.
                    ret = (_invokedWhoHasId != id);
                }
                else {
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this, "BACnetDeviceInstance.LoadObject",
                        LastError);
                }
                // Reset in every connected path, so a late I-Have for this id is no longer
                // matched.
                _invokedWhoHasId = BACnetObjectId.Undefined;
            }
            return ret;
        }

        #endregion [LoadObjectWithoutReregistering] ============================================

        #region [LoadObject] ===================================================================

        /// <summary>
        /// Loads a BACnetObject by BACnetObjectId.
        /// </summary>
        /// <param name="id">The identifier.</param>
        public bool LoadObject(BACnetObjectId id) {
            return LoadObject(id, BACnetObjectFactory.WaitTurns);
        }

        /// <summary>
        /// Loads a BACnetObject by BACnetObjectId.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="waitTurns">The number of wait turns.</param>
        public bool LoadObject(BACnetObjectId id, int waitTurns) {
            // Reads the object name from the device instead of using Who-Has. The local object is
            // created first so the read has a target, and it is removed again if the read fails,
            // which leaves no empty entry behind.
            LastError = null;
            var obj = CreateNewBaseObject(id);
            if (obj == null) {
                return false;
            }
            var ret = obj.ReadProperty(eBACnetPropertyId.PROP_OBJECT_NAME, waitTurns);
            if (ret) {
                // If the stored value is not a BACnetProperty, the read still counts as success
                // and the local name stays as the factory set it.
                if (obj[eBACnetPropertyId.PROP_OBJECT_NAME] is BACnetProperty propName) {
                    obj.ObjectName = propName.DataToString;
                }
            } else {
                LastError = obj.LastError;
                RemoveObject(obj); // Remove Object if load Error...
            }
            return ret;
        }

        /// <summary>
        /// Loads a BACnetObject by BACnetObject-name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <exception cref="System.ArgumentException"></exception>
        public bool LoadObject(BACnetString name, int waitTurns) {
            var ret = false;
            LastError = null;
            // A null or empty name throws before the connection is checked. When disconnected with
            // a valid name, the method returns false and LastError stays null.
            if (!string.IsNullOrEmpty((string)name)) {
                if (BACnetObjectFactory.IsConnected) {
                    // Registration and the pending name are both undone in the finally block, even
                    // if WhoHas throws.
                    BACnetClient.Register(this);
                    try {
                        _invokedObjectName = (string)name;
                        ret = BACnetClient.WhoHas(Addr, name);
                        if (ret) {
                            var waited = 0;
                            // Waits until ReceiveIHave sets the pending name to null, or until
                            // waitTurns calls to WaitTurn have passed.
                            while (_invokedObjectName == (string)name && waited < waitTurns) {
                                waited++;
                                BACnetObjectFactory.WaitTurn();
                            }
                            // Only a cleared name counts as found. After a timeout the field still
                            // holds the name, so the result is false.
                            ret = _invokedObjectName == null;
                        }
                        else {
                            LastError = BACnetObjectFactory.LastDirectError;
                            BACnetObjectFactory.ReportError(this, 
                                "BACnetDeviceInstance.LoadObject", LastError);
                        }
                    }
                    finally {
                        _invokedObjectName = null;
                        BACnetClient.Unregister(this);
                    }
                }
            }
            else {
                throw new ArgumentException("BACnetDeviceInstance(LoadObject(string name): Name must be given!", 
                    nameof(name));
            }
            return ret;
        }

        /// <summary>
        /// Loads all available objects.
        /// </summary>
        public bool LoadAllObjects() {
            // Undefined as the type means no filter, so every id in the object list is loaded.
            return LoadAllObjects(BACnetObjectType.Undefined);
        }

        /// <summary>
        /// Loads all objects single register client caller.
        /// </summary>
        /// <returns></returns>
        public bool LoadAllObjectsSingleRegisterClientCaller() {
            return LoadAllObjectsSingleRegisterClientCaller(BACnetObjectType.Undefined);
        }

        /// <summary>
        /// Loads all objects single register client caller.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public bool LoadAllObjectsSingleRegisterClientCaller(BACnetObjectType type) {
            // Like LoadAllObjects, but this instance stays registered with the client for the
            // whole loop instead of only per call. An empty object list, or no id of the requested
            // type, returns true. The loop stops at the first object that fails to load and
            // returns false.
            var ret = false;
            var objectIds = ReadAllObjectIds();
            if (objectIds != null) {
                IEnumerable<BACnetObjectId> toLoad = objectIds;
                if (type != BACnetObjectType.Undefined) {
                    // FindAll keeps only ids whose Type equals the requested type.
                    toLoad = objectIds.FindAll(p => p.Type == type);
                }
                ret = true;
                BACnetClient.Register(this);
                foreach (var id in toLoad) {
                    ret = LoadObject(id);
                    if (!ret) {
                        break;
                    }
                }
                // Unregistration is not in a finally block, so an exception from LoadObject leaves
                // this instance registered.
                BACnetClient.Unregister(this);
            }
            return ret;
        }

        /// <summary>
        /// Loads all objects of a type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public bool LoadAllObjects(BACnetObjectType type) {
            // Reads the device's object list, filters it by type unless the type is Undefined, and
            // loads each object by reading its name. It returns false if the list could not be
            // read or any load failed, and stops at the first failure. Objects loaded before the
            // failure stay in the instance.
            var ret = false;
            var objectIds = ReadAllObjectIds();
            if (objectIds != null) {
                IEnumerable<BACnetObjectId> toLoad = objectIds;
                if (type != BACnetObjectType.Undefined) {
                    toLoad = objectIds.FindAll(p => p.Type == type);
                }
                ret = true;
                foreach (var id in toLoad) {
                    ret = LoadObject(id);
                    if (!ret) {
                        break;
                    }
                }
            }
            return ret;
        }

        #endregion [LoadObject] ================================================================

        #region [CimCOV] =======================================================================

        /// <summary>
        /// Fix SubscribeCov Time
        /// </summary>
        /// <param name="hour">The hour</param>
        /// <param name="minute">The minute</param>
        /// <param name="second">The second</param>
        /// <returns></returns>
        public bool SetFixSubscribeCovTime(uint hour, uint minute, uint second) {
            // Forwards the instance number and the time of day to the client call for this device
            // and returns its result.
            return BACnetClient.SetClientDeviceFixSubscribeCovTime(DeviceObjectId.InstNumber, hour, minute, second);
        }

        /// <summary>
        /// Delete fix SubscribeCov Time
        /// </summary>
        /// <returns></returns>
        public bool DeleteFixSubscribeCovTime() {
            // Removes the fixed time set with SetFixSubscribeCovTime for this device instance.
            return BACnetClient.DeleteClientDeviceFixSubscribeCovTime(DeviceObjectId.InstNumber);
        }

        #endregion [CimCOV] ====================================================================

        #region [TransferProperties] ===========================================================

        /// <summary>
        /// Loads the APDU properties.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <returns></returns>
        public bool LoadApduProperties(int waitTurns) {
            // Reads the five APDU properties one request at a time into a local copy.
            // ApduProperties is replaced only if all five reads succeed, so a failure part-way
            // leaves the stored value untouched. LastError then holds the error of the failing
            // read.
            var ret = true;
            var apduProperties = ApduProperties;
            var ePropIds = new[] {
                eBACnetPropertyId.PROP_APDU_TIMEOUT,
                eBACnetPropertyId.PROP_APDU_SEGMENT_TIMEOUT,
                eBACnetPropertyId.PROP_MAX_APDU_LENGTH_ACCEPTED,
                eBACnetPropertyId.PROP_NUMBER_OF_APDU_RETRIES,
                eBACnetPropertyId.PROP_MAX_SEGMENTS_ACCEPTED
            };
            foreach (var propId in ePropIds) {
                // Each read receives the values collected so far and gets the merged result back
                // through ref. This way the validity mask keeps building across all five reads.
                ret = ReadApduProperty(waitTurns, propId, ref apduProperties);
                if (!ret) {
                    break;
                }
            }
            if (ret) {
                ApduProperties = apduProperties;
            }
            return ret;
        }

        /// <summary>
        /// Reads one APDU-related property of the device object. On success the merged APDU values
        /// are written back through ref. On failure, timeout or send error the ref argument is left
        /// unchanged and false is returned.
        /// </summary>
        private bool ReadApduProperty(int waitTurns, BACnetPropertyId propertyId, ref BACnetApduProperties apduPropeties) {
            var ret = false;
            LastError = null;
            BACnetErrorReply lastError = null;
            var invokeReadApduProperty = new BACnetInvokeReadApduProperty() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                PropertyId = (eBACnetPropertyId)propertyId,
                ApduProperties = apduPropeties
            };
            // Same monitor pattern as ReadObjIdArray: DoReceiveReadApduPropertyAnswer updates
            // ApduProperties on the record only while holding this lock.
            lock (invokeReadApduProperty) {
                if (!BACnetInvoke.AddInvoke(invokeReadApduProperty.InvokeId, invokeReadApduProperty)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invokeReadApduProperty.InvokeId}.");
                }
                var invokeId = BACnetClient.ReadProperty(
                    invokeReadApduProperty.InvokeId, this, Addr, DeviceObjectId,
                    (int)invokeReadApduProperty.PropertyId,
                    BACnetConstants.ArrayVoidIndex);
                if (invokeId == invokeReadApduProperty.InvokeId) {
                    // Success needs both a completed wait and no error reply. A timeout gives
                    // false, with LastError set to the record's Error, which may be null.
                    ret = invokeReadApduProperty.Wait() && (invokeReadApduProperty.Error == null);
                    if (!ret) {
                        lastError = invokeReadApduProperty.Error;
                    } else {
                        apduPropeties = invokeReadApduProperty.ApduProperties;
                    }
                } else {
                    lastError = BACnetObjectFactory.LastDirectError;
                }
            }
            LastError = lastError;
            return ret;
        }


        /// <summary>
        /// Copies one decoded property into the APDU values carried on the record and sets the
        /// matching bit in Mask. For example, if Mask already holds Timeout and the answer is for
        /// MAX_APDU_LENGTH_ACCEPTED, Mask becomes Timeout | MaxLength. A property id outside the
        /// five cases leaves the values and the mask as they were.
        /// </summary>
        private BACnetErrorReply DoReceiveReadApduPropertyAnswer(
            BACnetInvokeReadApduProperty invokeReadApduProperty,
            BACnetPropertyBase prop,
            BACnetErrorReply err) {
            if (invokeReadApduProperty != null && !invokeReadApduProperty.IsCanceled) {
                if (prop != null) {
                    var apduProperties = invokeReadApduProperty.ApduProperties;
                    var tmpEValidApduProperties = (eValidApduProperties)apduProperties.Mask;
                    var bacProp = new BACnetProperty(prop);
                    switch (bacProp.PropertyId.EnumValue) {
                        case eBACnetPropertyId.PROP_APDU_TIMEOUT:
                            apduProperties.Timeout = bacProp.DataToUInt;
                            tmpEValidApduProperties |= eValidApduProperties.Timeout;
                            break;
                        case eBACnetPropertyId.PROP_APDU_SEGMENT_TIMEOUT:
                            apduProperties.SegmentTimeout = bacProp.DataToUInt;
                            tmpEValidApduProperties |= eValidApduProperties.SegmentTimeout;
                            break;
                        case eBACnetPropertyId.PROP_MAX_APDU_LENGTH_ACCEPTED:
                            apduProperties.MaxLength = bacProp.DataToUInt;
                            tmpEValidApduProperties |= eValidApduProperties.MaxLength;
                            break;
                        case eBACnetPropertyId.PROP_NUMBER_OF_APDU_RETRIES:
                            apduProperties.RetryCount = bacProp.DataToUInt;
                            tmpEValidApduProperties |= eValidApduProperties.RetryCount;
                            break;
                        case eBACnetPropertyId.PROP_MAX_SEGMENTS_ACCEPTED:
                            apduProperties.MaxSegments = bacProp.DataToUInt;
                            tmpEValidApduProperties |= eValidApduProperties.MaxSegments;
                            break;
                    }
                    apduProperties.Mask = (uint)tmpEValidApduProperties;
                    // The modified copy is written back to the record, because the waiting
                    // ReadApduProperty reads ApduProperties from there.
                    invokeReadApduProperty.ApduProperties = apduProperties;
                }
                invokeReadApduProperty.SignalReply(err);
            }

            return err;
        }

        /// <summary>
        /// Loads the services supported.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <returns></returns>
        public BACnetBitString LoadServicesSupported(int waitTurns) {
            // Reads the services-supported bit string of the device object. The result is returned
            // and also stored in ServicesSupported, which the indexer reads. On a failed send or a
            // timeout, ServicesSupported keeps its previous value.
            BACnetBitString servicesSupported = null;
            LastError = null;
            BACnetErrorReply lastError = null;
            var invokeReadProtServicesSupported = new BACnetInvokeReadProtServicesSupported() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                PropertyId = eBACnetPropertyId.PROP_PROTOCOL_SERVICES_SUPPORTED
            };

            lock (invokeReadProtServicesSupported) {
                if (!BACnetInvoke.AddInvoke(invokeReadProtServicesSupported.InvokeId, invokeReadProtServicesSupported)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invokeReadProtServicesSupported.InvokeId}.");
                }
                var invokeId = BACnetClient.ReadProperty(invokeReadProtServicesSupported.InvokeId, this, Addr, DeviceObjectId,
                    (int)invokeReadProtServicesSupported.PropertyId,
                    BACnetConstants.ArrayVoidIndex);
                if (invokeId == invokeReadProtServicesSupported.InvokeId) {
                    if (!invokeReadProtServicesSupported.Wait()) {
                        // Marking the record cancelled after a timeout makes
                        // DoReceiveReadProtServicesSupportedAnswer ignore an answer that arrives
                        // later.
                        invokeReadProtServicesSupported.IsCanceled = true;
                    }
                    else {
                        if (invokeReadProtServicesSupported.ServicesSupported != null) {
                            servicesSupported = invokeReadProtServicesSupported.ServicesSupported;
                        }
                        else {
                            lastError = invokeReadProtServicesSupported.Error;
                        }
                        // Stored even when it is null after an error reply. The indexer then
                        // returns null for every service until the next successful load.
                        ServicesSupported = invokeReadProtServicesSupported.ServicesSupported;
                    }
                }
                else {
                    lastError = BACnetObjectFactory.LastDirectError;
                }
            }
            LastError = lastError;
            return servicesSupported;
        }

        /// <summary>
        /// Decodes the answer as a bit string and stores it on the record before releasing the
        /// waiter. Cancelled records are ignored.
        /// </summary>
        private BACnetErrorReply DoReceiveReadProtServicesSupportedAnswer(
            BACnetInvokeReadProtServicesSupported invokeReadProtServicesSupported,
            BACnetPropertyBase prop,
            BACnetErrorReply err) {
            if (invokeReadProtServicesSupported != null && !invokeReadProtServicesSupported.IsCanceled) {
                if (prop != null) {
                    var bacProp = new BACnetProperty(prop);
                    invokeReadProtServicesSupported.ServicesSupported = bacProp.DataToBitString;
                }
                invokeReadProtServicesSupported.SignalReply(err);
            }
            return err;
        }
        #endregion [TransferProperties] ========================================================

        #region [Backup] =======================================================================

        /// <summary>
        /// Backups to the specified path.
        /// </summary>
        /// <param name="backupPath">The backup path.</param>
        /// <param name="password">The password.</param>
        /// <param name="totalWaitTurns">The total wait turns.</param>
        /// <returns></returns>
        /// <exception cref="BACnetObjectLibraryException">
        /// A backup or restore is already in progress
        /// or
        /// the invoke id is already in use.
        /// </exception>
        public bool Backup(string backupPath, BACnetString password, int totalWaitTurns = -1) {
            // When disconnected it returns false without touching LastError. The backup lock is
            // held for the whole request, including the wait, so a second Backup, Restore or
            // ReinitializeDevice on this instance blocks until this one returns.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }

            bool ret;
            lock (LockBackupRestore) {
                // Reached when an earlier backup or restore on this instance never received a
                // terminal progress, because only that progress clears the record.
                if (BackupRestoreInProgress) {
                    throw new BACnetObjectLibraryException(
                        $"BACnetDeviceInstance.Backup('{backupPath}')" +
                        $" - {InstNumber}: {(CurrentBackupRestoreInvoke.IsBackup ? "Backup" : "Restore")} in progress");
                }
                var invoke = new BACnetInvokeBackupRestore {
                    InvokeId = BACnetClient.GetInvokeId(),
                    Timestamp = DateTime.UtcNow,
                    WaitTurns = totalWaitTurns,
                    DeviceInstNumber = InstNumber,
                    IsBackup = true
                };
                // Recorded before sending, so both CancelBackupRestore and the progress handler
                // can find the invoke from the first progress onward.
                CurrentBackupRestoreInvoke = invoke;
                lock (invoke) {
                    if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                        throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                    }
                    // All-zero totals with no error, not finished and not aborted map to
                    // BackupInit with 0 % file and size progress in NotifyBackupProgress.
                    NotifyBackupProgress(null, null, BACnetObjectId.Undefined,
                        0, 0, 0, 0, null, false, false);
                    var invokeId = BACnetClient.BackupDevice(invoke.InvokeId, this, InstNumber, password, backupPath);
                    if (invokeId != invoke.InvokeId) {
                        BACnetInvoke.RemoveInvoke(invoke);
                        BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                        CurrentBackupRestoreInvoke = null;
                        LastError = BACnetObjectFactory.LastDirectError;
                        BACnetObjectFactory.ReportError(this, "BACnetDeviceInstance.Backup()",
                            BACnetObjectFactory.LastDirectError);
                        return false;
                    }
                    // The answer handler signals this wait only on terminal progress (error,
                    // finished or aborted), and only when IsSync is set on the record.
                    var waitResult = invoke.Wait();
                    // An aborted backup reports false even when the wait ended normally and no
                    // error was returned.
                    ret = waitResult && (!invoke.IsAborted) && (invoke.Error == null);
                    LastError = invoke.Error;
                }
            }
            return ret;
        }

        /// <summary>
        /// Backups to an archive
        /// </summary>
        /// <param name="zipTool">The Zip-Tool.</param>
        /// <param name="archiveFile">The archive file.</param>
        /// <param name="password">The backup password.</param>
        /// <param name="archivFolder">The folder inside the archive that contains all device files.</param>
        /// <param name="archivePwd">The zip archive password (Empty if not set).</param>
        /// <returns>True if success and otherwise false.</returns>
        public bool BackupToArchive(IZipTool zipTool, string archiveFile, BACnetString password, string archivFolder = "", string archivePwd = "") {
            // Backs up into a uniquely named folder under the system temp path, zips the result
            // and then deletes the folder. When archivFolder is given, the device files go into
            // that subfolder and the whole temp folder is zipped, so the subfolder appears inside
            // the archive. Otherwise the top-level entries are zipped directly.
            var tmpFolder = Path.Combine(System.IO.Path.GetTempPath(), Path.GetRandomFileName());
            var serverFolder = string.IsNullOrEmpty(archivFolder) ? tmpFolder : Path.Combine(tmpFolder, archivFolder);
            try {
                if (!Directory.Exists(serverFolder)) {
                    Directory.CreateDirectory(serverFolder);
                }
            }
            catch (Exception ex) {
                // A failure to create the folder is wrapped in BACnetObjectLibraryException with
                // the inner exception kept.
                throw new BACnetObjectLibraryException($"Temporäres Verzeichnis '{tmpFolder}' konnte nicht angelegt werden!", ex);
            }
            bool ret;
            try {
                // Uses the default total wait turns of Backup. A false result skips zipping, and
                // no archive is written.
                ret = Backup(serverFolder, password);
                if (ret) {
                    if (!string.IsNullOrEmpty(archivFolder)) {
                        zipTool.ZipFolder(tmpFolder, archiveFile, archivePwd);
                    }
                    else {
                        var files = new List<string>();
                        var tmpFolderInfo = new DirectoryInfo(tmpFolder);
                        // GetFileSystemInfos returns the top-level files and directories of the
                        // temp folder, so subdirectories are passed to ZipFiles as entries too.
                        foreach (var fsi in tmpFolderInfo.GetFileSystemInfos("*.*")) {
                            files.Add(fsi.FullName);
                        }
                        zipTool.ZipFiles(archiveFile, files, archivePwd);
                    }
                }
            }
            catch (Exception ex) {
                throw new BACnetObjectLibraryException($"Archiv '{archiveFile}' konnte nicht erstellt werden!", ex);
            }
            finally {
                // The temporary folder and everything in it are deleted recursively on every path,
                // including when Backup or zipping threw.
                Directory.Delete(tmpFolder, true);
            }
            return ret;
        }

        /// <summary>
        /// Restores the device from files in backupPath and mirrors Backup: one operation per
        /// instance at a time under the backup lock, and the record is cleared only by terminal
        /// progress. It returns false when disconnected, when the send fails, or when the wait ends
        /// without success, with an abort or with an error.
        /// </summary>
        public bool Restore(string backupPath, BACnetString password, int totalWaitTurns = -1) {
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }

            bool ret;
            lock (LockBackupRestore) {
                if (BackupRestoreInProgress) {
                    throw new BACnetObjectLibraryException(
                        $"BACnetDeviceInstance.Restore('{backupPath}')" +
                        $" - {InstNumber}: {(CurrentBackupRestoreInvoke.IsBackup ? "Backup" : "Restore")} in progress");
                }
                var invoke = new BACnetInvokeBackupRestore {
                    InvokeId = BACnetClient.GetInvokeId(),
                    Timestamp = DateTime.UtcNow,
                    WaitTurns = totalWaitTurns,
                    DeviceInstNumber = InstNumber,
                    IsBackup = false
                };
                CurrentBackupRestoreInvoke = invoke;
                lock (invoke) {
                    if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                        throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                    }
                    // All-zero totals map to RestoreInit in NotifyRestoreProgress.
                    NotifyRestoreProgress(null, null, BACnetObjectId.Undefined,
                        0, 0, 0, 0, null, false, false);
                    var invokeId = BACnetClient.RestoreDevice(invoke.InvokeId, this, InstNumber, 
                        password, backupPath);
                    if (invokeId != invoke.InvokeId) {
                        BACnetInvoke.RemoveInvoke(invoke);
                        BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                        CurrentBackupRestoreInvoke = null;
                        LastError = BACnetObjectFactory.LastDirectError;
                        BACnetObjectFactory.ReportError(this, "BACnetDeviceInstance.Restore()",
                            BACnetObjectFactory.LastDirectError);
                        return false;
                    }
                    var waitResult = invoke.Wait();
                    // As in Backup, an aborted restore returns false even if the wait itself
                    // completed.
                    ret = waitResult && (!invoke.IsAborted) && (invoke.Error == null);
                    LastError = invoke.Error;
                }
            }
            return ret;
        }

        /// <summary>
        /// Restores to an archive
        /// </summary>
        /// <param name="zipTool">The Zip-Tool.</param>
        /// <param name="archiveFile">The archive file.</param>
        /// <param name="password">The backup password.</param>
        /// <param name="archivFolder">The folder inside the archive that contains all device files.</param>
        /// <param name="archivePwd">The zip archive password (Empty if not set).</param>
        /// <returns>True if success and otherwise false.</returns>
        public bool RestoreFromArchive(IZipTool zipTool, string archiveFile, BACnetString password, string archivFolder = "", string archivePwd = "") {
            // Unzips into a fresh temp folder and restores from it. When archivFolder is given,
            // the restore reads from that subfolder, which has to come out of the archive, because
            // only the temp folder itself is created here. If unzipping returns false, the restore
            // is not started and false is returned.
            var tmpFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var serverFolder = string.IsNullOrEmpty(archivFolder) ? tmpFolder : Path.Combine(tmpFolder, archivFolder);
            try {
                if (!Directory.Exists(tmpFolder)) {
                    Directory.CreateDirectory(tmpFolder);
                }
            }
            catch (Exception ex) {
                throw new BACnetObjectLibraryException($"Temporäres Verzeichnis '{tmpFolder}' konnte nicht angelegt werden!", ex);
            }
            bool ret;
            try {
                ret = string.IsNullOrEmpty(archivFolder)
                    ? zipTool.UnzipFiles(archiveFile, tmpFolder, archivePwd)
                    : zipTool.UnzipFolder(archiveFile, tmpFolder, archivePwd);
                if (ret) {
                    ret = Restore(serverFolder, password);
                }
            }
            catch (Exception ex) {
                throw new BACnetObjectLibraryException($"Datei '{archiveFile}' konnte nicht entpackt werden!", ex);
            }
            finally {
                // The temp folder is removed recursively whether unzipping or restoring succeeded,
                // failed or threw.
                Directory.Delete(tmpFolder, true);
            }
            return ret;
        }

        /// <summary>
        /// Only sets IsAborted on the current record, and only if its kind (backup or restore)
        /// matches. No message is sent here: the next ReceiveBackupRestoreProgress reads the flag
        /// and returns false to the client, and the terminal progress that follows then clears the
        /// record.
        /// </summary>
        public void CancelBackupRestore(bool isBackup) {
            var invoke = CurrentBackupRestoreInvoke;
            if (invoke != null && invoke.IsBackup == isBackup) {
                // Enters the record's monitor, the same one Backup and Restore hold around their
                // Wait.
                lock (invoke) {
                    invoke.IsAborted = true;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool task for each progress call. Progress for another device is
        /// ignored. Non-terminal progress keeps the record in the table. Terminal progress, meaning
        /// an error, finished or aborted, removes the record, releases a synchronous waiter, frees
        /// the invoke id and clears CurrentBackupRestoreInvoke.
        /// </summary>
        private void DoReceiveBackupRestoreProgress(
            nint invokeId,
            BACnetObjectId devId,
            string fileObjName,
            string fileObjDescription,
            BACnetObjectId fileId,
            uint totalFileNumber,
            uint actualFileNumber,
            uint totalFileSize,
            uint actualFileSize,
            BACnetErrorReply err,
            bool finished,
            bool aborted) {
            if (DeviceObjectId != devId) {
                return;
            }
            // aborted is the IsAborted value read in ReceiveBackupRestoreProgress when the
            // progress arrived, not the value at this moment.
            var forceRemove = err != null || finished || aborted;
            BACnetInvoke tmpInvoke;
            if (forceRemove
                    ? BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out tmpInvoke)
                    : BACnetInvoke.TryGetInvoke(invokeId, out tmpInvoke)) {
                // The monitor is entered only when the record was found. With no record, tmpInvoke
                // is null, the Exit in the finally block is skipped, and
                // NotifyBackupRestoreProgress returns without raising an event.
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                // LastError is overwritten on every progress call, so a later progress without an
                // error clears an earlier one.
                LastError = err;
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        $"BACnetDeviceInstance.ReceiveBackupRestoreProgress", err);
                }

                NotifyBackupRestoreProgress(tmpInvoke as BACnetInvokeBackupRestore,
                    fileObjName, fileObjDescription, fileId,
                    totalFileNumber, actualFileNumber,
                    totalFileSize, actualFileSize,
                    err, finished);
                if (forceRemove) {
                    // Only a record marked IsSync is signalled. The id release and the clearing
                    // below still run either way.
                    if (tmpInvoke is { IsSync: true }) {
                        tmpInvoke.SignalReply(err);
                    }
                    BACnetClient.ReleaseInvokeId(invokeId);
                    // Clearing here is what lets the next Backup or Restore on this instance
                    // start.
                    CurrentBackupRestoreInvoke = null;
                }
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }
        }

        /// <summary>
        /// Routes a progress call to the backup or restore event builder according to the record.
        /// The aborted flag passed on is read from the record now, not the snapshot taken on
        /// arrival.
        /// </summary>
        private void NotifyBackupRestoreProgress(
            BACnetInvokeBackupRestore invoke,
            string fileObjName,
            string fileObjDescription,
            BACnetObjectId fileObjId,
            uint totalFileNumber, uint actualFileNumber,
            uint totalFileSize, uint actualFileSize,
            BACnetErrorReply err, bool finished) {
            if (invoke == null) {
                return;
            }
            if (invoke.IsBackup) {
                NotifyBackupProgress(fileObjName, fileObjDescription, fileObjId,
                    totalFileNumber, actualFileNumber,
                    totalFileSize, actualFileSize,
                    err, finished, invoke.IsAborted);
            } else {
                NotifyRestoreProgress(fileObjName, fileObjDescription, fileObjId,
                    totalFileNumber, actualFileNumber,
                    totalFileSize, actualFileSize,
                    err, finished, invoke.IsAborted);
            }
        }

        /// <summary>
        /// Raises BackupRestoreProgress with whole-number percentages and a step. The step is
        /// chosen in this order: BackupFailed for any error whose Status is not SUCCESS, then
        /// BackupCanceled, BackupDone, BackupInit when both totals are 0, BackupDeinit when both
        /// percentages are 100, otherwise BackupReadingFile.
        /// </summary>
        private void NotifyBackupProgress(
            string fileObjName,
            string fileObjDescription,
            BACnetObjectId fileObjId,
            uint totalFileNumber, uint actualFileNumber,
            uint totalFileSize, uint actualFileSize,
            BACnetErrorReply err,
            bool finished,
            bool aborted) {

            // The delegate is copied once, so a handler removed on another thread after this check
            // is still called.
            var bp = BackupRestoreProgress;
            if (bp == null) {
                return;
            }
            eBackupRestoreSteps backupRestoreStep;
            uint totalFileProgress = 0;
            uint totalSizeProgress = 0;
            if (totalFileNumber != 0) {
                // Integer division rounds down: 3 of 8 files gives 300 / 8 = 37. A total of 0
                // leaves the percentage at 0 instead of dividing by zero.
                totalFileProgress = (actualFileNumber * 100) / totalFileNumber;
            }
            if (totalFileSize != 0) {
                // The multiplication is done in uint, so an actualFileSize above 42,949,672
                // exceeds uint.MaxValue when multiplied by 100 and wraps around in the default
                // unchecked context.
                totalSizeProgress = (actualFileSize * 100) / totalFileSize;
            }
            // An error reply whose Status is SUCCESS is treated like no error.
            if (err == null || err.Status == eBACnetStatus.SUCCESS) {
                if (aborted) {
                    backupRestoreStep = eBackupRestoreSteps.BackupCanceled;
                }
                else if (finished) {
                    backupRestoreStep = eBackupRestoreSteps.BackupDone;
                }
                else if ((totalFileNumber == 0 && totalFileSize == 0)) {
                    backupRestoreStep = eBackupRestoreSteps.BackupInit;
                }
                else if ((totalFileProgress == 100 && totalSizeProgress == 100)) {
                    // Both percentages must reach 100: 10 of 10 files with 99 % of the bytes still
                    // gives BackupReadingFile.
                    backupRestoreStep = eBackupRestoreSteps.BackupDeinit;
                }
                else {
                    backupRestoreStep = eBackupRestoreSteps.BackupReadingFile;
                }
            }
            else {
                backupRestoreStep = eBackupRestoreSteps.BackupFailed;
            }

            bp(this, new BACnetBackupRestoreProgressEventArgs(
                backupRestoreStep,
                totalFileProgress,
                totalSizeProgress,
                err,
                fileObjName,
                fileObjDescription,
                fileObjId));
        }


        /// <summary>
        /// Same mapping as NotifyBackupProgress with restore steps: RestoreFailed, RestoreCanceled,
        /// RestoreDone, RestoreInit when both totals are 0, RestoreEnd when both percentages are
        /// 100, otherwise RestoreUploadFile. The percentage arithmetic, including the uint product,
        /// is the same.
        /// </summary>
        private void NotifyRestoreProgress(string fileObjName, string fileObjDescription, BACnetObjectId fileObjId,
            uint totalFileNumber, uint actualFileNumber,
            uint totalFileSize, uint actualFileSize,
            BACnetErrorReply err, bool finished, bool aborted) {
            var bp = BackupRestoreProgress;
            if (bp == null) {
                return;
            }
            eBackupRestoreSteps backupRestoreStep;
            uint totalFileProgress = 0;
            uint totalSizeProgress = 0;
            if (totalFileNumber != 0) {
                totalFileProgress = (actualFileNumber * 100) / totalFileNumber;
            }
            if (totalFileSize != 0) {
                totalSizeProgress = (actualFileSize * 100) / totalFileSize;
            }
            if (err == null || err.Status == eBACnetStatus.SUCCESS) {
                if (aborted) {
                    backupRestoreStep = eBackupRestoreSteps.RestoreCanceled;
                } else if (finished) {
                    backupRestoreStep = eBackupRestoreSteps.RestoreDone;
                }
                else if ((totalFileNumber == 0 && totalFileSize == 0)) {
                    backupRestoreStep = eBackupRestoreSteps.RestoreInit;
                }
                else if ((totalFileProgress == 100 && totalSizeProgress == 100)) {
                    backupRestoreStep = eBackupRestoreSteps.RestoreEnd;
                }
                else {
                    backupRestoreStep = eBackupRestoreSteps.RestoreUploadFile;
                }
            }
            else {
                backupRestoreStep = eBackupRestoreSteps.RestoreFailed;
            }

            bp(this, new BACnetBackupRestoreProgressEventArgs(
                backupRestoreStep,
                totalFileProgress,
                totalSizeProgress,
                err,
                fileObjName,
                fileObjDescription,
                fileObjId));
        }

        #endregion [Backup] ====================================================================

        #region [Reinitialize] =================================================================

        /// <summary>
        /// Reinitialize a BACnet device.
        /// </summary>
        /// <param name="type">Reinitialization type.</param>
        /// <param name="password">Reinit password.</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <returns>True if successful.</returns>
        public bool ReinitializeDevice(eBACnetReinitType type, BACnetString password, int waitTurns) {
            // Sends ReinitializeDevice with the given type and password and waits for the simple
            // ack. It returns false when disconnected, when the send fails or when the wait fails.
            // It takes the backup lock, so it waits for a running Backup or Restore on this
            // instance, but it does not check BackupRestoreInProgress.
            bool ret;
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            lock (LockBackupRestore) {
                var invoke = new BACnetInvokeReinit() {
                    InvokeId = BACnetClient.GetInvokeId(),
                    Timestamp = DateTime.UtcNow,
                    WaitTurns = waitTurns,
                    DeviceInstNumber = InstNumber,
                    ReinitType = type
                };
                lock (invoke) {
                    if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                        throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                    }

                    var invokeId = BACnetClient
                        .ReinitializeDevice(invoke.InvokeId, this, Addr, type, password);
                    if (invokeId != invoke.InvokeId) {
                        BACnetInvoke.RemoveInvoke(invoke);
                        BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                        LastError = BACnetObjectFactory.LastDirectError;
                        BACnetObjectFactory.ReportError(this,
                            "BACnetDeviceInstance.ReinitializeDevice",
                            BACnetObjectFactory.LastDirectError);
                        return false;
                    }
                    var waitResult = invoke.Wait();
                    // Success needs a completed wait and no error. LastError then holds the
                    // record's Error, which may be null after a timeout.
                    ret = waitResult && (invoke.Error == null);
                    LastError = invoke.Error;
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs on a thread-pool task. The record is removed before the waiter is released, so a
        /// duplicate ack finds nothing. The error is still reported and the id is still released.
        /// </summary>
        private void DoReceiveSimpleAckReinitDeviceComplete(nint invokeId, BACnetErrorReply err) {
            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        $"BACnetDeviceInstance.DoReceiveSimpleAckReinitDeviceComplete", err);
                }
                tmpInvoke?.SignalReply(err);
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }
            // The id is released after the monitor is left, on every path, including when no
            // record was found.
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        #endregion [Reinitialize] ==============================================================

        #region [DeviceCommunicationControl] ===================================================

        /// <summary>
        /// Device Communication Control
        /// </summary>
        /// <param name="type">Which TargetDevice should stop or start sending messages</param>
        /// <param name="password">The password.</param>
        /// <param name="timeout">Time to wait before starting/stopping</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <returns>True if successful.</returns>
        public bool DeviceCommunicationControl(eBACnetDeviceCommControlType type, BACnetString password, uint timeout, int waitTurns) {
            // Sends DeviceCommunicationControl with the given type, password and timeout, and
            // waits for the simple ack. It does not take the backup lock. Its result and LastError
            // follow the same rules as ReinitializeDevice.
            bool ret;
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            var invoke = new BACnetInvokeDeviceCommControl() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                DeviceCommContolType = type
            };
            lock (invoke) {
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                }

                var invokeId = BACnetClient.DeviceCommunicationControl(invoke.InvokeId, this, Addr, type, password, timeout);
                if (invokeId != invoke.InvokeId) {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.DeviceCommunicationControl",
                        BACnetObjectFactory.LastDirectError);
                    return false;
                }
                var waitResult = invoke.Wait();
                ret = waitResult && (invoke.Error == null);
                LastError = invoke.Error;
            }
            return ret;
        }

        /// <summary>
        /// Same completion steps as the reinitialise ack: remove the record, report the error,
        /// release the waiter, then free the id outside the monitor.
        /// </summary>
        private void DoReceiveSimpleAckDeviceCommControlComplete(nint invokeId, BACnetErrorReply err) {
            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        $"BACnetDeviceInstance.DoReceiveSimpleAckDeviceCommControlComplete", err);
                }
                tmpInvoke?.SignalReply(err);
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        #endregion [DeviceCommunicationControl] ================================================

        #region [TimeSynchronisation] ==========================================================

        /// <summary>
        /// Sets the current date and time. Has no answer.
        /// </summary>
        /// <param name="dateTime">The date and time.</param>
        /// <returns></returns>
        public bool TimeSynchronisation(DateTime dateTime) {
            // Time synchronisation uses no invoke record and no wait. The result only tells
            // whether the client sent the request, and on failure LastError takes the factory's
            // last direct error.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            LastError = null;
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            // The DateTime is wrapped as given. The UTC variant below differs only in which client
            // call it makes, and no time-zone conversion happens in either method.
            var ret = BACnetClient.TimeSynchronisation(this, Addr, new BACnetDateTime(dateTime));
            if (!ret) {
                LastError = BACnetObjectFactory.LastDirectError;
            }
            return ret;
        }

        /// <summary>
        /// UTC-time synchronisation.
        /// </summary>
        /// <param name="dateTime">The date and time.</param>
        /// <returns></returns>
        // ReSharper disable once InconsistentNaming
        public bool UtcTimeSynchronisation(DateTime dateTime) {
            // Same rules as TimeSynchronisation, using the client's UTC time synchronisation call.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            LastError = null;
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            var ret = BACnetClient.UtcTimeSynchronisation(this, Addr, new BACnetDateTime(dateTime));
            if (!ret) {
                LastError = BACnetObjectFactory.LastDirectError;
            }
            return ret;
        }

        #endregion [TimeSynchronisation] =======================================================

        #region [AlarmFunctionality] ===========================================================

        #region [Get Event and Alarm summaries] ================================================

        /// <summary>
        /// Gets the event information of the device.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="getAllEventInformation">determines whether only the active information shall be returned.</param>
        /// <returns></returns>
        public bool GetEventInformation(int waitTurns, bool getAllEventInformation = true) {
            // Requests event information and waits for the complex ack. The information itself is
            // delivered through the ReceivedEventInformation event, not through the return value,
            // which only reports whether the request succeeded.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            var invoke = new BACnetInvokeGetEventInfo() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber
            };
            bool ret;
            lock (invoke) {
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                }
                var invokeId = BACnetClient.GetEventInfo(invoke.InvokeId, this, Addr, getAllEventInformation);
                if (invokeId != invoke.InvokeId) {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.GetEventInformation",
                        BACnetObjectFactory.LastDirectError);
                    return false;
                }
                var waitResult = invoke.Wait();
                // With zero wait turns, as passed by GetPendingAlarms, the outcome depends on how
                // the record's Wait treats 0. The data still arrives through the event.
                ret = waitResult && (invoke.Error == null);
                LastError = invoke.Error;
            }
            return ret;
        }

        /// <summary>
        /// Completes a GetEventInformation request on a thread-pool task: remove the record, report
        /// any error, release the waiter, then raise the event and free the id.
        /// </summary>
        private void DoReceiveComplexAckGetEventInformationComplete(
            IEnumerable<BACnetEventSummary> eventInfo,
            nint invokeId,
            BACnetErrorReply err) {

            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        $"BACnetDeviceInstance.DoReceiveComplexAckGetEventInformationComplete",
                        err);
                }
                tmpInvoke?.SignalReply(err);
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }

            // Raised outside the record's monitor for every answer with this id, error answers
            // included, and also when no record was found.
            ReceivedEventInformation?.Invoke(this, new BACnetReceivedEventInformationEventArgs(eventInfo));
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        /// <summary>
        /// Gets the alarm summaries of the device.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <returns></returns>
        public bool GetAlarmSummary(int waitTurns) {
            // Requests the alarm summary. The data arrives through ReceivedAlarmSummary, and the
            // result and LastError follow the GetEventInformation pattern.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            var invoke = new BACnetInvokeGetAlarmSummary() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber
            };
            bool ret;
            lock (invoke) {
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                }
                var invokeId = BACnetClient.GetAlarmSummary(invoke.InvokeId, this, Addr);
                if (invokeId != invoke.InvokeId) {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.GetAlarmSummary",
                        BACnetObjectFactory.LastDirectError);
                    return false;
                }
                var waitResult = invoke.Wait();
                ret = waitResult && (invoke.Error == null);
                LastError = invoke.Error;
            }
            return ret;
        }

        /// <summary>
        /// Same completion steps as DoReceiveComplexAckGetEventInformationComplete, raising
        /// ReceivedAlarmSummary instead.
        /// </summary>
        private void DoReceiveAlarmSummaryComplete(
            IEnumerable<BACnetAlarmSummary> alarmInfo,
            nint invokeId,
            BACnetErrorReply err) {

            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        $"BACnetDeviceInstance.DoReceiveAlarmSummaryComplete",
                        err);
                }
                tmpInvoke?.SignalReply(err);
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }

            ReceivedAlarmSummary?.Invoke(this, new BACnetReceivedAlarmSummaryEventArgs(alarmInfo));
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        /// <summary>
        /// Gets the enrollment summaries of the device.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="getAllEnrollmentSummaries">determines whether only the active enrollment summaries shall be returned.</param>
        /// <returns></returns>
        public bool GetEnrollmentSummary(int waitTurns, bool getAllEnrollmentSummaries) {
            // Requests enrollment summaries, passing the flag on to the client unchanged. The data
            // arrives through ReceivedEnrollmentSummary.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            var invoke = new BACnetInvokeGetEnrollmentSummary() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber
            };
            bool ret;
            lock (invoke) {
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                }
                var invokeId = BACnetClient.GetEnrollmentSummary(invoke.InvokeId, this, Addr, getAllEnrollmentSummaries);
                if (invokeId != invoke.InvokeId) {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.GetEnrollmentSummary",
                        BACnetObjectFactory.LastDirectError);
                    return false;
                }
                var waitResult = invoke.Wait();
                ret = waitResult && (invoke.Error == null);
                LastError = invoke.Error;
            }
            return ret;
        }

        /// <summary>
        /// Same completion steps as the other summary handlers, raising ReceivedEnrollmentSummary.
        /// </summary>
        private void DoReceiveEnrollmentSummaryComplete(
            IEnumerable<BACnetEnrollmentSummary> enrollmentInfo,
            nint invokeId,
            BACnetErrorReply err) {

            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        $"BACnetDeviceInstance.DoReceiveEnrollmentSummaryComplete",
                        err);
                }
                tmpInvoke?.SignalReply(err);
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }

            ReceivedEnrollmentSummary?.Invoke(this, new BACnetReceivedEnrollmentSummaryEventArgs(enrollmentInfo));
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        #endregion [Get Event and Alarm summaries] =============================================

        #region [Subscription] =================================================================

        /// <summary>
        /// Subscribes the alarm.
        /// </summary>
        /// <param name="notificationClassId">The notification class id.</param>
        /// <returns></returns>
        public bool SubscribeAlarm(uint notificationClassId) {
            LastError = null;
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            // Subscribes with the confirmed-events mode for this device instance and notification
            // class. The client call answers directly, so there is no invoke record and no wait.
            var ret = BACnetClient.SubscribeAlarm(InstNumber, notificationClassId, eClientSubscribeMode.SBM_INITIATED_CONFIRMED_EVENTS);
            if (!ret) {
                LastError = BACnetObjectFactory.LastDirectError;
            }
            return ret;
        }

        /// <summary>
        /// Unsubscribes the alarm.
        /// </summary>
        /// <param name="notificationClassId">The notification class id.</param>
        /// <returns></returns>
        public bool UnsubscribeAlarm(uint notificationClassId) {
            LastError = null;
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            // Removes the subscription for this device instance and notification class. On failure
            // LastError takes the factory's last direct error.
            var ret = BACnetClient.UnsubscribeAlarm(InstNumber, notificationClassId);
            if (!ret) {
                LastError = BACnetObjectFactory.LastDirectError;
            }
            return ret;
        }

        #endregion [Subscription] ==============================================================

        #region [Listening] ====================================================================

        /// <summary>
        /// Starts the listening.
        /// </summary>
        public void StartAlarmEventListening() {
            // Attaches to the factory-wide alarm event. Each call adds another subscription, so
            // calling it twice forwards each alarm twice until StopAlarmEventListening has been
            // called twice as well.
            BACnetObjectFactory.ReceivedAlarm += BACnetObjectFactoryReceivedAlarm;
        }

        /// <summary>
        /// Stops the listening.
        /// </summary>
        public void StopAlarmEventListening() {
            BACnetObjectFactory.ReceivedAlarm -= BACnetObjectFactoryReceivedAlarm;
        }

        /// <summary>
        /// Gets the pending alarms.
        /// </summary>
        /// <param name="alarmSummaryType">Type of the alarm summary.</param>
        /// <returns></returns>
        public bool GetPendingAlarms(eBACnetAlarmSummaryType alarmSummaryType) {
            // Starts the matching request with 0 wait turns, so the results are expected through
            // the ReceivedEventInformation, ReceivedEnrollmentSummary or ReceivedAlarmSummary
            // events. Event information asks for all entries, and the enrollment request passes
            // false. Any other type returns false without sending.
            bool ret;
            switch (alarmSummaryType) {
                case eBACnetAlarmSummaryType.GetEventInfo:
                    ret = GetEventInformation(0, true);
                    break;
                case eBACnetAlarmSummaryType.GetEnrollmentSummary:
                    ret = GetEnrollmentSummary(0, false);
                    break;
                case eBACnetAlarmSummaryType.GetAlarmInfo:
                    ret = GetAlarmSummary(0);
                    break;
                default:
                    ret = false;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Handles the <see cref="BACnetDeviceInstance.ReceivedAlarm"/> event with device id check.
        /// </summary>
        private void BACnetObjectFactoryReceivedAlarm(object sender, BACnetReceivedAlarmEventArgs e) {
            // Forwards an alarm when its DeviceId equals this instance number. It also forwards
            // when DeviceId is -1 and either IpEndPoint is null or the alarm carries an address
            // equal to the endpoint's IP address. Example: DeviceId -1 with the device's address
            // is forwarded, while DeviceId -1 without any address is forwarded only if IpEndPoint
            // is null.
            var ra = ReceivedAlarm;
            if (ra != null && (e.DeviceId == InstNumber || (e.DeviceId == -1 &&
                                                            (IpEndPoint == null ||
                                                             (e.DeviceAddress.HasValue &&
                                                              IpEndPoint.Address.Equals(
                                                              (IPAddress)e.DeviceAddress.Value)))))) {
                // The factory's sender is passed on unchanged, so handlers do not receive this
                // instance as sender.
                ra(sender, e);
            }
        }

        /// <summary>
        /// Acknowledges an alarm.
        /// </summary>
        /// <param name="objectId">The object id.</param>
        /// <param name="toState">The ToState indicates the event state being acknowledged.</param>
        /// <param name="procId">The process identifier.</param>
        /// <param name="eventTimeStamp">The event time stamp.</param>
        /// <param name="ackTimeStamp">The acknowledgement time stamp.</param>
        /// <param name="waitTurns">Wait turns indicating async or wait on individual alarm</param>
        /// <param name="tag">A customer tag (can be null).</param>
        /// <returns></returns>
        /// <exception cref="DuplicateInvokeIdException"></exception>
        public bool AcknowledgeAlarm(BACnetObjectId objectId, int toState, int procId, BACnetTimeStamp eventTimeStamp, BACnetTimeStamp ackTimeStamp, int waitTurns, object tag = null) {
            // Sends AcknowledgeAlarm and waits for the simple ack. Unlike the other requests, a
            // duplicate invoke id throws DuplicateInvokeIdException. The tag is stored on the
            // record, so the completion handler can pass it to ReportError and to
            // ReceivedAcknowledgeAlarmComplete.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            var invoke = new BACnetInvokeAcknowledgeAlarm {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                ObjectId = objectId,
                ToState = toState,
                ProcId = procId,
                EventTimeStamp = eventTimeStamp,
                AckTimeStamp = ackTimeStamp,
                Tag = tag
            };
            bool ret;
            lock (invoke) {
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                    throw new DuplicateInvokeIdException(invoke.InvokeId);
                }
                var invokeId = BACnetClient.AcknowledgeAlarm(
                    invoke.InvokeId, this, Addr, objectId, toState, procId, eventTimeStamp, ackTimeStamp);
                if (invokeId != invoke.InvokeId) {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this, "BACnetDeviceInstance.AcknowledgeAlarm()",
                        BACnetObjectFactory.LastDirectError, tag);
                    return false;
                }
                var waitResult = invoke.Wait();
                ret = waitResult && (invoke.Error == null);
                LastError = invoke.Error;
            }
            return ret;
        }

        /// <summary>
        /// Acknowledges an alarm.
        /// </summary>
        /// <param name="objectId">The object id.</param>
        /// <param name="toState">The ToState indicates the event state being acknowledged.</param>
        /// <param name="procId">The process identifier.</param>
        /// <param name="eventTimeStamp">The event time stamp.</param>
        /// <param name="ackTimeStamp">The acknowledgement time stamp.</param>
        /// <returns></returns>
        /// <exception cref="DuplicateInvokeIdException"></exception>
        public bool AcknowledgeAlarm(BACnetObjectId objectId, int toState, int procId, BACnetTimeStamp eventTimeStamp, BACnetTimeStamp ackTimeStamp) {
            // Uses the default wait turns and no tag.
            return AcknowledgeAlarm(objectId, toState, procId, eventTimeStamp, ackTimeStamp, BACnetObjectFactory.WaitTurns, null);
        }

        /// <summary>
        /// Completes an AcknowledgeAlarm request on a thread-pool task. The tag is read from the
        /// record before the monitor is entered and the event is built after the monitor is left.
        /// The event is raised even when no record was found, and its CustomTag is then null.
        /// </summary>
        private void DoReceiveSimpleAckAcknowledgeAlarmComplete(
            nint invokeId,
            BACnetAddress deviceAddress,
            BACnetObjectId objId,
            int toState,
            int procId,
            BACnetTimeStamp timeStamp,
            BACnetErrorReply err) {

            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            var invokery = tmpInvoke as BACnetInvokeAcknowledgeAlarm;
            var customTag = invokery?.Tag;
            try {
                LastError = err;
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.ReceiveSimpleAckAcknowledgeAlarmComplete",
                        err, customTag);
                }
                tmpInvoke?.SignalReply(err);
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }
            // The event carries this instance number cast to int, and the address, object, state,
            // process id and time stamp from the ack, not from the request.
            ReceivedAcknowledgeAlarmComplete?.Invoke(this, new BACnetReceivedAcknowledgeAlarmCompleteEventArgs((int) InstNumber, deviceAddress, objId, toState, procId, timeStamp, err) {
                CustomTag = customTag
            });
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        #endregion [Listening] =================================================================

        #endregion [AlarmFunctionality] ========================================================

        #region [BACnet-Object create - delete] ================================================

        /// <summary>
        /// Creates a BACnet object.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <param name="instNr">The instance number.</param>
        /// <param name="objectName">The object's name.</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="tag">The associated tag.</param>
        /// <param name="encoding">Optional character encoding type. Can be zero (in source code 0).</param>
        /// <param name="codepage">Optional character code page, needed for some types of character transformations.</param>
        /// <returns></returns>
        public BACnetObjectId CreateObject(BACnetObjectType objectType,
                                           int instNr,
                                           string objectName,
                                           int waitTurns,
                                           object tag = null,
                                           eBACnetStringType encoding = 0,
                                           int codepage = 0) {
            // Builds an initial write list with only the object name, and only when a name is
            // given. Without a name the device receives no initial values. The encoding and
            // codepage are placed in the BACnetString as given, with 0 as the default for both.
            List<BACnetWritePropertyValue> wps = null;
            if (!string.IsNullOrEmpty(objectName)) {
                wps = new List<BACnetWritePropertyValue>();
                wps.Add(new BACnetWritePropertyValue() {
                    PropertyId = eBACnetPropertyId.PROP_OBJECT_NAME,
                    PropertyContents = new BACnetPropertyContents().SetCharString(new BACnetString() { Value = objectName, Encoding =  (int)encoding, Codepage = codepage })
                });
            }
            return CreateObject(objectType, instNr, wps, waitTurns, tag);
        }

        /// <summary>
        /// Creates a BACnet object.
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <param name="instNr">The instance number.</param>
        /// <param name="writeProps">The list of initial properties.</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="tag">The associated tag.</param>
        /// <returns></returns>
        public BACnetObjectId CreateObject(BACnetObjectType objectType, int instNr, List<BACnetWritePropertyValue> writeProps, int waitTurns, object tag = null) {
            // Creates an object on the remote device and returns the id the device reports. It
            // returns Undefined when disconnected, when the send fails, or when the wait fails or
            // brings an error.
            if (!BACnetObjectFactory.IsConnected) {
                return BACnetObjectId.Undefined;
            }
            // ObjectId starts as Undefined. DoReceiveCreateObjectAnswer overwrites it with the id
            // from the answer, and that value is what the method returns.
            var writeList = new BACnetWriteList() {
                ObjectId = BACnetObjectId.Undefined
            };
            if (writeProps != null) {
                // Each write value is copied field by field into a write item. Null writeProps
                // gives an empty list.
                foreach (var widp in writeProps) {
                    writeList.WriteItems.Add(new BACnetWriteItem() {
                        PropertyId = widp.PropertyId,
                        Index = widp.Index,
                        Priority = widp.Priority,
                        Value = widp.Value,
                        WriteEpics = widp.IsEpics
                    });
                }
            }
            var invoke = new BACnetInvokeCreateObject() {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                ObjectType = objectType,
                InstNr = instNr,
                Tag = tag,
                WriteList = writeList
            };
            bool ret;
            lock (invoke) {
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                }
                var invokeId = BACnetClient.CreateObject(
                    invoke.InvokeId, this, Addr, objectType, instNr, writeList);
                if (invokeId != invoke.InvokeId) {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this, "BACnetDeviceInstance.CreateObject()",
                        BACnetObjectFactory.LastDirectError);
                    return BACnetObjectId.Undefined;
                }
                var waitResult = invoke.Wait();
                ret = waitResult && (invoke.Error == null);
                LastError = invoke.Error;
            }
            // The id is read from the record's WriteList, where the answer handler stored it under
            // the monitor before releasing the wait.
            return ret ? invoke.WriteList.ObjectId : BACnetObjectId.Undefined;
        }


        /// <summary>
        /// Completes a CreateObject request on a thread-pool task. The reported id and the index of
        /// the first failed initial value are stored on the record before SignalReply, so the
        /// waiter sees them. ReceivedCreateOrDeleteObjectAnswer is raised while the monitor is
        /// still held.
        /// </summary>
        private void DoReceiveCreateObjectAnswer(nint invokeId, BACnetObjectId objectId, BACnetErrorReply err,
            int firstFailed) {
            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                LastError = err;
                object customTag = null;
                if (tmpInvoke is BACnetInvokeCreateObject invoke) {
                    invoke.WriteList.ObjectId = objectId;
                    invoke.FirstFailed = firstFailed;
                    customTag = invoke.Tag;
                }
                // ReSharper disable once UseNullPropagation
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.ReceiveCreateObjectAnswer", err);
                }

                tmpInvoke?.SignalReply(err);
                // ReSharper disable once UseNullPropagation
                if (ReceivedCreateOrDeleteObjectAnswer != null) {
                    ReceivedCreateOrDeleteObjectAnswer(this,
                        new BACnetCreateOrDeleteObjectAnswerEventArgs {
                            ObjectId = objectId,
                            ErrorReceived = err,
                            FirstFailed = firstFailed,
                            CustomTag = customTag
                        });
                }
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }
            // BACnetTag on this instance is cleared after every create answer.
            BACnetTag = null;
            BACnetClient.ReleaseInvokeId(invokeId);
        }


        /// <summary>
        /// Deletes an object in a remote device.
        /// </summary>
        /// <param name="objectId">The object identifier.</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <returns>Returns true if successful.</returns>
        public bool DeleteObject(BACnetObjectId objectId, int waitTurns) {
            // Deletes an object on the remote device and waits for the answer. Result and
            // LastError follow the same pattern as the other confirmed requests.
            if (!BACnetObjectFactory.IsConnected) {
                return false;
            }
            var invoke = new BACnetInvokeDeleteObject {
                InvokeId = BACnetClient.GetInvokeId(),
                Timestamp = DateTime.UtcNow,
                WaitTurns = waitTurns,
                DeviceInstNumber = InstNumber,
                ObjectId = objectId
            };
            bool ret;
            lock (invoke) {
                if (!BACnetInvoke.AddInvoke(invoke.InvokeId, invoke)) {
                    throw new BACnetObjectLibraryException($"Duplicate Invoke-Id {invoke.InvokeId}.");
                }
                var invokeId = BACnetClient.DeleteObject(invoke.InvokeId, this, Addr, objectId);
                if (invokeId != invoke.InvokeId) {
                    BACnetInvoke.RemoveInvoke(invoke);
                    BACnetClient.ReleaseInvokeId(invoke.InvokeId);
                    LastError = BACnetObjectFactory.LastDirectError;
                    BACnetObjectFactory.ReportError(this, "BACnetDeviceInstance.DeleteObject()",
                        BACnetObjectFactory.LastDirectError);
                    return false;
                }
                var waitResult = invoke.Wait();
                ret = waitResult && (invoke.Error == null);
                LastError = invoke.Error;
            }
            return ret;
        }

        /// <summary>
        /// The delete answer carries no object id, so the event takes it from the record. It is
        /// Undefined when the record was already gone.
        /// </summary>
        private void DoReceiveDeleteObjectAnswer(nint invokeId, BACnetErrorReply err) {
            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                LastError = err;
                var objId = BACnetObjectId.Undefined;
                if (tmpInvoke is BACnetInvokeDeleteObject invoke) {
                    objId = invoke.ObjectId;
                }
                // ReSharper disable once UseNullPropagation
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.ReceiveDeleteObjectAnswer",
                        err);
                }
                tmpInvoke?.SignalReply(err);
                // ReSharper disable once UseNullPropagation
                if (ReceivedCreateOrDeleteObjectAnswer != null) {
                    ReceivedCreateOrDeleteObjectAnswer(this,
                        new BACnetCreateOrDeleteObjectAnswerEventArgs {
                            ObjectId = objId, ErrorReceived = err, IsDeleteReply = true
                        });
                }
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }
            BACnetTag = null;
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        #endregion [BACnet-Object create - delete] =============================================

        #region [Network layer management] =====================================================

        /// <summary>
        /// Reads the broadcast distribution table of a BACnet/IP device.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="customTag">The custom tag.</param>
        /// <returns></returns>
        public IList<BACnetBroadcastDistributionTableEntry> ReadBroadcastDistributionTable(int waitTurns, object customTag = null) {
            // Uses a short-lived caller that is registered for the duration of the using block and
            // unregistered on Dispose. The result is null when the send fails, the wait times out,
            // waitTurns is 0 or the answer is only a BVLC result. A non-success result also sets
            // LastError.
            IList<BACnetBroadcastDistributionTableEntry> ret = null;
            using (var caller = new BACnetNetworkManagementMessageCaller(this)) {
                var answer = caller.Send(new BACnetReadBroadcastDistributenTableMessage(), waitTurns, customTag)
                     as BACnetReadBroadcastDistributenTableAckMessage;
                if (caller.LastError != null) {
                    LastError = caller.LastError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.ReadBroadcastDistributionTable",
                        caller.LastError);
                }
                if (answer != null) {
                    ret = answer.Entries;
                }
            }
            return ret;
        }

        /// <summary>
        /// Writes the given broadcast distribution table to the remote device.
        /// </summary>
        /// <param name="bdt">The table.</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="customTag">The custom tag.</param>
        /// <returns></returns>
        public bool WriteBroadcastDistributenTable(IList<BACnetBroadcastDistributionTableEntry> bdt, int waitTurns, object customTag = null) {
            // Returns true unless the caller recorded an error. With waitTurns 0 the caller does
            // not wait, so true only means the message was sent.
            var ret = true;
            using (var caller = new BACnetNetworkManagementMessageCaller(this)) {
                caller.Send(new BACnetWriteBroadcastDistributenTableMessage(bdt), waitTurns, customTag);
                if (caller.LastError != null) {
                    LastError = caller.LastError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.WriteBroadcastDistributenTableEntry",
                        caller.LastError);
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the foreign device table of a BACnet/IP device.
        /// </summary>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="customTag">The custom tag.</param>
        /// <returns></returns>
        public IList<BACnetForeignDeviceTableEntry> ReadForeignDeviceTable(int waitTurns, object customTag = null) {
            // Same flow as ReadBroadcastDistributionTable, expecting a foreign-device-table ack.
            IList<BACnetForeignDeviceTableEntry> ret = null;
            using (var caller = new BACnetNetworkManagementMessageCaller(this)) {
                var answer = caller.Send(
                    new BACnetReadForeignDeviceTableMessage(), waitTurns, customTag)
                    as BACnetReadForeignDeviceTableAckMessage;
                if (caller.LastError != null) {
                    LastError = caller.LastError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.ReadForeignDeviceTable",
                        caller.LastError);
                }
                if (answer != null) {
                    ret = answer.Entries;
                }
            }
            return ret;
        }

        /// <summary>
        /// Deletes a entry from foreign device table of a BACnet/IP device.
        /// </summary>
        /// <param name="ipAddress">The ip address.</param>
        /// <param name="udpPort">The udp port.</param>
        /// <param name="waitTurns">The wait turns.</param>
        /// <param name="customTag">The custom tag.</param>
        /// <returns></returns>
        public bool DeleteForeignDeviceTableEntry(IPAddress ipAddress, ushort udpPort,
            int waitTurns, object customTag = null) {
            // Success means no error was recorded. A BVLC result with a non-success code is turned
            // into an error by the caller.
            var ret = true;
            using (var caller = new BACnetNetworkManagementMessageCaller(this)) {
                caller.Send(new BACnetDeleteForeignDeviceTableEntryMessage(ipAddress,  udpPort), waitTurns, customTag);
                if (caller.LastError != null) {
                    LastError = caller.LastError;
                    BACnetObjectFactory.ReportError(this,
                        "BACnetDeviceInstance.DeleteForeignDeviceTableEntry",
                        caller.LastError);
                    ret = false;
                }
            }
            return ret;
        }

        /// <summary>
        /// Called by the nested caller for each matched answer, including answers that carry a
        /// recorded error.
        /// </summary>
        private void NotifyManagementMessageAnswerReceived(DateTime receivedAt, BACnetNetworkManagementMessageBase message,
            BACnetErrorReply errorReceived = null, object customTag = null) {
            if (ReceivedNetworkManagementMessageAnswer != null) {
                ReceivedNetworkManagementMessageAnswer(this,
                    new BACnetNetworkManagementMessageAnswerEventArgs(receivedAt, message, errorReceived, customTag));
            }
        }

        #endregion [Network layer management] ==================================================

        #region [Overrides to catch for ObjectDataAddition]

        /// <summary>
        /// Receives a ReadProperty answer.
        /// </summary>
        /// <param name="invokeId"></param>
        /// <param name="prop">Delivered <see cref="BACnetPropertyBase" /> in case of success, null otherwise.</param>
        /// <param name="err">Contains error information if failed.</param>
        public override void ReceiveReadPropertyAnswer(nint invokeId,
                                                       BACnetPropertyBase prop,
                                                       BACnetErrorReply err) {
            // Processing runs on a thread-pool task, so the client's callback thread returns at
            // once. Answers handled this way may complete in any order.
            Task.Factory.StartNew(() => DoReceiveReadPropertyAnswer(invokeId, prop, err));
        }

        /// <summary>
        /// Common handler for ReadProperty answers. It removes the record, enters its monitor and
        /// passes the answer to the handler matching the record's type. Any error that remains is
        /// reported. The invoke id is released after the monitor is left, on every path.
        /// </summary>
        private void DoReceiveReadPropertyAnswer(nint invokeId,
                                                 BACnetPropertyBase prop,
                                                 BACnetErrorReply err) {
            if (BACnetInvoke.TryGetAndRemoveInvoke(invokeId, out var tmpInvoke)) {
                System.Threading.Monitor.Enter(tmpInvoke);
            }
            try {
                // LastError takes the raw error here, before the whole-array handler can clear
                // err, so it holds the error even when nothing is reported.
                LastError = err;
                if (tmpInvoke is BACnetInvokeReadObjIdArray) {
                    err = DoReceiveReadObjIdArrayAnswer(tmpInvoke as BACnetInvokeReadObjIdArray, prop, err);
                }
                else if (tmpInvoke is BACnetInvokeReadProtServicesSupported) {
                    err = DoReceiveReadProtServicesSupportedAnswer(tmpInvoke as BACnetInvokeReadProtServicesSupported, prop, err);
                }
                else if (tmpInvoke is BACnetInvokeReadApduProperty) {
                    err = DoReceiveReadApduPropertyAnswer(tmpInvoke as BACnetInvokeReadApduProperty, prop, err);
                }
                // ReSharper disable once UseNullPropagation
                if (err != null) {
                    BACnetObjectFactory.ReportError(this,
                        $"BACnetDeviceInstance.ReceiveReadPropertyAnswer",
                        err);
                }
            }
            finally {
                if (tmpInvoke != null) {
                    System.Threading.Monitor.Exit(tmpInvoke);
                }
            }
            BACnetClient.ReleaseInvokeId(invokeId);
        }

        /// <summary>
        /// Receives the i-have messages.
        /// </summary>
        /// <param name="deviceAddress">Device address</param>
        /// <param name="deviceNumber">Device number</param>
        /// <param name="obj">BACnetObject that is sent</param>
        public override void ReceiveIHave(BACnetAddress deviceAddress, uint deviceNumber, BACnetObjectBase obj) {
            // Matches an I-Have from the same network number and instance number whose object id
            // equals the pending Who-Has id or whose name equals the pending name. The object is
            // added, and both pending fields are cleared in any case, which ends the polling loop
            // of whichever LoadObject is waiting.
            if ((Addr.Net == deviceAddress.Net && InstNumber == deviceNumber) &&
                (obj != null && (obj.ObjectId == _invokedWhoHasId || (string)obj.ObjectName == _invokedObjectName))) {
                // Exceptions from creating or adding the object are reported, not passed on. The
                // finally block still clears the pending fields.
                try {
                    AddObject(BACnetObjectFactory.CreateBACnetObject(obj.ObjectId, obj.ObjectName), true);
                    _invokedWhoHasId = BACnetObjectId.Undefined;
                    _invokedObjectName = null;
                }
                catch (ArgumentException ex) {
                    BACnetObjectFactory.ReportException(this, "BACnetDeviceInstance.ReceiveIHave", ex);
                }
                catch (BACnetObjectLibraryException ex) {
                    BACnetObjectFactory.ReportException(this, "BACnetDeviceInstance.ReceiveIHave", ex);
                }
                finally {
                    _invokedWhoHasId = BACnetObjectId.Undefined;
                    _invokedObjectName = null;
                }
            }
        }

        /// <summary>
        /// Receives the back-up restore progress information.
        /// </summary>
        /// <param name="invokeId"></param>
        /// <param name="devId">Device id.</param>
        /// <param name="fileObj">Filename (device object).</param>
        /// <param name="fileObjDescription">File object description.</param>
        /// <param name="fileId">File id (file object).</param>
        /// <param name="totalFileNumber">Total file number.</param>
        /// <param name="actualFileNumber">Actual file number.</param>
        /// <param name="totalFileSize">the total size of all files.</param>
        /// <param name="actualFileSize">The actual size of all files.</param>
        /// <param name="err">If progress has failed, err is filled.</param>
        /// <param name="finished">True, if backup or restore is finished.</param>
        /// <returns>Returns a value indicating whether the backup/restore task should be canceled..</returns>
        public override bool ReceiveBackupRestoreProgress(
            nint invokeId, BACnetObjectId devId,
            string fileObj, string fileObjDescription,
            BACnetObjectId fileId, uint totalFileNumber, uint actualFileNumber,
            uint totalFileSize, uint actualFileSize,
            BACnetErrorReply err, bool finished) {
            // Runs on the client's thread and only reads IsAborted, so the client gets its
            // continue or stop answer at once. false means stop. The remaining work runs on a task
            // with this snapshot of the abort flag.
            var abort = false;
            if (BACnetInvoke.TryGetInvoke(invokeId, out var invoke) && invoke is BACnetInvokeBackupRestore backupRestore) {
                abort = backupRestore.IsAborted;
            }
            Task.Factory.StartNew(() => DoReceiveBackupRestoreProgress(
                invokeId, devId,
                fileObj, fileObjDescription, fileId,
                totalFileNumber, actualFileNumber, totalFileSize, actualFileSize,
                err, finished, abort));
            return !abort;
        }

        /// <summary>
        /// Receives the simple acknowledgement of reinit device complete.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="err">The err</param>
        public override void ReceiveSimpleAckReinitDeviceComplete(nint invokeId, BACnetErrorReply err) {
            // Passes the ack to a thread-pool task so the client's thread is not held while
            // waiters are released.
            Task.Factory.StartNew(() => DoReceiveSimpleAckReinitDeviceComplete(invokeId, err));
        }

        /// <summary>
        /// Receives the simple acknowledgement of reinit dc complete.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="err">The err</param>
        public override void ReceiveSimpleAckDeviceCommControlComplete(nint invokeId, BACnetErrorReply err) {
            // Same hand-off as the reinitialise ack.
            Task.Factory.StartNew(() => DoReceiveSimpleAckDeviceCommControlComplete(invokeId, err));
        }

        /// <summary>
        /// Receives the complex acknowledgement of get event information complete.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="deviceAddress">The device address.</param>
        /// <param name="eventInfo">The event information.</param>
        /// <param name="err">The err</param>
        public override void ReceiveComplexAckGetEventInformationComplete(nint invokeId,
            BACnetAddress deviceAddress, IEnumerable<BACnetEventSummary> eventInfo,
            BACnetErrorReply err) {
            // deviceAddress is not passed on. The handler identifies the request only by its
            // invoke id.
            Task.Factory.StartNew(() 
                => DoReceiveComplexAckGetEventInformationComplete(eventInfo, invokeId, err));
        }

        /// <summary>
        /// Receives the complex acknowledgement of alarm summary complete.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="deviceAddress">The device address.</param>
        /// <param name="eventInfo">The event information.</param>
        /// <param name="err">The err</param>
        public override void ReceiveAlarmSummaryComplete(nint invokeId, BACnetAddress deviceAddress,
            IEnumerable<BACnetAlarmSummary> eventInfo, BACnetErrorReply err) {
            // Hand-off to DoReceiveAlarmSummaryComplete on a thread-pool task.
            Task.Factory.StartNew(()
                => DoReceiveAlarmSummaryComplete(eventInfo, invokeId, err));
        }

        /// <summary>
        /// Receives the complex acknowledgement of enrollment summary complete.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="deviceAddress">The device address.</param>
        /// <param name="eventInfo">The event information.</param>
        /// <param name="err">The err</param>
        public override void ReceiveEnrollmentSummaryComplete(nint invokeId, BACnetAddress deviceAddress,
            IEnumerable<BACnetEnrollmentSummary> eventInfo, BACnetErrorReply err) {
            // Hand-off to DoReceiveEnrollmentSummaryComplete on a thread-pool task.
            Task.Factory.StartNew(()
                => DoReceiveEnrollmentSummaryComplete(eventInfo, invokeId, err));
        }

        /// <summary>
        /// Handles the CreateObject response.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="objectId">The object identifier.</param>
        /// <param name="err">The err</param>
        /// <param name="firstFailed">The first failed.</param>
        public override void ReceiveCreateObjectAnswer(nint invokeId, BACnetObjectId objectId, BACnetErrorReply err,
            int firstFailed) {
            // Hand-off to DoReceiveCreateObjectAnswer on a thread-pool task.
            Task.Factory.StartNew(()
                => DoReceiveCreateObjectAnswer(invokeId, objectId, err, firstFailed));
        }

        /// <summary>
        /// Receives the DeleteObject response.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="err">The err</param>
        public override void ReceiveDeleteObjectAnswer(nint invokeId, BACnetErrorReply err) {
            // Hand-off to DoReceiveDeleteObjectAnswer on a thread-pool task.
            Task.Factory.StartNew(() 
                => DoReceiveDeleteObjectAnswer(invokeId, err));
        }

        /// <summary>
        /// Receives the simple acknowledgement of AcknowledgeAlarm.
        /// </summary>
        /// <param name="invokeId">The invoke identifier.</param>
        /// <param name="deviceAddress">The device address.</param>
        /// <param name="objId">The object identifier.</param>
        /// <param name="toState">The ToState indicates the event state being acknowledged.</param>
        /// <param name="procId">The proc identifier.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="err">The err</param>
        public override void ReceiveSimpleAckAcknowledgeAlarmComplete(nint invokeId, BACnetAddress deviceAddress,
            BACnetObjectId objId, int toState, int procId, BACnetTimeStamp timeStamp, BACnetErrorReply err) {
            // Hand-off to DoReceiveSimpleAckAcknowledgeAlarmComplete. The ack's own fields are
            // carried along for the event.
            Task.Factory
                .StartNew(()
                    => DoReceiveSimpleAckAcknowledgeAlarmComplete(invokeId, deviceAddress, objId, toState, procId, timeStamp, err));
        }

        #endregion [Overrides to catch for ObjectDataAddition]

        #region [BACnetInvokeReadObjIdArray - InternalClass] ===================================

        /// <summary>
        /// Record for object-id array reads. Index -1 means the whole array, 0 means the length,
        /// and 1 or more means one element. The answer handler fills SizeOfObjectListArray for
        /// index 0 and ObjectIds for the others.
        /// </summary>
        internal class BACnetInvokeReadObjIdArray : BACnetInvoke {
            public eBACnetPropertyId PropertyId { get; set; }
            public int Index { get; set; }
            public int SizeOfObjectListArray { get; set; }
            public List<BACnetObjectId> ObjectIds { get; set; }
        }
        #endregion [BACnetInvokeReadObjIdArray - InternalClass] ================================

        #region [BACnetInvokeReadApduProperty - InternalClass] ================================

        /// <summary>
        /// Carries the APDU values collected so far into the request and the merged values back
        /// out.
        /// </summary>
        internal class BACnetInvokeReadApduProperty : BACnetInvoke {
            public eBACnetPropertyId PropertyId { get; set; }
            public BACnetApduProperties ApduProperties { get; set; }
        }
        #endregion [BACnetInvokeReadApduProperty - InternalClass] ==============================

        #region [BACnetInvokeReadProtServicesSupported - InternalClass] ========================

        /// <summary>
        /// Holds the decoded bit string until LoadServicesSupported copies it out.
        /// </summary>
        internal class BACnetInvokeReadProtServicesSupported : BACnetInvoke {
            public eBACnetPropertyId PropertyId { get; set; }
            public BACnetBitString ServicesSupported { get; set; }
        }
        #endregion [BACnetInvokeReadProtServicesSupported - InternalClass] ======================

        #region [BACnetInvokeBackupRestore - InternalClass] ====================================

        /// <summary>
        /// IsBackup picks the progress event steps. IsAborted is set by CancelBackupRestore and
        /// read on each progress call to tell the client to stop.
        /// </summary>
        internal class BACnetInvokeBackupRestore : BACnetInvoke {
            public bool IsBackup { get; set; }
            public bool IsAborted { get; set; }
        }
        #endregion [BACnetInvokeBackupRestore - InternalClass] =================================

        #region [BACnetInvokeReinit - InternalClass] ===========================================

        /// <summary>
        /// Keeps the requested reinitialisation type with the record.
        /// </summary>
        internal class BACnetInvokeReinit : BACnetInvoke {
            public eBACnetReinitType ReinitType { get; set; }
        }
        #endregion [BACnetInvokeReinit - InternalClass] ========================================

        #region [BACnetInvokeDeviceCommControl - InternalClass] ================================

        /// <summary>
        /// Keeps the requested communication-control type with the record.
        /// </summary>
        internal class BACnetInvokeDeviceCommControl : BACnetInvoke {
            public eBACnetDeviceCommControlType DeviceCommContolType { get; set; }
        }
        #endregion [BACnetInvokeDeviceCommControl - InternalClass] =============================

        #region [BACnetInvokeGetEventInfo - InternalClass] =====================================

        /// <summary>
        /// Adds no data. The separate type keeps these records distinct from the other requests in
        /// the shared invoke table.
        /// </summary>
        private class BACnetInvokeGetEventInfo : BACnetInvoke {
        }
        #endregion [BACnetInvokeGetEventInfo - InternalClass] ==================================

        #region [BACnetInvokeGetAlarmSummary - InternalClass] ==================================

        /// <summary>
        /// Adds no data, like the event-information record.
        /// </summary>
        private class BACnetInvokeGetAlarmSummary : BACnetInvoke {
        }
        #endregion [BACnetInvokeGetAlarmSummary - InternalClass] ===============================

        #region [BACnetInvokeGetEnrollmentSummary - InternalClass] =============================

        /// <summary>
        /// Adds no data, like the other summary records.
        /// </summary>
        private class BACnetInvokeGetEnrollmentSummary : BACnetInvoke {
        }
        #endregion [BACnetInvokeGetEnrollmentSummary - InternalClass] ==========================

        #region [BACnetInvokeEventAlarm - InternalClasses] =====================================

        /// <summary>
        /// Keeps the acknowledged values and the caller's tag. Only the tag is read back, by the
        /// ack handler.
        /// </summary>
        internal class BACnetInvokeAcknowledgeAlarm : BACnetInvoke {
            public BACnetObjectId ObjectId { get; set; }
            public int ToState { get; set; }
            public int ProcId { get; set; }
            public BACnetTimeStamp EventTimeStamp { get; set; }
            public BACnetTimeStamp AckTimeStamp { get; set; }
            public object Tag { get; set; }
        }

        #endregion [BACnetInvokeEventAlarm - InternalClasses] ==================================

        #region [BACnetInvokeCreateObject - InternalClass] =====================================

        /// <summary>
        /// WriteList.ObjectId and FirstFailed are filled from the create answer. Tag is handed back
        /// through ReceivedCreateOrDeleteObjectAnswer.
        /// </summary>
        internal class BACnetInvokeCreateObject : BACnetInvoke {
            public BACnetObjectType ObjectType { get; set; }
            public int InstNr { get; set; }
            public BACnetWriteList WriteList { get; set; }
            public int FirstFailed { get; set; }
            public object Tag { get; set; }
        }

        #endregion [BACnetInvokeCreateObject - InternalClass] ==================================

        #region [BACnetInvokeDeleteObject - InternalClass] =====================================

        /// <summary>
        /// Kept because the delete answer does not repeat the object id.
        /// </summary>
        internal class BACnetInvokeDeleteObject : BACnetInvoke {
            public BACnetObjectId ObjectId { get; set; }
        }

        #endregion [BACnetInvokeCreateObject - InternalClass] ==================================

        #region [BACnetNetworkManagementMessageCaller - InternalClass] =========================

        /// <summary>
        /// Sends one network-layer message to the device's address and, unless waitTurns is 0,
        /// waits on its own monitor for a reply of the matching BVLC type. It registers with the
        /// client in the constructor and unregisters in Dispose through Reset, so it should always
        /// be used in a using block.
        /// </summary>
        private class BACnetNetworkManagementMessageCaller : BACnetClientCallerBase, System.IDisposable {
            /// <summary>
            /// Set by SignalReply under the monitor and consumed and reset by Wait, so one Send
            /// never sees the reply flag of an earlier Send.
            /// </summary>
            private bool _signalReply;

            public BACnetNetworkManagementMessageCaller(BACnetDeviceInstance deviceInstance) {
                DeviceInstance = deviceInstance;
                BACnetClient.Register(this);
            }

            private BACnetDeviceInstance DeviceInstance { get; set; }

            /// <summary>
            /// A waitTurns of 0 means send only. Send then returns null without waiting, and
            /// SignalReply does nothing.
            /// </summary>
            private bool IsSync => (WaitTurns != 0);

            private int WaitTurns { get; set; }

            private bool IsCanceled { get; set; }

            private object SyncRoot => this;

            private BACnetNetworkManagementMessageBase Message { get; set; }

            private object CustomTag { get; set; }

            /// <summary>
            /// Sends the specified network message to an other device.
            /// </summary>
            /// <param name="message">Network message.</param>
            /// <param name="waitTurns">Waits for an answer or Network error if 0 (No response message!).</param>
            /// <param name="customTag">The custom tag (id).</param>
            /// <returns></returns>
            public BACnetNetworkManagementMessageBase Send(BACnetNetworkManagementMessageBase message, int waitTurns, object customTag) {
                // Stores the request for reply matching, sends it and waits. It returns null on
                // send failure, for a send-only call, or on timeout (a TIMEOUT service error).
                // Otherwise it returns the reply that ReceiveNetworkEvent left in BACnetTag.
                BACnetNetworkManagementMessageBase ret;
                lock (SyncRoot) {
                    LastError = null;
                    WaitTurns = waitTurns;
                    Message = message;
                    CustomTag = customTag;
                    // Message and CustomTag are set before sending, so a fast reply can already be
                    // matched against this request.
                    var sendSuccess = BACnetClient.SendNetworkManagementMessage(DeviceInstance.Addr, message);
                    if (!sendSuccess) {
                        LastError = BACnetObjectFactory.LastDirectError;
                        return null;
                    }
                    if (!IsSync) {
                        return null;
                    }
                    if (!Wait()) {
                        LastError = new BACnetError($"ReceiveNetworkEvent({message.BaseType})",
                            eBACnetStatus.SERVICE_ERROR, eBACnetErrorCode.TIMEOUT, eBACnetErrorClass.DEVICE);
                        return null;
                    }
                    ret = BACnetTag as BACnetNetworkManagementMessageBase;
                }
                return ret;
            }

            /// <summary>
            /// Waits for answer
            /// </summary>
            /// <returns></returns>
            private bool Wait() {
                if (!IsSync) {
                    return true;
                }
                var waited = 0;
                // Each turn waits up to 100 ms, so 30 turns allow about 3 seconds. The loop also
                // stops early on a reply, on a cancel or when the factory reports being
                // disconnected. Monitor.Wait releases the lock on this object, which lets
                // ReceiveNetworkEvent enter it and signal.
                while ((!_signalReply) && !IsCanceled && waited++ < WaitTurns) {
                    System.Threading.Monitor.Wait(this, 100);
                    if (!BACnetObjectFactory.IsConnected) {
                        break;
                    }
                }
                // A reply that arrived is returned as true even if the loop ended because of a
                // cancel or a disconnect.
                var ret = _signalReply;
                _signalReply = false;
                return ret;
            }

            /// <summary>
            /// Signals the reply received.
            /// </summary>
            /// <returns></returns>
            private void SignalReply() {
                if (!IsSync) {
                    return;
                }
                _signalReply = true;
                System.Threading.Monitor.Pulse(this);
            }

            /// <summary>
            /// Cancels waiting.
            /// </summary>
            public void Cancel() {
                // Sets the flag that Wait checks at the start of each turn.
                IsCanceled = true;
                if (IsSync) {
                    System.Threading.Monitor.Pulse(this);
                }
            }

            /// <summary>
            /// Resets unregister this instance from client.
            /// </summary>
            public override void Reset() {
                // Called by Dispose. It removes the client registration made in the constructor.
                BACnetClient.Unregister(this);
            }

            /// <summary>
            /// Receive the specified network message from an other device.
            /// </summary>
            /// <param name="received">Indication, when the message was received.</param>
            /// <param name="deviceAddress">Network address of sending device.</param>
            /// <param name="message">Network message.</param>
            public override void ReceiveNetworkEvent(DateTime received, BACnetAddress deviceAddress, BACnetNetworkManagementMessageBase message) {
                // A reply is dropped only when its address has the same length as the device
                // address but is not equal. Addresses of a different length pass on to the type
                // check.
                if ((DeviceInstance.Addr.Len == deviceAddress.Len) && !DeviceInstance.Addr.Equals(deviceAddress)) {
                    return;
                }
                var equalType = false;
                // Write-table and delete-entry requests accept only a BVLC result. Read-table
                // requests accept a result or their own ack. A result with a code other than
                // SUCCESS becomes a reject error in LastError, which Send's caller then sees.
                if (message is BACnetVirtualLinkControlMessage vlc4) {
                    if (Message is BACnetVirtualLinkControlMessage vlc) {
                        switch (vlc.Type) {
                            case eBACnetVirtualLinkLayerMessageType.BVLC_WRITE_BROADCAST_DISTRIBUTION_TABLE:
                                equalType = vlc4.Type == eBACnetVirtualLinkLayerMessageType.BVLC_RESULT;
                                break;
                            case eBACnetVirtualLinkLayerMessageType.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE:
                                equalType = vlc4.Type == eBACnetVirtualLinkLayerMessageType.BVLC_RESULT || vlc4.Type == eBACnetVirtualLinkLayerMessageType.BVLC_READ_BROADCAST_DISTRIBUTION_TABLE_ACK;
                                break;
                            case eBACnetVirtualLinkLayerMessageType.BVLC_READ_FOREIGN_DEVICE_TABLE:
                                equalType = vlc4.Type == eBACnetVirtualLinkLayerMessageType.BVLC_RESULT || vlc4.Type == eBACnetVirtualLinkLayerMessageType.BVLC_READ_FOREIGN_DEVICE_TABLE_ACK;
                                break;
                            case eBACnetVirtualLinkLayerMessageType.BVLC_DELETE_FOREIGN_DEVICE_TABLE_ENTRY:
                                equalType = vlc4.Type == eBACnetVirtualLinkLayerMessageType.BVLC_RESULT;
                                break;
                        }
                        if (equalType) {
                            if ((vlc4 is BACnetVirtualLinkControlMessageResult vlcr) && vlcr.ResultCode != eBACnetVirtualLinkControlMessageResultCode.SUCCESS) {
                                LastError = new BACnetRejectError($"ReceiveNetworkEvent({vlc.BaseType},{vlc.Type})", eBACnetStatus.ERROR_RESPONSE, eBACnetRejectReason.OTHER);
                            }
                        }
                    }
                }
                // Replies of any other type, or with no matching request, are ignored without
                // touching the wait.
                if (!equalType) {
                    return;
                }
                // Set the Tag first
                // Then check if the LastError is set & fire te Answer-Event
                var customTag = CustomTag;
                // CustomTag and LastError are copied before taking the lock, so the event below
                // reports the state that belongs to this reply.
                var lastError = LastError;
                lock (SyncRoot) {
                    // The reply is stored before the pulse, so Send reads it as soon as Wait
                    // returns.
                    BACnetTag = message;
                    SignalReply();
                }
                // The event is raised outside the lock and also for send-only requests, where
                // SignalReply did nothing.
                DeviceInstance.NotifyManagementMessageAnswerReceived(received, message, lastError, customTag);
            }

            /// <summary>
            /// Disposing only unregisters. It does not cancel a Send still waiting on another
            /// thread.
            /// </summary>
            public void Dispose() {
                Reset();
            }
        }
        #endregion [BACnetNetworkManagementMessageCaller - InternalClass] ======================
    }
}
