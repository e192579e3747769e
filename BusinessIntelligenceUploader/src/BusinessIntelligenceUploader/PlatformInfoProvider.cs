/*
 * Gathers details about the client machine from culture settings, an environment variable, WMI
 * queries and an SMBIOS helper: region, language, OS version, BIOS serial, board model,
 * product-line code and a browser-style user-agent string. The interface and PlatformInfoProvider
 * expose these as settable properties, mostly with empty-string defaults. The query helpers return
 * values and do not assign properties; SyncPlatformInfo refreshes only Client_UserAgent. The enums
 * fix numeric codes for pages, behaviours, app subjects, manager status and product types. Most
 * helpers catch WMI errors and return an empty or fixed fallback, but GetProductLineFromWMI lets
 * them propagate.
 */
using System;
using System.Linq;
using System.Management;
using System.Globalization;
using System.Text.RegularExpressions;
using BusinessIntelligenceUploader.SMBIOS;

namespace BusinessIntelligenceUploader
{
    // 共用參數
    public interface IPlatformInfoProvider
    {
        string TrackID { get; set; }
        string ProtocolVer { get; set; }
        long TrackSerialCount { get; set; }

        DateTime Client_utcDateTime { get; set; }
        string Client_Region { get; set; }
        string Client_Language { get; set; }
        string Client_DeviceID { get; set; }
        string Client_DeviceModel { get; set; }
        int Client_DeviceProductType { get; set; }
        string Client_CallerAppName { get; set; }
        string Client_CallerAppVersion { get; set; }
        string Client_CallerServiceVersion { get; set; }
        string Client_CallerOSVersion { get; set; }
        string Client_UserAgent { get; set; }
        byte[] InitHeader { get; set; }
        bool EnableDebug { get; set; }
        string Client_DeviceUUID { get; set; }
        DateTime Client_ManufacturingDate { get; set; }
        string Client_WindowsAccount { get; set; }

        string Client_TailNumber { get; set; } // 與 Client_DeviceID 相同，屬客服用資料  (Server_CustomerServiceInfo)
    }
    /// <summary>
    /// Every member has an explicit value, so reordering members does not change their numbers.
    /// </summary>
    public enum USER_VIEW_PAGES
    {
        Unknown = 0,
        OOBE_Api = 1,
        Store_Homepage = 2,
        Carousel = 3,
        Exclusives = 4,
        Collections = 5,
        Subpage = 6,
        Setting_page = 7,
        Search_page = 8,
        Account = 9,
        History = 10,
    }
    public enum USER_BEHAVIOR
    {
        See = 1,
        Hover = 2,
        Click = 3,
        Download = 4,
        Launch = 5,
        Login = 6,
        Logout = 7,
        FirstLaunch = 8,
        Relaunch = 9,        
        Suspending = 10, //程式進入背景執行，停止使用或結束程式 
        InstallSuccess = 11,
        Timing = 12, //計算在某個 page 或 產品頁 的停留時間
        Exit = 13,
        UninstallGiftBox = 14 //離峰卸載
    }
    public enum APP_SUBJECTS
    {
        Unknown = 0,
        Giftbox_UWP = 1,  // (UWP 程式)
        Giftbox_Service = 2,  // (GiftBoxService.exe + 桌面程式那幾隻 )
        Giftbox_Store_App = 3,  // (CE - 商店網站/Web程式)
        Hello_API = 4  // 其它應用透過 API 傳資料
    }

    public enum BIManagerStatus
    {
        Success = 0,
        Fail = 1,
        InvalidParser = 2,
        NoRecords = 3,
        NetRetryFail = 4
    }

    /// <summary>
    /// GetProductLineFromSMBIOS and GetProductLineFromWMI return these values cast to int.
    /// </summary>
    public enum GBProduct_Types
    {
        PRODUCT_TYPE_UNKNOWN = 0,
        PRODUCT_TYPE_DESKTOP = 3,
        PRODUCT_TYPE_NOTEBOOK = 10,
        PRODUCT_TYPE_ALL_IN_ONE = 13,
        PRODUCT_TYPE_TABLET = 30,
        PRODUCT_TYPE_CONVERTIBLE = 31,
        PRODUCT_TYPE_DETACHABLE = 32
    }
    
    public class PlatformInfoProvider : IPlatformInfoProvider
    {
        /// <summary>
        /// All state comes from the property initializers below; nothing is queried at
        /// construction.
        /// </summary>
        public PlatformInfoProvider()
        {
            
            
        }

