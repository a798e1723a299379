/*
 * Asks the gateway to write an EDE export for the given devices. The user first picks a target
 * .csv path. The path, the channel and protocol GUIDs, and each non-null device identifier are
 * then sent as a JSON list of key/value pairs in a PUT to the WriteEDEExportFile command. Only the
 * chosen path is sent; this code writes no file itself.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace WindowsGatewayAdmin
{
    public class EDEHelper
    {
        private readonly HttpClient _client;
        private readonly string _address;
        private readonly string _cmd;

        public EDEHelper(HttpClient client, string address, string cmd)
        {
            _client = client;
            _address = address;
            _cmd = cmd;
        }

        public void EDEExport(List<DeviceViewModel> devices, string channelGuid, string protocolGuid)
        {
            var dialog = new SaveFileDialog { Title = Strings.StrDialogTitleEdeExport, Filter = "EDE Files(*.csv)|*.csv" };
            if (dialog.ShowDialog() != true)
                return;

            // A list of pairs, unlike a dictionary, allows the repeated "device" keys, one per
            // device identifier.
            var parameters = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("channelguid", channelGuid),
                new KeyValuePair<string, string>("protocolguid", protocolGuid),
                new KeyValuePair<string, string>("exportfile", dialog.FileName)
            };
            foreach (var device in devices)
                if (device?.Identifier != null)
                    parameters.Add(new KeyValuePair<string, string>("device", device.Identifier));

            var content = new StringContent(JsonConvert.SerializeObject(parameters), Encoding.UTF8, "application/json");
            // .Result blocks the calling thread until the response arrives. A failure status
            // becomes an ApplicationException carrying the reason phrase, and the success box is
            // shown only after a success status.
            var response = _client.PutAsync(_address + _cmd + "WriteEDEExportFile/", content).Result;
            if (!response.IsSuccessStatusCode)
                throw new ApplicationException(Strings.StrExportFailed + Environment.NewLine + response.ReasonPhrase);

            MessageBox.Show(Strings.StrExportSuccess, Global.DefaultTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
