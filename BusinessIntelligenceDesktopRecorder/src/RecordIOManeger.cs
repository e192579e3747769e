/*
 * Appends encrypted hits to an hourly record file under the destination folder and hands finished
 * files on by renaming .rcd to .abi. Setting Destination runs InitTimer, which names a file from
 * the UTC time, writes the account-id hit first and arms a one-hour timer. When the timer expires,
 * a new file starts and TimeOutNotifyHandler receives the old name, so subscribers can write a
 * last hit there; that write then renames the old file. Every write takes _writeLock, and the
 * serial number must be set before the first write.
 */
using BusinessIntelligenceDesktopRecorder.RecordIOManegerModule;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BusinessIntelligenceDesktopRecorder.CustomizeInfoBuilder;

namespace BusinessIntelligenceDesktopRecorder
{
	public delegate void TimeOutNotify(string fileName);

	public class RecordIOManeger : IRecordIOManeger
	{
		public event TimeOutNotify TimeOutNotifyHandler;

		private readonly IList<Task> _dispatchingTasks;
		// One write at a time, so that no hit finds the record file still held by the one before.
		private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);
		private DateTime _startTime;
		private DateTime _endTime;

		private string _fileName;
		private TaskSchedulerTimer _changeFileNameTimer;
		private string _location;
		private string _briveriaId;
		private bool _isEnable;
		private string _serialNumber;

		public RecordIOManeger()
		{
			_dispatchingTasks = new List<Task>();
			_endTime = _startTime = DateTime.UtcNow;
			_isEnable = false;
			_briveriaId = "none";
			_fileName = string.Empty;
			_serialNumber = null;
		}

		/// <summary>
		/// Keeps each in-flight write in _dispatchingTasks while it runs; the finally removes it
		/// even when the write throws.
		/// </summary>
		async Task RunDispatchingTask(Task newDispatchingTask)
		{

			lock (_dispatchingTasks)
			{
				_dispatchingTasks.Add(newDispatchingTask);
			}

			try
			{
				await newDispatchingTask;
			}
			finally
			{
				lock (_dispatchingTasks)
				{
					_dispatchingTasks.Remove(newDispatchingTask);
				}
			}
		}

		public async void Start()
		{
			// An empty hit opens the current file in append mode and returns, so this call only
			// creates the file if it is absent.
			await DispatchIOImmediateHitAsync("");
		}

		public void StartSecretProtected(string serialNumber)
		{
			_serialNumber = serialNumber;
		}

		private async Task DispatchIOImmediateHitWithFileAsync(string param, string fileName)
		{
			await _writeLock.WaitAsync();
			try
			{
				// Targets a named earlier file instead of _fileName. The using releases the stream
				// before the move below. An empty param returns inside the using and skips the
				// rename.
				using (FileStream recordStream = new FileStream(_location + fileName, FileMode.Append))
				{
					if (string.IsNullOrEmpty(param)) return;

					//Write
					recordStream.Seek(0, SeekOrigin.End);
					using (var aesEncrypt = new AesDesktopEncryptDecrypt(_serialNumber))
					{
						string base64Encrypt = await aesEncrypt.Encrypt(param);
						await recordStream.WriteAsync(Encoding.UTF8.GetBytes(base64Encrypt), 0,
														Encoding.UTF8.GetBytes(base64Encrypt).Length);
						await recordStream.FlushAsync();
					}
				}

				//rename .rcd to .abi for complete this file
				File.Move(_location + fileName, _location + fileName.Replace(".rcd", ".abi"));
			}
			catch (Exception e)
			{
			}
			finally
			{
				_writeLock.Release();
			}
		}

		private void DispatchIOImmediateHitFunAsync(string param, string fileName = null)
		{
			if (!string.IsNullOrEmpty(fileName))
			{
				DispatchIOImmediateHitWithFileAsync(param, fileName);
				return;
			}
			DispatchIOImmediateHitAsync(param);
		}

		private async Task DispatchIOImmediateHitAsync(string param)
		{
			await _writeLock.WaitAsync();
			try
			{
				using (FileStream recordStream = new FileStream(_location + _fileName, FileMode.Append))
				{
					if (string.IsNullOrEmpty(param))
					{
						return;
					}

					//Write
					recordStream.Seek(0, SeekOrigin.End);
					using (var aesEncrypt = new AesDesktopEncryptDecrypt(_serialNumber))
					{
						string base64Encrypt = await aesEncrypt.Encrypt(param);
						recordStream.Write(Encoding.UTF8.GetBytes(base64Encrypt), 0,
											Encoding.UTF8.GetBytes(base64Encrypt).Length);
						recordStream.Flush();
					}
					recordStream.Close();
				}
			}
			catch (Exception e)
			{
			}
			finally
			{
				_writeLock.Release();
			}
		}

