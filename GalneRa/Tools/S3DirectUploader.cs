/*
 * Uploads the day's local log file to a URL handed out by the business API. The constructor fixes
 * the file name from today's date, the login name from AppConfig.CacheLogin and the full path
 * under LoggerService.LogFolder. UploadFileAsync reads the file even while a writer still holds
 * it, asks GetPutURL for a destination, and sends the bytes with an HTTP PUT. Every exception on
 * this path is caught inside UploadFileAsync, so the caller sees none; a failure just means
 * nothing is uploaded.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GalneRa;
using GalneRa.Services;

namespace GalneRa.Tools
{
    public class S3DirectUploader
    {
        private readonly string _fileName;   // 日志文件名，例如 "2024-01-01.log"
        private readonly string _path;      // 本地完整路径
        private readonly string _loginName; // 业务侧登录名

        public S3DirectUploader()
        {
            // The date is captured once, so an instance kept past midnight still targets the
            // earlier day's file.
            _fileName = GenerateLogFileName();
            _loginName = AppConfig.CacheLogin;   
            var folder = LoggerService.LogFolder;
            _path = Path.Combine(folder, _fileName);

        }

        public string GenerateLogFileName()
        {

            DateTime today = DateTime.Today;

            string logFileName = today.ToString("yyyy-MM-dd") + ".log";
            return logFileName;

        }
        public async Task<string> GetPutURL()
        {
            string combinedResults = string.Empty;
            try
            {
                // The server-side name is the login name, an underscore and the log file name; the
                // request body is just an empty JSON object.
                string uploadUrl = $"/Privira/BusinessAPI/V3.4/PC/GetPUTS3Url?oemDeviceId=1111111&fileName={_loginName}_{_fileName}";
                var json = JsonSerializer.Serialize(new { });
                var requestContent = new StringContent(json, Encoding.UTF8, "application/json");
                var (headers, responseBody, _) = await AuthService.Instance.PostAsync(uploadUrl, requestContent, "", "");

                JObject newResult = JObject.Parse(responseBody);
                // Only an ErrorCode of "0" counts as success, with Message holding the upload URL;
                // a response lacking ErrorCode makes ToString run on null, and the catch below
                // turns that into an empty result.
                if (newResult["ErrorCode"].ToString() == "0")
                {
                    combinedResults = newResult["Message"].ToString();
                }

            }
            catch (System.Exception)
            {
            }


            // An empty string means no URL, which UploadFileAsync checks before uploading.
            return combinedResults;

        }
        public async Task UploadFileAsync()
        {
            try
            {


                // 读取文件内容
                byte[] fileBytes = await ReadLockedFileAsync(_path);
                // The file is read before the URL is requested, so a failed read skips the API
                // call entirely; the rethrown IOException lands in the catch below.
                string contentType = GetContentType(_path);

                string url = await GetPutURL();

                if (!string.IsNullOrEmpty(url))
                {
                    // 使用HttpClient上传文件
                    using (HttpClient httpClient = new HttpClient())
                    {
                        using (ByteArrayContent content = new ByteArrayContent(fileBytes))
                        {
                            // For the .log file built by the constructor this resolves to
                            // text/plain.
                            content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                            content.Headers.ContentLength = fileBytes.Length;
                            HttpResponseMessage response = await httpClient.PutAsync(url, content);

                            // A non-success status is only printed; it raises no exception and
                            // nothing retries it.
                            if (response.IsSuccessStatusCode)
                            {
                                Console.WriteLine("File uploaded successfully");
                            }
                            else
                            {
                                Console.WriteLine($"Error: {response.StatusCode}");
                            }
                        }
                    }
                }

            }
            catch (System.Exception)
            {
            }


        }
        public async Task<byte[]> ReadLockedFileAsync(string filePath)
        {
            try
            {
                // Sharing Read, Write and Delete lets the open succeed while a logger still has
                // the file open for writing; the bytes are whatever the file held when copied.
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    await fileStream.CopyToAsync(memoryStream);
                    return memoryStream.ToArray();
                }
            }
            catch (IOException ex)
            {
                // 处理文件占用异常
                Console.WriteLine("无法读取文件 " + filePath + ": " + ex.Message);
                // Rethrown, so the caller uploads nothing rather than an empty log.
                throw;
            }
        }
        private string GetContentType(string filePath)
        {
            // 根据文件扩展名确定Content-Type
            string extension = Path.GetExtension(filePath).ToLower();
            // The extension includes the dot and is lowercased, so ".LOG" matches; a path with no
            // extension gives an empty string and falls to the default.
            switch (extension)
            {
                case ".txt":
                    return "text/plain";
                case ".log":
                    return "text/plain";
                case ".pdf":
                    return "application/pdf";
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".zip":
                    return "application/zip";
                case ".json":
                    return "application/json";
                case ".xml":
                    return "application/xml";
                default:
                    return "application/octet-stream";
            }
        }
    }
}
