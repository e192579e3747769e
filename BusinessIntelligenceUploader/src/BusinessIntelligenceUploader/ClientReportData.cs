/*
 * Defines the protobuf-net contracts for a usage report. A report carries device details and a
 * list of per-account event groups, and each group holds merged client events. GiftBoxClientEvent
 * equality compares only its identifying fields, so events that differ just in count or format
 * version count as the same event and can be merged by adding their counts. GiftBoxBriveriaId
 * holds only the account ID read from a record line. The Dispose methods only suppress
 * finalization; none of these types holds anything to release.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;

namespace BusinessIntelligenceUploader
{
    public sealed class GiftBoxBriveriaId : IDisposable
    {
        public string BRIVERIA_CUS_ID { get; set; }
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
    /// <summary>
    /// The ProtoMember numbers are the wire tags, so renumbering or reusing one breaks reading data
    /// written with the old numbers.
    /// </summary>
    [ProtoContract]
    public sealed class GiftBoxClientEvent : IDisposable
    {
        [ProtoMember(1)]
        public APP_SUBJECTS EventSubject { get; set; }  // 1.應用描述  *
        [ProtoMember(2)]
        public string EventCatalog { get; set; }       // 2.事件類別  * 單一App預留自定義事件類別
        [ProtoMember(3)]
        public int EventAppID { get; set; } // 3.產品代表值
        [ProtoMember(4)]
        public USER_BEHAVIOR EventAction { get; set; }
        [ProtoMember(5)]
        public USER_VIEW_PAGES EventPage { get; set; }
        [ProtoMember(6)]
        public int EventCount { get; set; }
        [ProtoMember(7)]
        public int myFormatVer { get; set; }
        /// <summary>
        /// Every event built through this constructor starts at format version 2.
        /// </summary>
        public GiftBoxClientEvent()
        {
            this.myFormatVer = 2;
        }
        /// <summary>
        /// Two null references are equal, and a null against an object is not; the casts to object
        /// keep the null test from calling this operator again. EventCount and myFormatVer are left
        /// out, so an event with EventCount 5 equals one with EventCount 1 when the other five
        /// fields match.
        /// </summary>
        public static bool operator ==(GiftBoxClientEvent x, GiftBoxClientEvent y)
        {
            var isEqual = false;
            if ((object)x == null || (object)y == null) return ReferenceEquals(x, y);
            if((x.EventAction == y.EventAction) && (x.EventAppID == y.EventAppID) && (x.EventPage == y.EventPage)
                    && (x.EventSubject == y.EventSubject) && (x.EventCatalog == y.EventCatalog))
            {
                isEqual = true;
            }
            
            return isEqual;
        }
        /// <summary>
        /// Mirrors ==: true when exactly one side is null or when any of the five identifying
        /// fields differs.
        /// </summary>
        public static bool operator !=(GiftBoxClientEvent x, GiftBoxClientEvent y)
        {
            var isNotEqual = false;
            if ((object)x == null || (object)y == null) return !ReferenceEquals(x, y);
            if ((x.EventAction != y.EventAction) || (x.EventAppID != y.EventAppID) || (x.EventPage != y.EventPage)
                    || (x.EventSubject != y.EventSubject) || (x.EventCatalog != y.EventCatalog))
            {
                isNotEqual = true;
            }

            return isNotEqual;
        }
        /// <summary>
        /// Uses the same five-field comparison as ==; a null or non-event argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var isEqual = false;
            if (obj == null) return isEqual;

            GiftBoxClientEvent x = obj as GiftBoxClientEvent;
            if ((object)x == null) return isEqual;

            if ((EventAction == x.EventAction) && (EventAppID == x.EventAppID) && (EventPage == x.EventPage)
                    && (EventSubject ==  x.EventSubject) && (EventCatalog == x.EventCatalog))
            {
                isEqual= true;
            }
            return isEqual;
        }
        /// <summary>
        /// XORs only the action and the page, which are both part of Equals, so equal events always
        /// share a hash. Events that differ only in app ID, subject or catalog collide, and so do
        /// swapped values: action 2 with page 3 and action 3 with page 2 both hash to 1.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)EventAction ^ (int)EventPage;
        }
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
    }
   [ProtoContract]
    public class GiftBoxAccountEvents
    {
        /// <summary>
        /// A null or empty ID becomes "none", the same key that SemanticsStatistics uses for events
        /// recorded before any account ID.
        /// </summary>
        public GiftBoxAccountEvents(string id)
        {
            this.BRIVERIA_CUS_ID = string.IsNullOrEmpty(id) ? "none" : id;
            this.Client_Events = new List<GiftBoxClientEvent>();
            myFormatVer = 2;
        }
        public GiftBoxAccountEvents()
        {
            this.BRIVERIA_CUS_ID = "none";
            this.Client_Events = new List<GiftBoxClientEvent>();
            myFormatVer = 2;
        }


        [ProtoMember(1)]
        public string BRIVERIA_CUS_ID { get; set; } // 一個支援多帳號換、登入、登出操作才存在的執行個體 ID ; NotNull, Default: Computer Serial Number (未登入檢查帳號 )
        [ProtoMember(2)]
        public List<GiftBoxClientEvent> Client_Events { get; set; }
        [ProtoMember(3)]
        public int myFormatVer { get; set; }
    }
    // Client端送到Server端資料的[格式]，透過API (Http POST 送 JSON 或 PB資料)
    [ProtoContract]
    public class GiftBoxClientReportData
    {
        /// <summary>
        /// Despite its name this is an ordinary method, which both constructors call first to set
        /// shared defaults. The Track fields, Client_utcDateTime, Client_Language and the Caller
        /// fields are not set here and keep their type defaults.
        /// </summary>
        public void GiftBoxClientReportData_base()
        {
            this.Client_AccountEvents = new List<GiftBoxAccountEvents>();
            this.Client_ManufacturingDate = new DateTime(1900, 1, 1);

            this.Client_DeviceID = string.Empty;
            this.Client_DeviceUUID = string.Empty;
            this.Client_Region = "n/a"; // originData: kr, jp, tw, cn, GB,
            this.Client_DeviceModel = string.Empty; // 官網說是選填
            this.Client_DeviceProductType = 0;
            this.Client_WindowsAccount = string.Empty;
        }
        public GiftBoxClientReportData()
        {
            GiftBoxClientReportData_base();
            this.myFormatVer = -1; // diagnostic for desktop
        }

        /// <summary>
        /// The forSerialize value is never read; choosing this overload only sets format version 3
        /// instead of -1.
        /// </summary>
        public GiftBoxClientReportData(int forSerialize)
        {
            GiftBoxClientReportData_base();
            this.myFormatVer = 3; // serialize for desktop
        }
        // Track 資訊狀態
        [ProtoMember(1)]
        public string Track_ID { get; set; }
        [ProtoMember(2)]
        public string Track_ProtocolVer { get; set; }
        [ProtoMember(3)]
        public long Track_Serial_Count { get; set; }
        // 以下為服務需求回報欄位
        [ProtoMember(4)]
        public DateTime Client_utcDateTime { get; set; }  // 協調世界時  NotNull // 官網是說: ClientUTC, DATETIME, NOT NULL
        [ProtoMember(5)]
        public string Client_Region { get; set; } // NotNull
        [ProtoMember(6)]
        public string Client_Language { get; set; } // NULL
        [ProtoMember(7)]
        public string Client_DeviceID { get; set; } // NotNull
        [ProtoMember(8)]
        public string Client_DeviceModel { get; set; } // NULL
        [ProtoMember(9)]
        public int Client_DeviceProductType { get; set; } // 產品線代號(Gift Box產品線代號:Desktop:3, Notebook:10, All-In-One:13)
        [ProtoMember(10)]
        public string Client_CallerAppName { get; set; } // NULL
        [ProtoMember(11)]
        public string Client_CallerAppVersion { get; set; } // NULL
        [ProtoMember(12)]
        public string Client_CallerServiceVersion { get; set; } // NULL
        [ProtoMember(13)]
        public string Client_CallerOSVersion { get; set; } // NULL
        [ProtoMember(14)]
        public List<GiftBoxAccountEvents> Client_AccountEvents { get; set; }
        [ProtoMember(15)]
        public int myFormatVer { get; set; }

        //CCBU 用，共享設備綁定元素
        [ProtoMember(16)]
        public string Client_DeviceUUID { get; set; }

        [ProtoMember(17)]
        public DateTime Client_ManufacturingDate { get; set; } //客服用 作業系統產品生產日期(YYYY-MM-DD)

        [ProtoMember(18)]
        public string Client_WindowsAccount { get; set; }
    }
}
