using System;
using System.IO;
using System.Text;

namespace SolreZo.BACnet.BACnetBaseLibrary {
	public static class BACnetConstants {
		private static uint _bacnetMaxMacAddress = 8;
		private static uint _maxMacIp = 6;
		private static uint _maxMacEther = 6;
		private static uint _maxMacPtp = 1;
		private static uint _maxInstanceNumber = 4194303;
		private static uint _minInstanceNumber = 0;
		private static int _arrayVoidIndex = -1;
		private static int _arrayCount = 0;
		private static int _entireArray = -1;
		private static ushort _unspecifiedYear = 65535;
		private static byte _unspecifiedDayOfMonth = 255;
		private static byte _lastDayOfMonth = 32;
		private static byte _oddDayOfMonth = 33;
		private static byte _evenDayOfMonth = 34;
		private static byte _unspecifiedHour = 255;
		private static byte _unspecifiedMinute = 255;
		private static byte _unspecifiedSecond = 255;
		private static byte _unspecifiedHundredths = 255;

		public static uint BACnetMaxMacAddress {
			get { return _bacnetMaxMacAddress; }
		}

		public static uint BACnetMaxMacIp {
			get { return _maxMacIp; }
		}

		public static uint BACnetMaxMacEther {
			get { return _maxMacEther; }
		}

		public static uint BACnetMaxMacPtp {
			get { return _maxMacPtp; }
		}

		public static uint BACnetMaxInstanceNumber {
			get { return _maxInstanceNumber; }
		}

		public static uint BACnetMinInstanceNumber {
			get { return _minInstanceNumber; }
		}

		public static int ArrayVoidIndex {
			get { return _arrayVoidIndex; }
		}

		public static int ArrayCount {
			get { return _arrayCount; }
		}

		public static int EntireArray {
			get { return _entireArray; }
		}

		public static ushort UnspecifiedYear {
			get { return _unspecifiedYear; }
		}

		public static byte UnspecifiedDayOfMonth {
			get { return _unspecifiedDayOfMonth; }
		}

		public static byte LastDayOfMonth {
			get { return _lastDayOfMonth; }
		}

		public static byte OddDayOfMonth {
			get { return _oddDayOfMonth; }
		}

		public static byte EvenDayOfMonth {
			get { return _evenDayOfMonth; }
		}

		public static byte UnspecifiedHour {
			get { return _unspecifiedHour; }
		}

		public static byte UnspecifiedMinute {
			get { return _unspecifiedMinute; }
		}

		public static byte UnspecifiedSecond {
			get { return _unspecifiedSecond; }
		}

		public static byte UnspecifiedHundredths {
			get { return _unspecifiedHundredths; }
		}

        public static string StandardIni
        {
            get
            {
                var s = new StringBuilder();
                s.AppendLine().AppendLine("[general]").AppendLine("cnt_data_link = 1").AppendLine("max_msg_req = 100")
                 .AppendLine().AppendLine("[data_link 1]").AppendLine("port_id     = 1").AppendLine("type        = ip")
                 .AppendLine("lan_name    = 0.0.0.0").AppendLine("net_number  = 1112").AppendLine("udp_port    = 47808")
                 .AppendLine("max_msg_req = 50");
                return s.ToString();
            }
        }

        public static string GetStandardIniFile()
        {
            string fileName;
            try
            {
                fileName = Path.GetTempFileName();
                File.AppendAllText(fileName, StandardIni);
            }
            catch (Exception)
            {
                fileName = null;
            }
            return fileName;
        }


                #region Constants

		/// <summary>
		/// Call this method to set the configured value on this library
		/// </summary>
		/// <param name="maxMacAddress">MaxMacAdress is the length of a MAC address in bytes. To support addresses of other lengths, increasing this parameter. For Ethernet addresses, length = 6. For ARCNet addresses, length = 1.</param>
		/// <param name="maxMacIp">MaxMacIP is the length of a MAC address in bytes. To support IP e.g. addresses of other lengths, increasing this parameter. For Ethernet addresses, length = 6. For ARCNet addresses, length = 1.</param>
		/// <param name="maxMacEther">MaxMacEther is the length of a MAC address in bytes. To support Ethernet addresses of other lengths, increasing this parameter. For Ethernet addresses, length = 6. For ARCNet addresses, length = 1.</param>
		/// <param name="maxMacPtp">Addresses for PTP messages are not used in BACnet IP. Set this to 1.</param>
		/// <param name="maxInstanceNumber">MaxInstance is used as a placeholder in alternative tool faults and used in the object/file transfer service examples testing. To support a larger/smaller instance set it according.</param>
		/// <param name="minInstanceNumber">MinInstance is used as a placeholder in alternative tool faults. To support a larger/smaller instance set it according.</param>
		/// <param name="arrayVoidIndex">If the ReadProperty service is requested with an array index below this value, a Result Error must be returned.</param>
		/// <param name="arrayCount">If the ReadProperty service is requested with this array index, return the size of the array (zero for no array), instead of the content of the array element.</param>
		/// <param name="entireArray">If the ReadProperty service is requested with this array index, return the entire array, instead of the single element.</param>
		/// <param name="unspecYear">This constant specifies an unspecified year as described in the standard.</param>
		/// <param name="unspecDayOfMonth">This constant specifies an unspecified day as described in the standard.</param>
		/// <param name="lastDayOfMonth">This constant signals the last day of the month.</param>
		/// <param name="oddDayOfMonth">This constant signals any odd day of a month.</param>
		/// <param name="evenDayOfMonth">This constant signals any even day of a month.</param>
		/// <param name="unspecHour">This constant specifies an unspecified hour as described in the standard.</param>
		/// <param name="unspecMinute">This constant specifies an unspecified minute as described in the standard.</param>
		/// <param name="unspecSecond">This constant specifies an unspecified second as described in the standard.</param>
		/// <param name="unspecHundredths">This constant specifies an unspecified hundredth second as described in the standard.</param>
		public static void Init(uint maxMacAddress,
													   uint maxMacIp,
													   uint maxMacEther,
													   uint maxMacPtp,
													   uint maxInstanceNumber,
													   uint minInstanceNumber,
													   int arrayVoidIndex,
													   int arrayCount,
													   int entireArray,
													   ushort unspecYear,
													   Byte unspecDayOfMonth,
													   Byte lastDayOfMonth,
													   Byte oddDayOfMonth,
													   Byte evenDayOfMonth,
													   Byte unspecHour,
													   Byte unspecMinute,
													   Byte unspecSecond,
													   Byte unspecHundredths
			) {
			_bacnetMaxMacAddress = maxMacAddress;
			_maxMacIp = maxMacIp;
			_maxMacEther = maxMacEther;
			_maxMacPtp = maxMacPtp;
			_maxInstanceNumber = maxInstanceNumber;
			_minInstanceNumber = minInstanceNumber;
			_arrayVoidIndex = arrayVoidIndex;

			_arrayCount = arrayCount;
			_entireArray = entireArray;
			_unspecifiedYear = unspecYear;
			_unspecifiedDayOfMonth = unspecDayOfMonth;
			_lastDayOfMonth = lastDayOfMonth;
			_oddDayOfMonth = oddDayOfMonth;
			_evenDayOfMonth = evenDayOfMonth;
			_unspecifiedHour = unspecHour;
			_unspecifiedMinute = unspecMinute;
			_unspecifiedSecond = unspecSecond;
			_unspecifiedHundredths = unspecHundredths;
		}

		#endregion
	}
}
