namespace BusinessIntelligenceUploader
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Coordinates one run: it lists .abi files from both source folders, drops oversized ones,
    /// then parses and uploads each file.
    /// </summary>
    public class ControlManager : PlatformInfoProvider
    {
        private string _parserSource;
        private string _parserWin32Source;
        private int _scheduleInterval;
        private int _retryInterval;
        private List<string> _parserFileList;
        private List<Task> _taskList;
        private bool _isWorking;
        private string _unboxingKey;
        private BIManagerStatus _managerStatus;
        private CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// At most two files are parsed and uploaded at once in StartBatchTaskListAsync.
        /// </summary>
        private readonly int _maxConcurrency = 2;
        /// <summary>
        /// Created signalled, so the first wait on it would pass immediately.
        /// </summary>
        private AutoResetEvent parserAndSendLock = new AutoResetEvent(true);

        public ControlManager()
        {
            this._parserSource = null;
            this._parserWin32Source = null;
            this._scheduleInterval = 1;
            // Default retry interval; the setter clamps negative values to 0.
            this._retryInterval = 180;
            this._unboxingKey = string.Empty;
            this._parserFileList = new List<string>();
            this._managerStatus = BIManagerStatus.Fail;
            this._taskList = new List<Task>();
        }

        /// <summary>
        /// _isWorking is set before the task starts, so IsBusy reports true immediately, and it is
        /// cleared on every exit path.
        /// </summary>
        public Task<BIManagerStatus> StartBatchTaskListAsync()
        {
            BIManagerStatus result = BIManagerStatus.Fail;
            _isWorking = true;
            
            return Task.Run(() =>
            {
                SyncPlatformInfo();
                result = GetParserFileList();
                if (result != BIManagerStatus.Success)
                {
                    _isWorking = false;
                    return result;
                }

                // A fresh token source per run, because the finally block disposes and clears the
                // previous one.
                cts = new CancellationTokenSource();
                _taskList.Clear();
                SemaphoreSlim concurrencySemaphore = new SemaphoreSlim(_maxConcurrency);

                try
                {
                    ClientHttpUploader.SetHttpClientUploadDateTime();
                    foreach (var fileItem in _parserFileList)
                    {
                        var task = Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                // Waiting inside the task bounds the work, not the number of
                                // tasks: every file still gets a task, and all but two wait here.
                                concurrencySemaphore.Wait();
                                // Each task gets its own parser and uploader, so the per-instance
                                // report data is not shared between files.
                                using (SemanticsStatistics statParser = new SemanticsStatistics(_parserFileList, UnBoxingKey.Trim()))
                                {
                                    using (ClientHttpUploader uploader = new ClientHttpUploader(this))
                                    {
                                        statParser.ParserAndStatistics(fileItem);
                                        statParser.UploadDataToServer(uploader);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // No output - Just return on error
                                return;
                            }
                            finally
                            {
                                // Runs even when Wait threw; that case releases a slot that was
                                // never taken.
                                concurrencySemaphore.Release();
                            }

                        }, cts.Token);

                        _taskList.Add(task);
                    }

                    // Waits up to 10 minutes. On timeout the result is Fail | Success, which is Fail
                    // (Success is 0), and tasks still running continue unobserved.
                    if (!Task.WaitAll(_taskList.ToArray(), 600000, cts.Token))
                    {
                        result = BIManagerStatus.Fail | BIManagerStatus.Success;
                    }
                    else
                    {
                        result = BIManagerStatus.Success;
                    }
                }
                catch (Exception )
                {
                    // Any fault inside a file task surfaces here through WaitAll as an aggregate
                    // exception; per-file errors are already caught inside the task.
                    result = BIManagerStatus.Fail;
                }
                finally
                {
                    cts?.Dispose();
                    cts = null;
                    // After a timeout the tasks still waiting or running use the semaphore: it is
                    // disposed when the last of them ends.
                    Task.WhenAll(_taskList.ToArray()).ContinueWith(t => concurrencySemaphore.Dispose());
                    _isWorking = false;
                }

                return result;
            });
        }

        public bool IsBusy()
        {
            return _isWorking;
        }

        /// <summary>
        /// Validates the source folder synchronously and reports problems as a faulted task instead
        /// of throwing. Unlike the batch path, this one has no concurrency limit.
        /// </summary>
        public Task<BIManagerStatus> StartTaskListAsync()
        {
            BIManagerStatus result = BIManagerStatus.Fail;
            if (string.IsNullOrEmpty(this._parserSource))
            {
                return Task.FromException<BIManagerStatus>(new DirectoryNotFoundException("The source path is empty or null"));
            }
            if (!Directory.Exists(this._parserSource))
            {
                return Task.FromException<BIManagerStatus>(new DirectoryNotFoundException("The source path is invalid"));
            }
            return Task.Run(delegate
            {
                this.SyncPlatformInfo();
                if (this.GetParserFileList() != BIManagerStatus.Success)
                {
                  // Returns Fail even when the cause was simply that no files were found.
                  return result;
                }

                cts = new CancellationTokenSource();
                _taskList.Clear();

                foreach (var fileItem in _parserFileList)
                {
                    _taskList.Add(Task.Factory.StartNew(() =>
                    {
                        using (SemanticsStatistics statParser = new SemanticsStatistics(_parserFileList, UnBoxingKey.Trim()))
                        {
                            using (ClientHttpUploader uploader = new ClientHttpUploader(this))
                            {
                                statParser.ParserAndStatistics(fileItem);
                                statParser.UploadDataToServer(uploader);
                            }
                        }

                    }, cts.Token));
                }

                try
                {
                    // Waits for 5 minutes here, half the batch path's limit; exceptions from tasks
                    // fall into the catch below.
                    if (!Task.WaitAll(_taskList.ToArray(), 300000, cts.Token))
                    {
                        result = BIManagerStatus.Fail | BIManagerStatus.Success;
                    }
                    else
                    {
                        result = BIManagerStatus.Success;
                    }
                }
                catch (Exception)
                {
                    result = BIManagerStatus.Fail;
                }
                finally
                {
                    cts?.Dispose();
                    cts = null;
                }

                return result;
            });
        }

        /// <summary>
        /// Runs synchronously on the calling thread despite the Task return type; WhenAll is
        /// blocked on before returning.
        /// </summary>
        public Task<BIManagerStatus> StartHttpUploadAsync()
        {
            BIManagerStatus result = BIManagerStatus.Fail;
            if (string.IsNullOrEmpty(this._parserSource))
            {
                return Task.FromException<BIManagerStatus>(new DirectoryNotFoundException("The source path is empty or null"));
            }
            if (!Directory.Exists(this._parserSource))
            {
                return Task.FromException<BIManagerStatus>(new DirectoryNotFoundException("The source path is invalid"));
            }

            if (GetParserFileList() != BIManagerStatus.Success)
            {
                return Task.FromResult(result);
            }

            SyncPlatformInfo();

            try
            {
                // ParserAndUploadAsync contains no await, so each file is processed in turn inside
                // Select as WhenAll enumerates the tasks.
                var tasks = _parserFileList.Select(item => ParserAndUploadAsync(item));
                Task.WhenAll(tasks).GetAwaiter().GetResult();
                result = BIManagerStatus.Success;
            }
            catch(Exception)
            {
                result = BIManagerStatus.Fail;
            }
            
            return Task.FromResult(result);
        }

        private async Task ParserAndUploadAsync(string fileName)
        {
            using (SemanticsStatistics statParser = new SemanticsStatistics(_parserFileList, UnBoxingKey.Trim())) 
            { 
                using (ClientHttpUploader uploader = new ClientHttpUploader(this))
                {
                    statParser.ParserAndStatistics(fileName);
                    statParser.UploadDataToServer(uploader);
                }
            }
        }

        /// <summary>
        /// Parses every listed file with the device ID as the key and does not upload. It returns
        /// Success when no files are found.
        /// </summary>
        public Task<BIManagerStatus> StartAsync()
        {
            if (!Directory.Exists(_parserSource))
            {
                return Task.FromException<BIManagerStatus>(new DirectoryNotFoundException("The source path is invalid"));
            }
            SyncPlatformInfo();
            if (GetParserFileList() == BIManagerStatus.Success)
            {
                return Task.Run(() =>
                {
                    using (SemanticsStatistics statParser = new SemanticsStatistics(_parserFileList, Client_DeviceID))
                    {
                        statParser.ParserAndStatistics();
                    }
                    return _managerStatus;
                });
            }
            return Task.FromResult(BIManagerStatus.Success);
        }

        /// <summary>
        /// Rebuilds the file list on each call. The result is Success if at least one file remains,
        /// InvalidParser if none do, and Fail on an exception.
        /// </summary>
        private BIManagerStatus GetParserFileList()
        {
            try
            {
                _parserFileList.Clear();
                if (Directory.Exists(this._parserSource))
                {
                    // Replaces the list object, so code holding the old reference, such as running
                    // parsers, keeps the stale list.
                    this._parserFileList = Directory.GetFiles(this._parserSource, "*.abi").ToList();
                }
                if (Directory.Exists(this._parserWin32Source))
                {
                    this._parserFileList.AddRange(Directory.GetFiles(this._parserWin32Source, "*.abi").ToList());
                }

                foreach (string item in _parserFileList.ToList())
                {
                    try
                    {
                        FileInfo file = new FileInfo(item);
                        // 0x1e00000 is 31,457,280 bytes (30 MiB). Files at or above this size are
                        // deleted without being uploaded.
                        if (file.Length < 0x1e00000)
                        {
                            continue;
                        }
                        _parserFileList.Remove(item);
                        file.Delete();
                    }
                    catch (Exception)
                    {
                        // A file that cannot be inspected or deleted is skipped for this run but
                        // stays on disk.
                        _parserFileList.Remove(item);
                    }
                }
                this._managerStatus = _parserFileList.Count > 0 ? BIManagerStatus.Success : BIManagerStatus.InvalidParser;
            }
            catch (Exception exception)
            {
                this._managerStatus = BIManagerStatus.Fail;
            }
            return this._managerStatus;
        }

        public void SetCallerAppName(string appName = null)
        {
            this.Client_CallerAppName = string.IsNullOrEmpty(appName) ? "GiftBoxClient" : appName;
        }

        public void SetCallerAppVersion(string appVersion)
        {
            this.Client_CallerAppVersion = appVersion;
        }

        public void SetCallerServiceVersion(string serviceVersion)
        {
            this.Client_CallerServiceVersion = serviceVersion;
        }

        public string Source
        {
            get
            {
                return this._parserSource;
            }
            set
            {
                this._parserSource = string.IsNullOrEmpty(value) ? null : value;
            }
        }

        public string Win32Source
        {
            get
            {
                return this._parserWin32Source;
            }
            set
            {
                this._parserWin32Source = string.IsNullOrEmpty(value) ? null : value;
            }
        }

        public int ScheduleInterval
        {
            get
            {
                return this._scheduleInterval;
            }
            set
            {
                if (value > 0)
                {
                    // Values of 720 and above are capped at 720; zero and negative values are
                    // ignored and the previous interval is kept.
                    this._scheduleInterval = (value >= 720) ? 720 : value;
                }
            }
        }

        public int RetryInterval
        {
            get
            {
                return this._retryInterval;
            }
            set
            {
                this._retryInterval = (value <= 0) ? 0 : value;
            }
        }

        public string Region
        {
            get
            {
                return this.Client_Region;
            }
            set
            {
                this.Client_Region = value;
            }
        }

        public string Language
        {
            get
            {
                return this.Client_Language;
            }
            set
            {
                this.Client_Language = value;
            }
        }

        public string DeviceId
        {
            get
            {
                return this.Client_DeviceID;
            }
            set
            {
                this.Client_DeviceID = value;
            }
        }

        public string SerialNumber
        {
            get
            {
                return this.DeviceSerialNumber;
            }

            set
            {
                this.DeviceSerialNumber = value;
            }
        }

        public string UnBoxingKey
        {
            get
            {
                return this._unboxingKey;
            }
            set
            {
                this._unboxingKey = value;
                if (string.IsNullOrEmpty(this._unboxingKey))
                {
                    this.Client_TailNumber = string.Empty;
                    return;
                }
                string keyStr = this._unboxingKey.Trim();
                // Keeps the last four characters of the trimmed key, so "ABCDEF" gives "CDEF";
                // keys of four characters or fewer are used whole.
                this.Client_TailNumber = (keyStr.Length > 4) ? keyStr.Remove(0, keyStr.Length - 4) : keyStr;
            }
        }

        public string DeviceModel
        {
            get
            {
                return this.Client_DeviceModel;
            }
            set
            {
                this.Client_DeviceModel = value;
            }
        }

        public string DeviceUUID
        {
            get
            {
                return this.Client_DeviceUUID;
            }
            set
            {
                this.Client_DeviceUUID = value;
            }
        }

        public DateTime ManufacturingDate
        {
            get
            {
                return this.Client_ManufacturingDate;
            }
            set
            {
                this.Client_ManufacturingDate = value;
            }
        }

        public string WindowsAccount
        {
            get
            {
                return this.Client_WindowsAccount;
            }
            set
            {
                this.Client_WindowsAccount = value;
            }
        }

        public int DeviceProductType
        {
            get
            {
                return this.Client_DeviceProductType;
            }
            set
            {
                this.Client_DeviceProductType = value;
            }
        }

        public string OSVersion
        {
            get
            {
                return this.Client_CallerOSVersion;
            }
            set
            {
                this.Client_CallerOSVersion = value;
            }
        }

        public byte[] InitHeaderCode
        {
            get
            {
                return InitHeader;
            }
            set
            {
                InitHeader = value;
            }
        }

        public bool EnableDebugMode
        {
            get
            {
                return EnableDebug;
            }
            set
            {
                EnableDebug = value;
            }
        }
    }
}
