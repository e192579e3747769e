namespace BusinessIntelligenceUploader
{
    using ProtoBuf;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading;
    using System.Management;

    /// <summary>
    /// Sends one protobuf-serialized report per source file and deletes that file only after the
    /// server answers with a success status.
    /// </summary>
    public sealed class ClientHttpUploader : IDisposable
    {
        private readonly string _trackId = "BIGlobal_V01";
        private readonly string _biReleaseURL = "2N6cimXgw8+VrCoWk0k8yEMWyAVrgimjCiv+3ttgDZPKrZ92i0w2lhTTzQLgbNbo2kM82MuXiZ91wRDAAg/4tg==";
        private readonly string _biDebugURL = "bpM/hGiHHeD/FNYfiqPBKYtSMlknds4IhW0XwMIvxdt3xqsqBI+A3tDyLaz5QnWf7sjnj1sRXBio/Qu98Gi8BA==";
        private string _uploadFile;
        private GiftBoxClientReportData _reportData;
        private IPlatformInfoProvider _platformInfoProvider;
        /// <summary>
        /// Shared by every uploader in the process, so Track_Serial_Count keeps rising across files
        /// and instances until the process restarts.
        /// </summary>
        private static long ticker;
        private static object _serializeLock;
        private static HttpClient _singleHttpClient;
        private static ConcurrentStack<string> resultData;
        private static ConcurrentStack<string> resultfailData;
        private bool _isDebugMode;

        /// <summary>
        /// The HttpClient and the result stacks are static, so every uploader shares one connection
        /// pool and one set of default headers.
        /// </summary>
        static ClientHttpUploader()
        {
            ticker = 0L;
            _serializeLock = new object();
            _singleHttpClient = new HttpClient();
            resultData = new ConcurrentStack<string>();
            resultfailData = new ConcurrentStack<string>();
            // Allows up to 10 concurrent connections per endpoint, which is more than the two
            // parallel uploads the batch path permits.
            ServicePointManager.DefaultConnectionLimit = 10;
            // The Date header is fixed when the client is created; SetHttpClientUploadDateTime
            // refreshes it at the start of each batch.
            _singleHttpClient.DefaultRequestHeaders.Add("Date", DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzzz", new CultureInfo("en-US")));
        }

        public ClientHttpUploader(IPlatformInfoProvider pp)
        {
            _platformInfoProvider = pp;
            _isDebugMode = pp.EnableDebug;
            _uploadFile = string.Empty;
            // One report object per uploader; each SetSourceData call overwrites every field, so
            // an instance should serve one file at a time.
            _reportData = new GiftBoxClientReportData(1);
        }

        /// <summary>
        /// A null payload skips sending and leaves the file on disk. Any exception, including a
        /// missing file, is swallowed, so callers get no error signal.
        /// </summary>
        public void SetSourceData(string fileName, Dictionary<string, GiftBoxAccountEvents> payLoad)
        {
            _uploadFile = fileName;
            try
            {
                if (payLoad != null)
                {
                    // Copies each account entry into a new GiftBoxAccountEvents keyed by the
                    // dictionary key, but the event lists are shared with the payload, not cloned.
                    _reportData.Client_AccountEvents = (from kvp in payLoad select new GiftBoxAccountEvents(kvp.Key) { BRIVERIA_CUS_ID = kvp.Value.BRIVERIA_CUS_ID, Client_Events = kvp.Value.Client_Events }).ToList();
                    // Uses the file's last write time in UTC as the report timestamp, so touching
                    // the file before upload changes the reported time.
                    _reportData.Client_utcDateTime = File.GetLastWriteTimeUtc(fileName);
                    _reportData.Client_CallerAppName = _platformInfoProvider.Client_CallerAppName;
                    _reportData.Client_CallerOSVersion = _platformInfoProvider.Client_CallerOSVersion;
                    _reportData.Client_CallerAppVersion = _platformInfoProvider.Client_CallerAppVersion;
                    _reportData.Client_CallerServiceVersion = _platformInfoProvider.Client_CallerServiceVersion;
                    _reportData.Client_DeviceProductType = _platformInfoProvider.Client_DeviceProductType;
                    _reportData.Client_DeviceModel = _platformInfoProvider.Client_DeviceModel;
                    _reportData.Client_DeviceID = "n/a";
                    _reportData.Client_Language = _platformInfoProvider.Client_Language;
                    _reportData.Client_Region = "n/a";
                    _reportData.Track_ID = _trackId;
                    _reportData.Client_DeviceUUID = _platformInfoProvider.Client_DeviceUUID;
                    _reportData.Client_ManufacturingDate = _platformInfoProvider.Client_ManufacturingDate;
                    _reportData.Client_WindowsAccount = "n/a";
                    _reportData.Track_ProtocolVer = _platformInfoProvider.ProtocolVer;
                    // The value before the increment is sent, so the first report in a process
                    // carries 0.
                    _reportData.Track_Serial_Count = Interlocked.Increment(ref ticker) - 1;

                    SendSingleHttpClientPost();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same field mapping as SetSourceData; any change to the report layout has to be made in
        /// both methods.
        /// </summary>
        public void SetSingleHttpClientSourceData(string fileName, Dictionary<string, GiftBoxAccountEvents> payLoad)
        {
            _uploadFile = fileName;
            try
            {
                if (payLoad != null)
                {
                    _reportData.Client_AccountEvents = (from kvp in payLoad select new GiftBoxAccountEvents(kvp.Key) { BRIVERIA_CUS_ID = kvp.Value.BRIVERIA_CUS_ID, Client_Events = kvp.Value.Client_Events }).ToList();
                    _reportData.Client_utcDateTime = File.GetLastWriteTimeUtc(fileName);
                    _reportData.Client_CallerAppName = _platformInfoProvider.Client_CallerAppName;
                    _reportData.Client_CallerOSVersion = _platformInfoProvider.Client_CallerOSVersion;
                    _reportData.Client_CallerAppVersion = _platformInfoProvider.Client_CallerAppVersion;
                    _reportData.Client_CallerServiceVersion = _platformInfoProvider.Client_CallerServiceVersion;
                    _reportData.Client_DeviceProductType = _platformInfoProvider.Client_DeviceProductType;
                    _reportData.Client_DeviceModel = _platformInfoProvider.Client_DeviceModel;
                    _reportData.Client_DeviceID = "n/a";
                    _reportData.Client_Language = _platformInfoProvider.Client_Language;
                    _reportData.Client_Region = "n/a";
                    _reportData.Track_ID = _trackId;
                    _reportData.Client_DeviceUUID = _platformInfoProvider.Client_DeviceUUID;
                    _reportData.Client_ManufacturingDate = _platformInfoProvider.Client_ManufacturingDate;
                    _reportData.Client_WindowsAccount = "n/a";
                    _reportData.Track_ProtocolVer = _platformInfoProvider.ProtocolVer;
                    _reportData.Track_Serial_Count = Interlocked.Increment(ref ticker) - 1;

                    SendSingleHttpClientPost();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns early without deleting the file when serialization yields nothing, so the file
        /// is retried on the next run.
        /// </summary>
        private void SendSingleHttpClientPost()
        {
            byte[] buffer = ProtoSerialize(_reportData);
            if ((buffer == null) || (buffer.Length == 0))
            {
                return;
            }
            HttpContent content = new ByteArrayContent(buffer);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
            try
            {
                // The setting BI_SERVER_URL, where it is set, names the server to post to.
                string url = Environment.GetEnvironmentVariable("BI_SERVER_URL");

                if (string.IsNullOrEmpty(url))
                {
                    using (var crypto = new CryptoURLHelper())
                    {
                        // The endpoint is stored encrypted and decrypted on every send with the
                        // provider's InitHeader; a wrong header yields an empty URL and the post
                        // throws.
                        url = crypto.GetCode(_isDebugMode ? _biDebugURL : _biReleaseURL, _platformInfoProvider.InitHeader);
                    }
                }

                // Blocks on the task result; an exception here lands in the catch below and the
                // source file is kept.
                HttpResponseMessage result = _singleHttpClient.PostAsync(url, content).Result;
                if (result.IsSuccessStatusCode)
                {
                    string resultStr = result.Content.ReadAsStringAsync().Result;
                    resultData.Push(resultStr);
                    // The file is deleted only on a 2xx response, so a failed or rejected upload
                    // leaves it for the next batch.
                    File.Delete(_uploadFile);
                }
                else
                {
                    resultfailData.Push("fail !!");
                }
            }
            catch (Exception)
            {
                resultfailData.Push("Exction !!");
            }
        }

        /// <summary>
        /// Builds its own HttpClient and adds a User-Agent header; the response body is read and
        /// then discarded.
        /// </summary>
        private void SendHttpClientPost()
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    byte[] buffer = ProtoSerialize(_reportData);
                    if ((buffer == null) || (buffer.Length == 0))
                    {
                        return;
                    }
                    HttpContent content = new ByteArrayContent(buffer);
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/x-protobuf");
                    client.DefaultRequestHeaders.Add("User-Agent", _platformInfoProvider.Client_UserAgent);
                    string url = "";

                    using (var crypto = new CryptoURLHelper())
                    {
                        url = crypto.GetCode(_isDebugMode ? _biDebugURL : _biReleaseURL, _platformInfoProvider.InitHeader);
                    }
                    HttpResponseMessage result = client.PostAsync(url, content).Result;
                    if (result.IsSuccessStatusCode)
                    {
                        string resultStr = result.Content.ReadAsStringAsync().Result;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the older WebRequest API with keep-alive off, so each call opens a fresh connection
        /// and sends its own UTC Date header.
        /// </summary>
        private void SendPayloadAsync()
        {
            try
            {
                string url = "";
                using (var crypto = new CryptoURLHelper())
                {
                    url = crypto.GetCode(_isDebugMode ? _biDebugURL : _biReleaseURL, _platformInfoProvider.InitHeader);
                }

                WebRequest request = WebRequest.Create(url);
                request.Method = "POST";
                ((HttpWebRequest)request).UserAgent = _platformInfoProvider.Client_UserAgent;
                ((HttpWebRequest)request).Date = DateTime.UtcNow;
                ((HttpWebRequest)request).KeepAlive = false;
                request.ContentType = "application/x-protobuf;charset=UTF-8";
                byte[] buffer = ProtoSerialize(_reportData);
                // ProtoSerialize returns null on failure; dereferencing that here throws, and the
                // catch below swallows it.
                request.ContentLength = buffer.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(buffer, 0, buffer.Length);
                }
                string s = null;
                using (WebResponse response = request.GetResponse())
                {
                    using (Stream stream2 = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream2))
                        {
                            s = reader.ReadToEnd();
                        }
                    }
                    string statusDescription = ((HttpWebResponse)response).StatusDescription;
                    // string.Replace returns a new string, so this line leaves s unchanged.
                    s.Replace("\\\"", "\"").Replace(@"\\\/", "/");
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private byte[] ProtoSerialize<T>(T record) where T: class
        {
            if (record is null)
            {
                return null;
            }
            try
            {
                // The static lock serializes all protobuf encoding across uploader instances
                // running on parallel tasks.
                lock (_serializeLock)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        ProtoBuf.Serializer.Serialize<T>(ms, record);
                        return ms.ToArray();
                    }
                }
            }
            catch (Exception exception)
            {
            }
            // Reached when serialization throws; callers treat null as "nothing to send".
            return null;
        }

        private string ProtoSerializeToString<T>(T record) where T: class
        {
            if (record is null)
            {
                return null;
            }
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    ProtoBuf.Serializer.Serialize<T>(ms, record);
                    // MemoryStream.ToString returns the type name rather than the serialized
                    // bytes.
                    return ms.ToString();
                }
            }
            catch (Exception exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Returns null for null input or malformed data, so callers cannot tell those two cases
        /// apart.
        /// </summary>
        private T ProtoDeserialize<T>(byte[] data) where T: class
        {
            if (!(data is null))
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream(data))
                    {
                        return ProtoBuf.Serializer.Deserialize<T>(ms);
                    }
                }
                catch (Exception exception)
                {
                }
            }
            return default(T);
        }

        /// <summary>
        /// Replaces the shared Date header; it is called once per batch before tasks start, because
        /// changing default headers while requests are in flight is not supported.
        /// </summary>
        public static void SetHttpClientUploadDateTime()
        {
            try
            {
                _singleHttpClient.DefaultRequestHeaders.Remove("Date");
                _singleHttpClient.DefaultRequestHeaders.Add("Date", DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzzz", new CultureInfo("en-US")));
            }
            catch (Exception)
            {
            }
        }
    }

}
