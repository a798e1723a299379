/*
 * Holds the BACnet value types that other code passes around. These are APDU transfer settings
 * with a default set, device-to-address and VT-session pairings, a network address and a
 * notification destination. BACnetAddress compares by network number and its first Len MAC bytes.
 * It can become an IP address or endpoint, and it round-trips through a "(net) HEX" text form via
 * ToString and TryParse. BACnetDestination deep-copies its two bit strings when copied and reads
 * weekday and transition flags from them by fixed bit positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace SolreZo.BACnet.BACnetBaseLibrary {
	public struct BACnetApduProperties {
		public uint Mask { get; set; }
		public uint MaxLength { get; set; }
		public uint Segmentation { get; set; }
		public uint MaxSegments { get; set; }
		public uint WindowSize { get; set; }
		public uint SegmentTimeout { get; set; }
		public uint Timeout { get; set; }
		public uint RetryCount { get; set; }
		public uint MaxSegmentsToSend { get; set; }

		/// <summary>
		/// Returns a fresh struct on each read, so callers can change their copy without touching
		/// later defaults.
		/// </summary>
		public static BACnetApduProperties Default {
			get {
				var apduProperties = new BACnetApduProperties {
					Mask = 0xFF,
					MaxLength = 1024,
					Segmentation = 0,
					MaxSegments = 127,
					WindowSize = 16,
					SegmentTimeout = 2000,
					Timeout = 3000,
					RetryCount = 5,
					MaxSegmentsToSend = 16
				};
				return apduProperties;
			}
		}
	}

	public struct BACnetAddressBinding {
		public BACnetObjectId DeviceObjectIdentifier { get; set; }
		public BACnetAddress DeviceAddress { get; set; }
	}

	public struct BACnetVtSession {
		public uint LocalVtSessionId { get; set; }

		public uint RemoteVtSessionId { get; set; }

		public BACnetAddress VtAddress { get; set; }
	}
	/// <summary>
	/// Whereas addresses within a network are identified by the MAC layer, addresses
	/// across a BACnet internetwork are identified using the BACnetaddress
	/// structure.
	/// </summary>
	public struct BACnetAddress {
		public const ushort BACnetNetworkLocal = 0;
		public const ushort BACnetNetworkGlobal = 0xFFFF;
		public const byte BACnetMacBroadcastLength = 0;

		public ushort Net { get; set; }
		public byte Len { get; set; }
		public byte[] Adr { get; set; }

		public override bool Equals(object obj)
		{
			// Keeps the field-wise struct comparison as the fallback; the block below only
			// upgrades it to a byte comparison.
			var result = base.Equals(obj);

			if (obj is BACnetAddress)
			{
				var bacNetAddr = (BACnetAddress) obj;
				// Only the first Len bytes count, so Net 1, Len 6 with two different arrays
				// holding the same six bytes is equal even if either array has extra trailing
				// bytes.
				if (bacNetAddr.Len == Len &&
					bacNetAddr.Net == Net &&
					bacNetAddr.Adr != null &&
					Adr != null &&
					Adr.Length >= Len &&
					bacNetAddr.Adr.Length >= Len)
				{
					result = true;

					for (var i =0; i< Len; i++)
					{
						if (bacNetAddr.Adr[i] != Adr[i])
						{
							result = false;
							break;
						}
					}
				}

			}

			return result;
		}

		public override int GetHashCode() {
			// Uses only Net and Len, which every pair of equal addresses shares; e.g. Net 1, Len 6
			// gives 256 ^ 6 = 262.
			return (Net << 8) ^ Len;
		}

		public static explicit operator IPAddress(BACnetAddress bacNetAddress) {

			// Any address of six or more bytes is read as IPv4 from its first four bytes; shorter
			// ones yield null.
			return bacNetAddress.Len < 6 ? null : new IPAddress(new[] { bacNetAddress.Adr[0], bacNetAddress.Adr[1], bacNetAddress.Adr[2], bacNetAddress.Adr[3] });
		}

		public static explicit operator IPEndPoint(BACnetAddress bacNetAddress) {
			if (bacNetAddress.Len < 6) {
				return null;
			}

			// The bytes are passed low-first, so on a little-endian machine Adr[4] is the high
			// byte: 0xBA, 0xC0 gives port 47808.
			var port = (uint)BitConverter.ToUInt16(new[] { bacNetAddress.Adr[5], bacNetAddress.Adr[4] }, 0);

			var ipAddr = new IPAddress(new[] { bacNetAddress.Adr[0], bacNetAddress.Adr[1], bacNetAddress.Adr[2], bacNetAddress.Adr[3] });

			return port > 0xFFFF ? null : new IPEndPoint(ipAddr, (int)port);
		}

		public override string ToString()
		{
			var retval = string.Empty;
			var adr = Adr;
			if (adr != null)
			{
				// Formats the whole array, not just Len bytes, e.g. Net 1 with C0 A8 01 02 BA C0
				// gives "(1) C0A80102BAC0".
				var adrString = BitConverter.ToString(adr);
				adrString = adrString.Replace("-", "");
				retval = string.Format("({0}) {1}", Net.ToString(CultureInfo.InvariantCulture), adrString);
			}
			return retval;
		}

		public static bool TryParse(string value, out BACnetAddress result)
		{
			var sucess = false;
			result = new BACnetAddress();
			// The text must start with '(' after trimming, so the part before it has to be empty.
			var segments = value.Trim().Split(new[] { '(' }, 2);
			if (segments.Length == 2 && segments[0].Length == 0)
			{
				segments = segments[1].Split(new[] { ')' }, 2);

				ushort networkNr;
				if (segments.Length == 2 && UInt16.TryParse(segments[0], out networkNr))
				{
					var adrStr = segments[1].Trim();
					var length = adrStr.Length;
					// Needs a non-empty, even count of hex digits so each pair becomes one byte;
					// "(1) ABC" fails here.
					if (length > 1 && length % 2 == 0)
					{
						var macAdr = new byte[length / 2];
						sucess = true;
						for (var i = 0; i < macAdr.Length; i++)
						{
							byte cbyte;
							if (Byte.TryParse(adrStr.Substring(2*i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out cbyte))
							{
								macAdr[i] = cbyte;
							}
							else
							{
								sucess = false;
								break;
							}
						}

						if (sucess)
						{
							// result is only replaced once every pair parsed, so a failure returns
							// false with a default address.
							result = new BACnetAddress {Net = networkNr, Len = (byte) macAdr.Length, Adr = macAdr};
						}
					}
				}
			}

			return sucess;
		}
	}

	/// <summary>
	/// A destination specifies a "recipient" (a device or address) to which
	/// notifications are sent, along with the process identifier (within the recipient)
	/// that is supplied with the notification, and information concerning
	/// appropriate days and times for successful transmission and the priority to
	/// be used in transmitting each class of notification (e.g. alarm, event, etc.).
	/// </summary>
	public class BACnetDestination {

		/// <summary>
		/// This const is legacy style for valid BACnetDestination Arrays with 7 members
		/// </summary>
		public const int ValidDaysLength = 7;
		/// <summary>
		/// This const is legacy style for valid BACnetDestination Arrays with 3 members
		/// </summary>
		public const int TransitionsLength = 3;

		/// <summary>
		/// Default constructor for BACnetDestination
		/// </summary>
		public BACnetDestination() { }
		/// <summary>
		/// Initializes a new instance of BACnetDestination with values from origin
		/// </summary>
		/// <param name="origin">Original object with values</param>
		public BACnetDestination(BACnetDestination origin) {
			FromTime = origin.FromTime;
			IssueConfNotification = origin.IssueConfNotification;
			ProcessId = origin.ProcessId;
			ToTime = origin.ToTime;
			// The bit strings are rebuilt through their copy constructor rather than shared with
			// origin.
			ValidDaysRaw = new BACnetBitString(origin.ValidDaysRaw);
			Transitions = new BACnetBitString(origin.Transitions);
			Recipient = origin.Recipient;
		}

		public BACnetTime FromTime { get; set; }

		public BACnetTime ToTime { get; set; }

		public Dictionary<DayOfWeek, bool> ValidDays {
			get {
				var retval = new Dictionary<DayOfWeek, bool>();
				var validDays = (BitArray)ValidDaysRaw;
				var dayIndex = new Dictionary<int, DayOfWeek> { { 0, DayOfWeek.Monday }, { 1, DayOfWeek.Tuesday }, { 2, DayOfWeek.Wednesday }, { 3, DayOfWeek.Thursday }, { 4, DayOfWeek.Friday }, { 5, DayOfWeek.Saturday }, { 6, DayOfWeek.Sunday } };
				foreach (var day in dayIndex) {
					// Bit 0 is Monday through bit 6 Sunday; a null cast result or a shorter string
					// reports the missing days as false.
					retval.Add(day.Value, validDays != null && day.Key < validDays.Length && ValidDaysRaw[day.Key]);
				}
				return retval;
			}
		}

		public BACnetBitString ValidDaysRaw { get; set; }

		public bool IssueConfNotification { get; set; }

		public uint ProcessId { get; set; }

		public BACnetBitString Transitions { get; set; }

		public bool ToOffNormal {
			// Transition bits are read by position: 0 to-offnormal, 1 to-fault, 2 to-normal.
			get { return Transitions[0]; }
		}

		public bool ToFault {
			get { return Transitions[1]; }
		}

		public bool ToNormal {
			get { return Transitions[2]; }
		}

		public BACnetRecipient Recipient { get; set; }

		public override bool Equals(object obj) {
			var dest = obj as BACnetDestination;
			// Both FromTime and ToTime must be non-null for a match, and the valid-day strings
			// must have equal length before the bit loop runs.
			var result = dest != null && (FromTime != null && FromTime.Equals(dest.FromTime) &&
										  ToTime != null && ToTime.Equals(dest.ToTime) &&
										  ToOffNormal == dest.ToOffNormal &&
										  ToNormal == dest.ToNormal &&
										  ToFault == dest.ToFault &&
										  ProcessId == dest.ProcessId &&
										  IssueConfNotification == dest.IssueConfNotification &&
										  Recipient == dest.Recipient &&
										  ValidDaysRaw != null &&
										  dest.ValidDaysRaw != null &&
										  ValidDaysRaw.Length == dest.ValidDaysRaw.Length);
			if (result) {
				// Only the first seven valid-day bits are compared.
				for (var i = 0; i < ValidDaysLength; i++) {
					if (ValidDaysRaw[i] != dest.ValidDaysRaw[i]) {
						result = false;
						break;
					}
				}
			}
			return result;
		}

		public override int GetHashCode() {
			// Built from two fields that Equals also compares, so equal destinations hash alike.
			return ProcessId.GetHashCode() ^ IssueConfNotification.GetHashCode();
		}
	}
}