        /// <summary>
        /// Captured once when the instance is created and not refreshed afterwards.
        /// </summary>
        public DateTime Client_utcDateTime { get; set; } = DateTime.UtcNow;  // 協調世界時
        public string Client_Region { get; set; } = string.Empty;
        public string Client_Language { get; set; } = string.Empty;
        public string Client_DeviceID { get; set; } = string.Empty; // 機器序號
        public string DeviceSerialNumber { get; set; } = string.Empty;
        public string Client_DeviceModel { get; set; } = string.Empty;
        public int Client_DeviceProductType { get; set; } // 產品線代號(Gift Box產品線代號:Desktop:3, Notebook:10, All-In-One:13)
        public string Client_CallerAppName { get; set; } = string.Empty;
        public string Client_CallerAppVersion { get; set; } = string.Empty;
        public string Client_CallerServiceVersion { get; set; } = string.Empty;
        public string Client_CallerOSVersion { get; set; } = "10";

        public string Client_DeviceUUID { get; set; } = string.Empty;


        // APP給的用戶名稱
        public string Client_WindowsAccount {get;set;} = string.Empty;
        // APP給的客戶用資料
        public string Client_TailNumber { get; set; } = string.Empty;



        public string Client_UserAgent { get; set; } = string.Empty;
        public string TrackID { get; set; } = string.Empty;
        public string ProtocolVer { get; set; } = string.Empty;
        public long TrackSerialCount { get; set; }
        public byte[] InitHeader { get; set; }
        public bool EnableDebug { get; set; } = true;
        public DateTime Client_ManufacturingDate { get; set; }

       


        /// <summary>
        /// GetUserAgent reads Client_DeviceModel, so set that property first if it should replace
        /// the WMI model lookup.
        /// </summary>
        protected void SyncPlatformInfo()
        {
            Client_UserAgent = GetUserAgent();
        }

        private string GetCountryCodeFromOS()
        {
            // Returns a two-letter code such as "US", taken from the current user's region
            // settings.
            return RegionInfo.CurrentRegion.TwoLetterISORegionName;
        }
        public static string GetCurrentLanguageString()
        {
            // Returns a culture name such as "en-US". The invariant culture gives an empty string.
            return CultureInfo.CurrentCulture.Name;
        }
        /// <summary>
        /// Query computer serial number by WMI.
        /// </summary>
        internal string GetComputerSerialNumber()
        {
            // The loop keeps the last property value it sees. On any exception, including a null
            // value, the method returns whatever was assigned before the failure, often the empty
            // string.
            string serialNumber = string.Empty;
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BIOS");

                foreach (ManagementObject info in searcher.Get())
                {
                    foreach (PropertyData data in info.Properties)
                    {
                        serialNumber = data.Value.ToString();
                    }
                }
                searcher.Dispose();
            }
            catch(Exception)
            {
            }
            return serialNumber;
        }

        /// <summary>
        /// Get Briveria model series from computer model name.
        /// </summary>
        internal string GetModelSeries()
        {
            // For example, "Foo Bar AB15-51" takes the last word "AB15-51" and cuts it at the
            // first digit, giving "AB". A name with no space, or one starting with a space, is
            // used whole. A word that starts with a digit gives "".
            string modelName = GetModelName();
            string modelSeries = string.Empty;

            try
            {
                int startIndex = modelName.LastIndexOf(' ');
                if (startIndex > 0)
                {
                    modelSeries = modelName.Substring(startIndex + 1);
                }
                else
                {
                    modelSeries = modelName;
                }

                Regex regMatch = new Regex(@"\d");
                Match digit = regMatch.Match(modelSeries);
                modelSeries = digit.Success ? modelSeries.Substring(0, digit.Index) : modelSeries;
            }
            catch(Exception)
            {
            }
            return modelSeries;
        }

        /// <summary>
        /// Get Briveria model name by WMI.
        /// </summary>
        internal string GetModelName()
        {
            string modelName = string.Empty;
            try
            {
                // BaseBoardProduct is read from the root\WMI namespace rather than the default
                // CIMV2 namespace that the other queries use.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT BaseBoardProduct FROM MS_SystemInformation");

                foreach (ManagementObject info in searcher.Get())
                {
                    foreach (PropertyData data in info.Properties)
                    {
                        modelName = data.Value.ToString();
                    }
                }
                searcher.Dispose();
            }
            catch(Exception)
            {
            }
            return modelName;
        }
        /// <summary>
        /// 產品線代號:由SMBios DeviceType判斷 (For Giftbox feature 回傳:Desktop:3, Notebook:10, All-In-One:13)
        /// </summary>
        private int GetProductLine()
        {
            // 1.SMBios Type 3 / 40 (services -> tablet)
            byte deviceType = SMBIOSHelper.Context.GetSMBIOSTableDeviceType();

            // 2.相反則抓WMI
            if (deviceType == 0)
                return GetProductLineFromWMI();
            else
                return GetProductLineFromSMBIOS(deviceType);
        }

