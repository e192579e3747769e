/*
 * Decrypts line-based record files, groups their events by account, and merges repeated events
 * into counts, then hands the result to an uploader or deletes the files. Each decrypted line is
 * classified by which tag it contains. An account line switches _currentBriveriaIdKey and makes
 * sure that account has a bucket, and an event line is merged into the current account's bucket.
 * The current key carries over from one file to the next, since only the constructors reset it.
 * UploadDataToServer must run after parsing, because it relies on _parserFileName,
 * _parsedFileNames and the filled container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using BusinessIntelligenceDesktopRecorder;
using System.Threading.Tasks;

namespace BusinessIntelligenceUploader
{
    public sealed class SemanticsStatistics : IDisposable
    {
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only this constructor sets the source list and the decryptor, keyed by the given serial
        /// number, that parsing needs.
        /// </summary>
        public SemanticsStatistics(List<string> sourceList, string serialNumber)
        {
            this._currentBriveriaIdKey = "none";
            this._parserFileName = string.Empty;
            this._sourceList = sourceList;
            this._statisticsContainer = new Dictionary<string, GiftBoxAccountEvents>();
            this._aesHelper = new AesDesktopEncryptDecrypt(serialNumber);
        }
        public SemanticsStatistics()
        {
            this._currentBriveriaIdKey = "none";
            this._statisticsContainer = new Dictionary<string, GiftBoxAccountEvents>();
        }

        /// <summary>
        /// Parser recorder all items and encrypted it.
        /// </summary>
        public void ParserAndStatistics()
        {
            foreach(var item in _sourceList)
            {
                ParserAndStatistics(item);
            }
        }
        /// <summary>
        /// A missing file is skipped without being recorded. An existing file is recorded as parsed
        /// before it is read, so it is counted for later deletion even if decryption fails. Any
        /// exception ends this file silently, and the records already merged are kept.
        /// </summary>
        public void ParserAndStatistics(string fileName)
        {
            if (!File.Exists(fileName))
                return;
            try
            {
                _parserFileName = fileName;
                _parsedFileNames.Add(fileName);
                using (StreamReader sr = new StreamReader(fileName))
                {
                    string recordItem;
                    while ((recordItem = sr.ReadLine()) != null)
                    {
                        var item = _aesHelper.Decrypt(recordItem);
                        MergeStatisticsRecord(item, GetRecordType(item));
                    }
                }
            }
            catch (Exception )
            {
            }
        }
        public void UploadDataToServer(ClientHttpUploader uploader)
        {
            // If have not data , do nothing. 
            if ((uploader == null) || string.IsNullOrEmpty(_parserFileName) || _statisticsContainer.Count == 0)
            {
                // Files were parsed, but no line produced a bucket, so nothing will be uploaded
                // and the files are removed. ForEach stops at the first delete that throws.
                if (!string.IsNullOrEmpty(_parserFileName) && (_statisticsContainer.Count == 0))
                {
                    try
                    {
                        _parsedFileNames.ForEach(File.Delete);
                    }
                    catch { }
                }
                return;
            }
            // If c count == 0 contains a _statisticsContainer means that log file only have persnal info. 
            if(_statisticsContainer.Where(k=> k.Value.Client_Events.Count > 0).Count() == 0)
            {
                // Deletion runs in the background, and the method returns without waiting for it;
                // no upload is made.
                Task.Run(() =>
                {
                    try
                    {
                        _parsedFileNames.ForEach(File.Delete);
                    }
                    catch (Exception ) { }
                    return;
                });                
            }
            else
            {
                uploader.SetSourceData(_parserFileName, _statisticsContainer);
                // The uploader deletes the last parsed file once the server has taken the report,
                // which counts every parsed file: the others go with it.
                try
                {
                    if (!File.Exists(_parserFileName)) _parsedFileNames.ForEach(File.Delete);
                }
                catch (Exception ) { }
            }
        }
        /// <summary>
        /// Returns the live dictionary, so changes made by the caller show up in a later upload.
        /// </summary>
        public Dictionary<string, GiftBoxAccountEvents> GetStatisticsData()
        {
            return _statisticsContainer;
        }

        /// <summary>
        /// tc is used only for its runtime type, which picks the JSON contract; any parse error
        /// gives null instead of throwing.
        /// </summary>
        object GiftBoxRecordCast<T>(T tc, string info) where T : class
        {
            try
            {
                MemoryStream mStream = new MemoryStream(Encoding.UTF8.GetBytes(info));
                var _ret = new DataContractJsonSerializer(tc.GetType()).ReadObject(mStream);
                mStream.Close();
                return _ret;
            }
            catch (Exception )
            {
                return null;
            }
        }

        void MergeStatisticsRecord(string recordInfo, RecordType type = RecordType.UNKNOWN)
        {
            switch (type)
            {
                case RecordType.EVENT:
                    StatisticsBatchRecords(recordInfo);
                    break;
                case RecordType.BRIVERIA_ID:
                    SetRecordID(recordInfo);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// GetRecordType turns a tag's position in its array into this enum, so these values must
        /// keep matching that order.
        /// </summary>
        private enum RecordType
        {
            EVENT = 0,
            BRIVERIA_ID = 1,
            UNKNOWN = 99
        }
        /// <summary>
        /// 設定目前紀錄此筆統計的ASUS ID.
        /// </summary>
        /// <param name="recordInfo"></param>
        void SetRecordID(string recordInfo)
        {
            try
            {
                var briveriaId = new GiftBoxBriveriaId();
                briveriaId = (GiftBoxBriveriaId)GiftBoxRecordCast(briveriaId, recordInfo);
                _currentBriveriaIdKey = briveriaId?.BRIVERIA_CUS_ID ?? "none";
                briveriaId?.Dispose();
            }
            catch (Exception)
            {
                _currentBriveriaIdKey = "none"; // no log //
            }
            finally
            {
                // Runs even after a failure, so the current key always has a bucket. Returning to
                // an earlier account reuses its existing bucket.
                if(!_statisticsContainer.ContainsKey(_currentBriveriaIdKey))
                {
                    _statisticsContainer.Add(_currentBriveriaIdKey, new GiftBoxAccountEvents(_currentBriveriaIdKey));
                }
            }
        }
        /// <summary>
        /// 批次統計內容
        /// </summary>
        /// <param name="recordInfo"></param>
        void StatisticsBatchRecords(string recordInfo)
        {
            try
            {
                // index and resultIndex are reset because CountIndex advances them while Where
                // scans the bucket. ToList forces the whole scan, so resultIndex ends at the last
                // matching position.
                index = resultIndex = 0;
                var curEvent = new GiftBoxClientEvent();
                curEvent = (GiftBoxClientEvent)GiftBoxRecordCast(curEvent, recordInfo);
                if(_statisticsContainer[_currentBriveriaIdKey].Client_Events.Where(sv => CountIndex(sv, curEvent)).ToList().Count <= 0)
                {
                    _statisticsContainer[_currentBriveriaIdKey].Client_Events.Add(curEvent);
                }
                else
                {
                    // Timing records add their own EventCount, while other actions count one
                    // occurrence each. For example, with a bucket [A, B], a non-Timing record
                    // equal to B gives resultIndex 1 and raises B's count by 1; a Timing record
                    // equal to B with EventCount 30 adds 30.
                    if (curEvent.EventAction == USER_BEHAVIOR.Timing)
                        _statisticsContainer[_currentBriveriaIdKey].Client_Events[resultIndex].EventCount += curEvent.EventCount;
                    else
                        _statisticsContainer[_currentBriveriaIdKey].Client_Events[resultIndex].EventCount += 1;
                }
            }
            catch (Exception )
            {
                // When the lookup fails because no account line has been seen yet, the container
                // is still empty. A "none" bucket is then made and the event is added to it; the
                // current key is "none" at that point, because the key only changes together with
                // a bucket. In any other failure the container is not empty, and the record is
                // dropped.
                if (_statisticsContainer.Count == 0 && !_statisticsContainer.ContainsKey("none"))
                {
                    _statisticsContainer.Add("none", new GiftBoxAccountEvents("none"));
                    var curEvent = new GiftBoxClientEvent();
                    curEvent = (GiftBoxClientEvent) GiftBoxRecordCast(curEvent, recordInfo);
                    _statisticsContainer[_currentBriveriaIdKey].Client_Events.Add(curEvent);
                }
            }
        }

        private bool CheckKey(KeyValuePair<string, GiftBoxAccountEvents> ckey)
        {
            resultIndex = index = 0;
            return ckey.Key == _currentBriveriaIdKey;
        }

        /// <summary>
        /// Where predicate: it compares through the event ==, which ignores the count, and records
        /// the matching position in resultIndex.
        /// </summary>
        bool CountIndex(GiftBoxClientEvent sv, GiftBoxClientEvent ev)
        {
            var ret = sv == ev;
            if (ret)
            {
                resultIndex = index;
            }
            index++;

            return ret;
        }

        /// <summary>
        /// Tags are checked in order, so a line containing both names counts as an event. A line
        /// with only "BRIVERIA_CUS_ID" gives index 1, which is the BRIVERIA_ID value; no match or
        /// empty input gives UNKNOWN.
        /// </summary>
        RecordType GetRecordType(string info)
        {
            var _ret = false;
            var index = 0;
            var RecordTags = new string[] { "EventSubject", "BRIVERIA_CUS_ID" };

            if(string.IsNullOrEmpty(info))
                return RecordType.UNKNOWN;

            foreach (var item in RecordTags)
            {
                if (info.Contains(item))
                {
                    _ret = true;
                    break;
                }
                index++;
            }
            return !_ret ? RecordType.UNKNOWN : (RecordType)index;
        }

        private Dictionary<string, GiftBoxAccountEvents> _statisticsContainer;
        private string _currentBriveriaIdKey;
        private AesDesktopEncryptDecrypt _aesHelper;
        private string _parserFileName;
        private List<string> _parsedFileNames = new List<string>();
        private List<string> _sourceList;
        /// <summary>
        /// Shared with CountIndex so that the Where predicate can report the matched position back
        /// to StatisticsBatchRecords.
        /// </summary>
        int index, resultIndex;
    }

}
