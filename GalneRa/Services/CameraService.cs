namespace GalneRa.Services
{
    using GalneRa.model;
    using GalneRa.Tools;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;

    /// <summary>
    /// Fills GlobalData with the cameras of the user's areas before the live page opens.
    /// </summary>
    public static class CameraService
    {
        /// <summary>
        /// Online devices that activate go into CameraItems, in the order the server lists them;
        /// offline devices and failed activations go into CameraItemsOut. An area whose list
        /// cannot be read is left out.
        /// </summary>
        public static async Task LoadAsync(IEnumerable<string> areaIds)
        {
            var online = new List<CameraItem>();
            var offline = new List<CameraItem>();
            foreach (var areaId in areaIds)
            {
                JToken devices;
                try
                {
                    var (success, result, _) = await AuthService.Instance.GetAsync($"/Privira/BusinessAPI/V3.4/PC/GetDeviceList?areaId={Uri.EscapeDataString(areaId)}", "", "");
                    var json = success ? JObject.Parse(result) : null;
                    if (json?["ErrorCode"]?.ToString() != "0") continue;
                    devices = json["Data"];
                }
                catch (Exception)
                {
                    continue;
                }

                foreach (var device in devices)
                {
                    var camera = new CameraItem { DeviceId = device["DeviceId"].ToString(), CameraName = device["DeviceName"].ToString() };
                    if (device["Online"]?.ToObject<bool>() == true && await ActivateAsync(camera))
                        online.Add(camera);
                    else
                        offline.Add(camera);
                }
            }
            GlobalData.Instance.CameraItems = online;
            GlobalData.Instance.CameraItemsOut = offline;
        }

        /// <summary>
        /// The same request as the live page's address refresh: on ErrorCode "0" the Message is the
        /// camera's host and the password sent becomes its RTSP password.
        /// </summary>
        private static async Task<bool> ActivateAsync(CameraItem camera)
        {
            try
            {
                string setPWD = SimplePasswordGenerator.GeneratePassword(10, false, false, true);
                var content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(new { DeviceID = camera.DeviceId, typ = "aspen", pwd = setPWD }),
                    System.Text.Encoding.UTF8,
                    "application/json");
                var (success, result, _) = await AuthService.Instance.PostAsync("/Privira/BusinessAPI/V3.4/PC/ActivateDevice", content, "", "");
                if (!success) return false;
                var json = JObject.Parse(result);
                if (json["ErrorCode"]?.ToString() != "0") return false;
                camera.Host = json["Message"].ToString();
                camera.RtspPwd = setPWD;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
