using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;

namespace SolreZo.WindowsGateway
{
	public partial class GatewayController : ApiController
	{
		#region Public methods

		[HttpPut]
		public HttpResponseMessage ReadSingleDataValue([FromBody] object content)
		{
			// The action check comes before the body is read, so refused calls return 406 without
			// parsing.
			if (!CheckIfActionisAllowed())
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);


			var request = content as JArray;
			var list = request.ToList();

			var channelGuid = Guid.Empty;
			var protocolGuid = Guid.Empty;
			var identifier = String.Empty;
			foreach ( var nvp in list )
			{
				// Each array element is read as an object with Key and Value. Keys are matched
				// case-insensitively, unknown keys are ignored, and a repeated key overwrites the
				// earlier one. Guid.TryParse sets Guid.Empty on failure, so a later unparseable
				// value clears a good earlier one.
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());
				if (data.Key.ToLower().Equals("channelguid"))
					Guid.TryParse(data.Value, out channelGuid);
				else if (data.Key.ToLower().Equals("protocolguid"))
					Guid.TryParse(data.Value, out protocolGuid);
				else if (data.Key.ToLower().Equals("identifier"))
					identifier = data.Value;
			}

			// A missing or unparseable channelGuid stays Guid.Empty and matches only a channel
			// carrying that Guid.
			var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);

			var errorMessage = string.Empty;
			if ( channel != null && protocolGuid != Guid.Empty && !string.IsNullOrWhiteSpace(identifier ) )
			{
				channel.ReadSingleDataValue(protocolGuid, identifier);
				// 202 means the read was requested. The response carries no value.
				return new HttpResponseMessage(HttpStatusCode.Accepted);
			}
			
			// Every failing check adds its text, e.g. "Channel not found / Identifier not found /
			// ".
			if ( channel == null)
				errorMessage += "Channel not found / ";
			if (protocolGuid == Guid.Empty)
				errorMessage += "Protocol Guid is empty / ";
			if (string.IsNullOrWhiteSpace(identifier))
				errorMessage += "Identifier not found / ";

			var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
			// Newlines are removed because the ReasonPhrase setter rejects CR/LF characters.
			response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
			return response;
		}

		[HttpPut]
		public HttpResponseMessage ResetCOVCounter([FromBody] object content)
		{
			var request = content as JArray;
			var list = request.ToList();

			var channelGuid = Guid.Empty;
			var protocolGuid = Guid.Empty;
			var identifier = String.Empty;
			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());
				if (data.Key.ToLower().Equals("channelguid"))
					Guid.TryParse(data.Value, out channelGuid);
				else if (data.Key.ToLower().Equals("protocolguid"))
					Guid.TryParse(data.Value, out protocolGuid);
				else if (data.Key.ToLower().Equals("identifier"))
					identifier = data.Value;
			}

			var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);

			var errorMessage = string.Empty;
			if (channel != null && protocolGuid != Guid.Empty && !string.IsNullOrWhiteSpace(identifier))
			{
				channel.ResetCOVCounter(protocolGuid, identifier);
				return new HttpResponseMessage(HttpStatusCode.Accepted);
			}
			
			if (channel == null)
				errorMessage += "Channel not found / ";
			if (protocolGuid == Guid.Empty)
				errorMessage += "Protocol Guid is empty / ";
			if (string.IsNullOrWhiteSpace(identifier))
				errorMessage += "Identifier not found / ";

			var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
			response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
			return response;
		}

		[HttpPut]
		public HttpResponseMessage WriteDataValue([FromBody] object content)
		{
			if (!CheckIfActionisAllowed())
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);

			var request = content as JArray;
			var list = request.ToList();

			var channelGuid = Guid.Empty;
			var protocolGuid = Guid.Empty;
			var writePriority = 0;
			var identifier = String.Empty;
			var newValue = String.Empty;
			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());
				if (data.Key.ToLower().Equals("channelguid"))
					Guid.TryParse(data.Value, out channelGuid);
				else if (data.Key.ToLower().Equals("protocolguid"))
					Guid.TryParse(data.Value, out protocolGuid);
				else if (data.Key.ToLower().Equals("writepriority"))
					int.TryParse(data.Value, out writePriority);
				else if (data.Key.ToLower().Equals("identifier"))
					identifier = data.Value;
				else if (data.Key.ToLower().Equals("newvalue"))
					newValue = data.Value;
			}

			var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);

			var errorMessage = string.Empty;
			if (channel == null)
				errorMessage += "Channel not found / ";
			if (protocolGuid == Guid.Empty)
				errorMessage += "Protocol Guid is empty / ";
			// Only BACnet priority levels 1 to 16 are accepted.
			if (writePriority < 1 || writePriority > 16)
				errorMessage += "Write priority not valid / ";
			// Unlike ReadSingleDataValue, this test is for exact emptiness, so a whitespace-only
			// identifier or value gets through.
			if (identifier == string.Empty)
				errorMessage += "Identifier not set ";
			if (newValue == string.Empty)
				errorMessage += "New Value not set ";
			
			// Every request check runs before the channel is used, so channel is non-null from
			// here on.
			if ( !string.IsNullOrWhiteSpace(errorMessage ) )
			{
				var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);

				return response;
			}

			var protocol = channel.SourceProtocols.FirstOrDefault(p => p.Guid == protocolGuid);
			if (protocol == null)
				errorMessage += string.Format("Protocol not found: {0}", protocolGuid);
			// Success is always reported as 202.
			var statusCode = HttpStatusCode.Accepted;

			if (protocol != null)
			{
				var protocolclient = protocol as WindowsGatewayBACNetClient;
				if (protocolclient != null)
				{
					object newObject = null;
					double doubleValue = 0;
					int integerValue = 0;

					// Int is tried before double. "5" is sent as int 5, "5.5" and "1e3" as doubles
					// 5.5 and 1000.0 using invariant culture, and "1,5" fails both and is sent as
					// the string "1,5".
					if (int.TryParse(newValue, out integerValue))
						newObject = integerValue;
					else if (double.TryParse(newValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out doubleValue))
						newObject = doubleValue;
					else
						newObject = newValue;

					try
					{
						// The client's message replaces errorMessage, which is still empty at this
						// point. A false result without text gets a generic message.
						if (!protocolclient.WriteProperty(identifier, newObject, out errorMessage, writePriority) && string.IsNullOrEmpty(errorMessage))
							errorMessage = "Data value not found: " + identifier;
					}
					catch (Exception e)
					{
						errorMessage = e.Message;
					}
				}
				else
					errorMessage += string.Format("Protocol {0}/{1} does not support writing", protocol.Guid, protocol.ProtocolType);
					
			}

			HttpResponseMessage responsemessage;
			if (!string.IsNullOrWhiteSpace(errorMessage))
			{
				responsemessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
				responsemessage.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
				// Only failures update LastWriteValueError. A successful write leaves the previous
				// text there.
				WindowsGateway.LastWriteValueError = errorMessage.Replace(Environment.NewLine, string.Empty);
			}
			else
			{
				responsemessage = new HttpResponseMessage(statusCode);
			}

			return responsemessage;
		}

		[HttpPut]
		public HttpResponseMessage WriteEDEExportFile([FromBody] object content)
		{
			if (!CheckIfActionisAllowed())
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);

			var request = content as JArray;
			var list = request.ToList();

			var channelGuid = Guid.Empty;
			var protocolGuid = Guid.Empty;
			var exportFile = string.Empty;
			// Repeated "device" keys accumulate. An empty list is passed on unchanged.
			var exportDevices = new List<string>();

			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());
				if (data.Key.ToLower().Equals("channelguid"))
					Guid.TryParse(data.Value, out channelGuid);
				else if (data.Key.ToLower().Equals("protocolguid"))
					Guid.TryParse(data.Value, out protocolGuid);
				else if (data.Key.ToLower().Equals("exportfile"))
					exportFile = data.Value;
				else if (data.Key.ToLower().Equals("device"))
					exportDevices.Add(data.Value);
			}

			var errorMessage = string.Empty;
			if (protocolGuid == Guid.Empty)
				errorMessage += "Protocol Guid is empty / ";
			if (string.IsNullOrWhiteSpace(exportFile))
				errorMessage += "Export file not defined";

			if (!string.IsNullOrWhiteSpace(errorMessage))
			{
				var response = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				response.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);

				return response;
			}

			var channel = _gateway.Channels.FirstOrDefault(c => c.Guid == channelGuid);
			
			ProtocolConfiguration protocol = null;
			if (channel != null)
				protocol = channel.ChannelConfiguration.SourceProtocols.FirstOrDefault(p => p.Guid == protocolGuid);
			// If the channel is missing or lacks the protocol, the working configurations are
			// searched using the same channelGuid as their key.
			if (protocol == null)
			{
				var config = _gateway.WorkingConfigurations.FirstOrDefault(c => c.Guid == channelGuid);
				protocol = config?.SourceProtocols.FirstOrDefault(p => p.Guid == protocolGuid);
			}

			var statusCode = HttpStatusCode.Accepted;
			var exportMessage = String.Empty;

			if (protocol != null)
			{
				if (protocol.ProtocolType == EWindowsGatewayProtocol.BACnetClient)
				{
					// The gateway's active BACnet client does the export for whichever protocol
					// configuration was found.
					var bacnetClient = _gateway.GetOrCreateActiveBACnetClient();
					if (!bacnetClient.ExportEDEFile(exportFile, protocol, exportDevices, out exportMessage))
					{
						statusCode = HttpStatusCode.BadRequest;
						errorMessage += exportMessage;
					}
				}
				else
					errorMessage += string.Format("Protocol {0}/{1} does not support EDE export", protocol.Guid, protocol.ProtocolType);
			}
			else
			{
				// The leading and trailing spaces keep this readable when appended to earlier
				// text.
				errorMessage += string.Format(" Protocol not found: {0} ", protocolGuid);
			}
			HttpResponseMessage responsemessage;
			if (!string.IsNullOrWhiteSpace(errorMessage))
			{
				responsemessage = new HttpResponseMessage(HttpStatusCode.BadRequest);
				responsemessage.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
				WindowsGateway.LastWriteValueError = errorMessage.Replace(Environment.NewLine, string.Empty);
			}
			else
			{
				responsemessage = new HttpResponseMessage(statusCode);
			}

			return responsemessage;
		}

		[HttpPut]
		public HttpResponseMessage ReadEDEImportFile([FromBody] object content)
		{
			if (!CheckIfActionisAllowed())
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);

			var request = content as JArray;
			var list = request.ToList();

			var importFile = string.Empty;
			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());
				if (data.Key.ToLower().Equals("importfile"))
					importFile = data.Value;
			}

			var errorMessage = string.Empty;
			if ( string.IsNullOrWhiteSpace(importFile) )
				errorMessage += "Import file not defined";

			HttpResponseMessage errorResponse = null;
			if (!string.IsNullOrWhiteSpace(errorMessage))
			{
				errorResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
				errorResponse.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);
				return errorResponse;
			}
			var exporttMessage = string.Empty;
			var bacnetClient = _gateway.GetOrCreateActiveBACnetClient();

			if (bacnetClient != null)
			{
				var importedDevices = bacnetClient.ImportEDEFile(importFile, WindowsGateway.Settings.ObjectConfigurationPatterns, WindowsGateway.Settings.DataValueConfigurationPatterns, out exporttMessage);

				// A null result means the import failed, and exporttMessage carries the reason.
				if (importedDevices == null)
				{
					errorResponse = new HttpResponseMessage(HttpStatusCode.InternalServerError);
					errorResponse.ReasonPhrase = exporttMessage;
					return errorResponse;
				}
				else
				{
					#region offlineDevices
					// Devices are registered first, then their objects, then the objects'
					// properties, and the network information is saved only after all three.
					var offlineDevices = new List<KeyValuePair<string, string>>();
					foreach (var deviceconfig in importedDevices)
						offlineDevices.Add(new KeyValuePair<string, string>(deviceconfig.Identifier,deviceconfig.Name));

					bacnetClient.UpdateOfflineDevices(offlineDevices);
					#endregion

					#region offlineObjects
					foreach (var deviceconfig in importedDevices)
					{
						var offlineObjects = new List<KeyValuePair<string, string>>();
						foreach (var objectconfig in deviceconfig.Objects)
						{
							// Only an identifier with exactly one ';' is shortened: "a;b" becomes
							// "b". Any other identifier is passed whole.
							var splitString = objectconfig.Identifier.Split(new char[] { ';' });

							offlineObjects.Add(new KeyValuePair<string, string>(splitString.Length == 2 ? splitString[1] : objectconfig.Identifier, objectconfig.Name));
						}
						bacnetClient.UpdateOfflineObjects(offlineObjects, deviceconfig.Identifier);
					}
					#endregion

					#region offlineProperties
					foreach ( var deviceconfig in importedDevices )
					{
						foreach (var objectconfig in deviceconfig.Objects)
						{
							var offlineProperties = new List<string>();
							foreach (var dataconfig in objectconfig.DataValues)
							{
								var splitDataString = dataconfig.Identifier.Split(new char[] { ';' });

								// Only exactly three ';'-separated parts are shortened: "a;b;c"
								// becomes "c". Property lists are keyed by the full, unsplit
								// object identifier.
								offlineProperties.Add(splitDataString.Length == 3 ? splitDataString[2] : dataconfig.Identifier );
							}
							bacnetClient.UpdateOfflineProperties(offlineProperties, objectconfig.Identifier);
						}
					}
					#endregion
					// A single save follows all updates.
					bacnetClient.SaveNetworkInformation();

					return new HttpResponseMessage(HttpStatusCode.Accepted){ReasonPhrase = exporttMessage};
				}
			}
			return errorResponse;
		}


		[HttpPut]
		public HttpResponseMessage CompleteDeviceScan([FromBody] object content)
		{
			if (!CheckIfActionisAllowed())
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);

			var request = content as JArray;
			var list = request.ToList();

			// Repeated deviceidentifier keys collect into one list, which may be empty.
			var deviceIdentifier = new List<string>();
			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());

				if (data.Key.ToLower().Equals("deviceidentifier"))
					deviceIdentifier.Add(data.Value);
			}

			var errorMessage = string.Empty;

			try
			{
				_gateway.CompleteDeviceScan(deviceIdentifier);
			}
			catch (Exception e)
			{
				// Any exception becomes a 500 whose reason is the exception message. On success
				// the reason is empty.
				errorMessage = e.Message;
			}

			var statuscode = string.IsNullOrWhiteSpace(errorMessage) ? HttpStatusCode.Accepted : HttpStatusCode.InternalServerError;

			var httpResponse = new HttpResponseMessage(statuscode);
			httpResponse.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);

			return httpResponse;
		}

		[HttpPut]
		public HttpResponseMessage RemoveOfflineDevices([FromBody] object content)
		{
			if (!CheckIfActionisAllowed())
				return new HttpResponseMessage(System.Net.HttpStatusCode.NotAcceptable);

			var request = content as JArray;
			var list = request.ToList();

			var deviceIdentifier = new List<string>();
			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());

				if (data.Key.ToLower().Equals("deviceidentifier"))
					deviceIdentifier.Add(data.Value);
			}

			var errorMessage = string.Empty;

			try
			{ 
				_gateway.RemoveOfflineDevices(deviceIdentifier);
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
			}

			var statuscode = string.IsNullOrWhiteSpace(errorMessage) ? HttpStatusCode.Accepted : HttpStatusCode.InternalServerError;

			var httpResponse = new HttpResponseMessage(statuscode);
			httpResponse.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);

			return httpResponse;
		}

		[HttpPut]
		public HttpResponseMessage CheckLicense([FromBody] object content)
		{
			var request = content as JArray;
			var list = request.ToList();

			var featureId = 0;

			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());
				if (data.Key.ToLower().Equals("featureid"))
					featureId = Convert.ToInt32(data.Value);
			}

			var errorMessage = string.Empty;
			var serializedLicenseinfos = string.Empty;
			try
			{
				_gateway.PerformLicenseCheck(featureId);
				var info = Global.LicenseInfos.FirstOrDefault(x=>x.FeatureID == featureId);

				var kvplist = new List<KeyValuePair<string, string>>();

				// The "false" fallback is lowercase, while bool.ToString gives "True" or "False".
				// Example body:
				// [{"Key":"Valid","Value":"True"},{"Key":"ErrorMessage","Value":null}].
				kvplist.Add(new KeyValuePair<string, string>("Valid", info != null ? info.Valid.ToString() : "false"));
				kvplist.Add(new KeyValuePair<string, string>("ErrorMessage", info != null ? info.ErrorMessage?.ToString() : "FeatureId not found"));

				serializedLicenseinfos = JsonConvert.SerializeObject(kvplist);
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
			}

			var statuscode = string.IsNullOrWhiteSpace(errorMessage) ? HttpStatusCode.Accepted : HttpStatusCode.InternalServerError;

			var httpResponse = new HttpResponseMessage(statuscode);
            // If the check throws, the body is an empty string, still labelled application/json.
            httpResponse.Content = new StringContent(serializedLicenseinfos, System.Text.Encoding.UTF8, "application/json");
            httpResponse.ReasonPhrase = errorMessage.Replace(Environment.NewLine, string.Empty);

			return httpResponse;
		}

		[HttpPut]
		public HttpResponseMessage RegisterLicense([FromBody] object content)
		{

			var request = content as JArray;
			var list = request.ToList();

			string licenseFile = null;
			string licenseKey = null;

			foreach (var nvp in list)
			{
				var data = JsonConvert.DeserializeObject<KeyValuePair<string, string>>(nvp.ToString());
				if (data.Key.ToLower().Equals("licensefile"))
					licenseFile = data.Value;
				if (data.Key.ToLower().Equals("licensekey"))
					licenseKey = data.Value;
			}

			var message = string.Empty;
			var statuscode = HttpStatusCode.Unused;

			try
			{

				// When both keys are sent, licensefile wins and licensekey is ignored.
				if (licenseFile != null)
				{
					message = _gateway.ImportLicenseFile(licenseFile);
					if (string.IsNullOrWhiteSpace(message))
						statuscode = HttpStatusCode.Accepted;
					else
						statuscode = HttpStatusCode.InternalServerError;
				}
				else if (licenseKey != null)
				{
					message = _gateway.RegisterLicenseKey(licenseKey);
					// Either an empty reply or the literal "SUCCESS" counts as a successful
					// registration.
					if (string.IsNullOrWhiteSpace(message) || message.Equals("SUCCESS"))
						statuscode = HttpStatusCode.Accepted;
					else
					{
						if (message.Contains("DOCTYPE html"))
						{
							// Order matters here: newlines go first, and "/" is stripped before
							// the tags, so closing tags turn into opening ones and are removed
							// with them. For example "<h3>Title</h3><h4>Detail</h4>" becomes
							// "Title Detail ". Any other slash in the text is lost as well.
							message = message.Replace("\n", string.Empty);
							message = message.Replace("ERROR: <!DOCTYPE html>",string.Empty);
							message = message.Replace("/",string.Empty);
							message = message.Replace("<html>",string.Empty);
							message = message.Replace("<body>", string.Empty);
							message = message.Replace("<h3>", string.Empty);
							message = message.Replace("<h4>", " ");
						}
						statuscode = HttpStatusCode.InternalServerError;
					}
				}
			}
			catch (Exception e)
			{
				message = e.Message;
			}

			return new HttpResponseMessage(statuscode) { ReasonPhrase = message };
		}


		#endregion
	}
}
