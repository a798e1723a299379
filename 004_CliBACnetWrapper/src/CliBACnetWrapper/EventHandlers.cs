/*
 * Helpers that turn a native status and error structure into a managed error reply, group
 * read-property requests by object identifier, empty such a grouping, and render a property id as
 * text. Every member is static and keeps no state between calls.
 */
using System.Collections.Generic;
using SolreZo.BACnet.BACnetBaseLibrary;

namespace SolreZo.BACnet.CliBACnetWrapper
{
	public static unsafe class BACnetClientTools
	{
		/// <summary>
		/// Used to create a BACnetErrorReply from a failed operation.
		/// </summary>
		/// <param name="function">the name of the function that was called to carry out the operation.</param>
		/// <param name="status">the final status of the operation.</param>
		/// <param name="pErr">the pointer to the BACnetError structure.  If this parameter is NULL,
		/// then a default BACnetErrorReply is created.</param>
		internal static BACnetErrorReply CreateBACnetErrorReply(sbyte* function, tagBACNET_STATUS status, tagBACNET_ERROR* pErr)
		{
			BACnetErrorReply errInfo = null;
			string function_str = null;
			errInfo = null;
			// The function name arrives as a null-terminated native string; a null pointer gives a
			// null name rather than an empty one.
			function_str = (function != null) ? (new string(function)) : null;
			if (pErr != null)
			{
				// The first int of the native error structure is its type tag. For abort and
				// reject the reason is the int at byte offset 4; for a BACnet error the class is
				// at offset 4 and the code at offset 8. For example, a reject-type tag makes the
				// int at pErr+4 the eBACnetRejectReason.
				switch (*((int*)pErr)) {
					case (int)tagBACNET_ERROR_TYPE.BACNET_ERR_ABORT_TYPE:
						errInfo = (new BACnetAbortError(function_str, (eBACnetStatus)status, ((eBACnetAbortReason)(*((int*)(((long)pErr) + 4))))));
						break;
					case (int)tagBACNET_ERROR_TYPE.BACNET_ERR_REJECT_TYPE:
						errInfo = (new BACnetRejectError(function_str, (eBACnetStatus)status, ((eBACnetRejectReason)(*((int*)(((long)pErr) + 4))))));
						break;
					case (int)tagBACNET_ERROR_TYPE.BACNET_ERR_BACNET_TYPE:
						errInfo = (new BACnetError(function_str, (eBACnetStatus)status, ((eBACnetErrorCode)(*((int*)(((long)pErr) + 8)))), ((eBACnetErrorClass)(*((int*)(((long)pErr) + 4))))));
						break;
					// A tag outside the three handled types leaves errInfo null, so the caller
					// gets null even though pErr was not null.
					default:
						break;
				}
				;
			}
			else
			{
				// With no error structure, only the function name and status are kept, in the base
				// reply type.
				errInfo = (new BACnetErrorReply(function_str, (eBACnetStatus)status));
			};
			return errInfo;
		}
		
		internal static Dictionary<BACnetObjectId, List<ReadPropertyCall>> BuildReadPropertyCallDict(List<ReadPropertyCall> readProps) {
			Dictionary<BACnetObjectId, List<ReadPropertyCall>> objCallDict = null;
			ReadPropertyCall curProp = null;
			List<ReadPropertyCall> readPropList = null;
			readPropList = null;
			objCallDict = null;
			// A null input returns null, not an empty dictionary; an empty input returns an empty
			// dictionary.
			if (readProps != null) {
				objCallDict = (new Dictionary<BACnetObjectId, List<ReadPropertyCall>>());
				using (List<ReadPropertyCall>.Enumerator enumerator = readProps.GetEnumerator()) {
					while (enumerator.MoveNext()) {
						curProp = enumerator.Current;
						// The first request for an object creates its list, and later requests for
						// the same ObjectId join it. Each list keeps the input order, so requests
						// A1, B1, A2 become A → [A1, A2] and B → [B1].
						if (!objCallDict.ContainsKey(curProp.ObjectId
						)) {
							readPropList = (new List<ReadPropertyCall>());
							objCallDict[curProp.ObjectId
						] = readPropList;
						}
						;
						readPropList = objCallDict[curProp.ObjectId
						];
						if (readPropList != null) {
							readPropList.Add(curProp);
						}
					}
				}
			}
			return objCallDict;
		}
		
		internal static void ClearReadPropertyCallDict(Dictionary<BACnetObjectId, List<ReadPropertyCall>> objCallDict) {
			if (objCallDict != null) {
				using (Dictionary<BACnetObjectId, List<ReadPropertyCall>>.Enumerator enumerator = objCallDict.GetEnumerator()) {
					while (enumerator.MoveNext()) {
						KeyValuePair<BACnetObjectId, List<ReadPropertyCall>> curItem = enumerator.Current;
						// Each inner list is emptied before the dictionary is cleared, so a list
						// that other code still holds ends up empty too.
						curItem.Value.Clear();
					}
				}
				objCallDict.Clear();
				// This only clears the local parameter; the caller's reference keeps pointing at
				// the now-empty dictionary.
				objCallDict = null;
			}
		}
		
		internal static string PrintPropertyId(BACnetPropertyId propId) {
			string propName = null;
			propName = null;
			propName = (new string(Module1.BACnetPropertyIdToText(propId.Value)) );
			// A property id with no text falls back to its decimal value, so an id of 512 becomes
			// "512".
			if (propName == string.Empty) {
				propName = string.Format("{0}", propId.Value);
			}
			return propName;
		}
	}
}