		private async Task InitTimer()
		{
			// Only one timer runs at a time: a call while one is armed, such as Resume during a
			// running hour, changes nothing.
			if (_changeFileNameTimer != null) return;

			_endTime = _startTime = DateTime.UtcNow;

			// The leading backslash joins the name to _location. The fields are unpadded, so the
			// length of the name varies.
			_fileName = string.Format(@"\{0}{1}{2}{3}{4}{5}.rcd",
					_startTime.Month,
					_startTime.Day,
					_startTime.Year,
					_startTime.Hour,
					_startTime.Minute,
					_startTime.Second);//UTCTime

			// Uses a synchronous Wait because its callers, the Destination setter and the timer
			// callback, do not await. The whole method contains no await, so it runs
			// synchronously.
			_writeLock.Wait();
			try
			{
				using (FileStream recordStream = new FileStream(_location + _fileName, FileMode.Append))
				{
					//Write
					recordStream.Seek(0, SeekOrigin.End);
					using (var aesEncrypt = new AesDesktopEncryptDecrypt(_serialNumber))
					{
						string base64Encrypt = aesEncrypt.Encrypt(
							HitDataContract.Builder(BRIVERIA_ID)).Result;
						recordStream.Write(Encoding.UTF8.GetBytes(base64Encrypt), 0,
							Encoding.UTF8.GetBytes(base64Encrypt).Length);
						recordStream.Flush();
					}
					recordStream.Close();
				}
			}
			catch (Exception e)
			{
			}
			finally
			{
				_writeLock.Release();
				_endTime = _endTime.AddSeconds(3600 - _startTime.Second);

				if (_changeFileNameTimer != null)
				{
					_changeFileNameTimer.Dispose();
					_changeFileNameTimer = null;
				}
				// Armed in finally, so the next rollover is scheduled even when the first write
				// failed; it is one-shot and due in one hour.
				_changeFileNameTimer = new TaskSchedulerTimer(TimerExpireHandler, null, 3600 * 1000, 0);
			}
		}

		private void TimerExpireHandler(object state)
		{
			// Captured first because InitTimer, which finishes before returning here, replaces
			// _fileName with the new hour's name.
			string endedFileName = _fileName;

			// Cleared so that the guard in InitTimer lets it build the next file and timer.
			_changeFileNameTimer = null;
			InitTimer();
			TimeOutNotifyHandler?.Invoke(endedFileName);
		}

		public virtual async void EnqueueImmediatelyHit(string @params, string fileName)
		{
			// An empty fileName routes the hit to the current file; any other name sends it to
			// that earlier file, which is then renamed.
			await RunDispatchingTask(string.IsNullOrEmpty(fileName) ? DispatchIOImmediateHitAsync(@params) :
				DispatchIOImmediateHitWithFileAsync(@params, fileName));
		}

		public void Resume()
		{
			InitTimer();
		}

		public void Close()
		{
			// The timer is cancelled first so that a rollover cannot start a new file after this
			// one is renamed.
			if (_changeFileNameTimer != null)
			{
				_changeFileNameTimer.Dispose();
				_changeFileNameTimer = null;
			}

			try
			{
				//rename .rcd to .abi for complete this file
				File.Move(_location + _fileName, _location + _fileName.Replace(".rcd", ".abi"));
			}
			catch (Exception e)
			{
			}
		}

		public void SkipTimerClose()
		{
			try
			{
				//rename .rcd to .abi for complete this file
				File.Move(_location + _fileName, _location + _fileName.Replace(".rcd", ".abi"));
			}
			catch (Exception e)
			{
			}
		}

		public bool IsEnable
		{
			get { return _isEnable; }
		}

		public string CurrentRecordName { get { return _fileName; } }

		public string Destination
		{
			get { return _location; }
			set
			{
				// An empty value disables recording but leaves the old _location in place.
				_isEnable = (!string.IsNullOrEmpty(value));

				if (_isEnable)
				{
					_location = value;
					InitTimer();
				}
			}
		}

		public string BRIVERIA_ID
		{
			get { return _briveriaId; }
			set { _briveriaId = string.IsNullOrEmpty(value) ? "none" : value; }
		}
	}
}
