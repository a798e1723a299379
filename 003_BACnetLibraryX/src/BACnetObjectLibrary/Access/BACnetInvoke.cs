/*
 * Pending request invocations are tracked in a static table keyed by their invoke id, and every
 * access to the table locks the table itself. A synchronous caller blocks in Wait on the
 * invocation's own monitor. SignalReply or Cancel pulses that same monitor to wake it. The wait
 * polls in 100 ms slices and stops on a reply, on cancellation, when the turn budget runs out, or
 * when the factory reports a lost connection. Wait, SignalReply and Cancel on a synchronous
 * invocation must run while the caller holds the lock on that instance, because Monitor.Wait and
 * Monitor.Pulse require it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SolreZo.BACnet.BACnetBaseLibrary;
using SolreZo.BACnet.CliBACnetWrapper;

namespace SolreZo.BACnet.BACnetObjectLibrary
{
    /// <summary>
    /// This class is used for sync/async communication in request and response analogy.
    /// A number of instances of this class can be prepared so that you can
    /// make a group call or multiple differrent requests before you wait for response.
    /// Therefore the invocation is the better term then the request.
    /// </summary>
    internal class BACnetInvoke
    {
        #region Private fields

        /// <summary>
        /// SignalReply sets this flag and Wait clears it after reading, so one reply satisfies only
        /// one Wait call.
        /// </summary>
        private bool _signalReply;
        private static readonly Dictionary<IntPtr, BACnetInvoke> Invokes = new Dictionary<IntPtr, BACnetInvoke>();

        #endregion

        #region Properties

        public IntPtr InvokeId { get; set; }

        /// <summary>
        /// A WaitTurns value of -1 means wait without limit, and 0 marks an asynchronous
        /// invocation.
        /// </summary>
        public bool IsInfinite
        {
            get
            {
                return WaitTurns == -1;
            }
        }

        public bool IsSync
        {
            get
            {
                return WaitTurns != 0;
            }
        }

        public int WaitTurns { get; set; }

        public DateTime Timestamp { get; set; }

        public uint? DeviceInstNumber { get; set; }

        public BACnetErrorReply Error { get; set; }

        public bool IsCanceled { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// The error is stored even for asynchronous invocations, but only synchronous ones set the
        /// reply flag and wake the waiter.
        /// </summary>
        public void SignalReply(BACnetErrorReply err)
        {
            Error = err;

            if (!IsSync)
            {
                return;
            }

            _signalReply = true;
            
            Monitor.Pulse(this);
        }

        public bool Wait()
        {
            if (!IsSync)
            {
                return true;
            }

            var i = 0;
            // The post-increment compares before counting, so WaitTurns 30 allows 30 slices, about
            // 3 seconds. A pulse ends a slice early, and the loop then rechecks the flags.
            while (!_signalReply && !IsCanceled && (IsInfinite || i++ < WaitTurns))
            {
                Monitor.Wait(this, 100);
                
                // If the connection drops, the loop ends and the method returns false unless a
                // reply already arrived.
                if (!BACnetObjectFactory.IsConnected)
                {
                    break;
                }
            }

            var result = _signalReply;
            _signalReply = false;
            return result;
        }

        protected virtual bool TryCancelInvoke()
        {
            // The request is first cancelled at the client, and local state changes only if that
            // succeeds.
            var result = BACnetClient.CancelInvoke(InvokeId);
            if (result)
            {
                Cancel();
            }

            return result;
        }

        public bool Cancel()
        {
            // Removal succeeds only when the table entry is this very instance. A second cancel,
            // or one after the reply removed it, returns false and leaves IsCanceled unchanged.
            var result = RemoveInvoke(this);
            if (result)
            {
                IsCanceled = true;

                if (IsSync)
                {
                    Monitor.Pulse(this);
                }
            }

            return result;
        }
        #endregion

        #region static Methods

        internal static int CountOfCurrentInvokes
        {
            get
            {
                return Invokes.Count;
            }
        }

        internal static void CancelPendingInvokes()
        {
            lock (Invokes)
            {
                // The keys are copied because cancelling removes entries, and removing while
                // enumerating the live dictionary would throw.
                foreach (var key in Invokes.Keys.ToList())
                {
                    var invoke = Invokes[key];
                    if (invoke != null)
                    {
                        // The instance is locked so Cancel may pulse its monitor. Locks are taken
                        // table first, then instance.
                        lock (invoke)
                        {
                            invoke.TryCancelInvoke();
                        }
                    }
                }
            }
        }

        internal static bool AddInvoke(IntPtr invokeId, BACnetInvoke invoke)
        {
            bool result;
            lock (Invokes)
            {
                // A duplicate id is rejected and the existing entry stays.
                result = !Invokes.ContainsKey(invokeId);
                if (result)
                {
                    Invokes.Add(invokeId, invoke);
                }
            }

            return result;
        }

        internal static bool RemoveInvoke(BACnetInvoke invoke)
        {
            var result = false;
            lock (Invokes)
            {
                BACnetInvoke dictInvoke;
                if (Invokes.TryGetValue(invoke.InvokeId, out dictInvoke) && dictInvoke == invoke)
                {
                    result = Invokes.Remove(invoke.InvokeId);
                }
            }

            return result;
        }

        internal static bool TryGetAndRemoveInvoke(IntPtr invokeId, out BACnetInvoke invoke)
        {
            bool result;
            lock (Invokes)
            {
                // Lookup and removal happen under one lock, so only one caller obtains a given
                // invocation.
                result = Invokes.TryGetValue(invokeId, out invoke);
                if (result)
                {
                    Invokes.Remove(invokeId);
                }
            }

            return result;
        }

        internal static bool TryGetInvoke(IntPtr invokeId, out BACnetInvoke invoke)
        {
            bool result;
            lock (Invokes)
            {
                result = Invokes.TryGetValue(invokeId, out invoke);
            }

            return result;
        }

        #endregion
    }
}