        internal int GetProductLineFromSMBIOS(byte deviceType)
        {
            // Any code not listed, for example 0x83, keeps this notebook default. 0x8a, 0x9e, 0x9f
            // and 0xa0 are 0x0a, 0x1e, 0x1f and 0x20 with bit 7 set.
            int devType = (int)GBProduct_Types.PRODUCT_TYPE_NOTEBOOK;
            switch (deviceType)
            {
                case 0x03:
                    devType = (int)GBProduct_Types.PRODUCT_TYPE_DESKTOP;
                    break;
                case 0x0a:
                case 0x1e:
                case 0x1f:
                case 0x20:
                case 0x8a:
                case 0x9e:
                case 0x9f:
                case 0xa0:
                    devType = (int)GBProduct_Types.PRODUCT_TYPE_NOTEBOOK;
                    break;
                case 0x0d:
                    devType = (int)GBProduct_Types.PRODUCT_TYPE_ALL_IN_ONE;
                    break;
            }
            return devType;
        }
        internal int GetProductLineFromWMI()
        {
            int devType = (int)GBProduct_Types.PRODUCT_TYPE_NOTEBOOK;
            // This method has no try/catch, so any WMI failure reaches the caller.
            var searcher = new ManagementClass("Win32_SystemEnclosure");
            foreach (var info in searcher.GetInstances())
            {
                foreach (var type in (ushort[])info["ChassisTypes"])
                {
                    if(type == 3)
                    {
                        devType = (int)GBProduct_Types.PRODUCT_TYPE_DESKTOP;
                        break;
                    }
                    // A 3, 9 or 10 stops the scan of this enclosure. A 13 does not, so [13, 3]
                    // ends as desktop and [13] as all-in-one. A later enclosure can overwrite an
                    // earlier result.
                    if (type == 9 || type == 10)
                    {
                        devType = (int)GBProduct_Types.PRODUCT_TYPE_NOTEBOOK;
                        break;
                    }
                    if(type == 13)
                    {
                        devType = (int)GBProduct_Types.PRODUCT_TYPE_ALL_IN_ONE;
                    }
                }
            }

            return devType;
        }


        internal string GetOSversion()
        {
            string osVer = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (var collection = searcher.Get())
                {
                    // If there is no instance, info is null and the resulting exception falls back
                    // to "10.0". Otherwise this is the Version string, for example "10.0" followed
                    // by a build number.
                    var info = collection.Cast<ManagementObject>().FirstOrDefault();
                    var caption = info.Properties["Caption"].Value.ToString();
                    osVer = info.Properties["Version"].Value.ToString();
                }
            }
            catch (Exception)
            {
                osVer = "10.0";
            }
            return osVer;
        }

        // userAgent 用途是到ccbu log service後，可以透過ua back track user, 使用current region (country code)+login account來查詢帳號
        private string GetUserAgent()
        {
            string osVer = GetOSversion(); // 10.0
            string proc = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");  //AMD64 
            string procArch = string.Empty;
            // "AMD64" and "ARM64" have "64" at index 3, so they map to Win64. "x86" has no match
            // (-1), so it maps to Win32. This check sits outside the try block.
            if (proc.IndexOf("64") > 0)
                procArch = "Win64; X64";
            else
                procArch = "Win32; X86";

            string companyDesc = string.Empty;
            string modelDesc = string.Empty;
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem"))
                using (var collection = searcher.Get())
                {
                    var info = collection.Cast<ManagementObject>().FirstOrDefault();
                    companyDesc = info.Properties["Manufacturer"].Value.ToString();
                }
                // Client_DeviceModel wins when set. GetModelName swallows its own errors and may
                // return "".
                modelDesc = string.IsNullOrEmpty(Client_DeviceModel) ? GetModelName() : Client_DeviceModel;
            }
            catch (Exception)
            {
                // Both fallbacks replace any value already read, so a failed manufacturer query
                // also discards the model.
                companyDesc = "ObroDor COMPUTER INC.";
                modelDesc = "Unknown";
            }
            // Produces, for example, "Mozilla/5.0 (Windows NT 10.0; Win64; X64; <manufacturer>;
            // <model>)".
            return "Mozilla/5.0 (Windows NT " + osVer + "; " + procArch + "; " + companyDesc + "; " + modelDesc + ")";
        }
    }
}
