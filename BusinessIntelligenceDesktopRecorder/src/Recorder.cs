/*
 * Records user events, account ids and page-view durations for one tracked id. Each is serialized
 * through HitDataContract and passed to the shared IO manager. The nested PageViewPeriod times the
 * page currently shown, and a duration hit is produced when the page changes, when the manager
 * rolls to a new file, or on close. The constructor subscribes to the rollover event of the
 * manager, so the manager must be a RecordIOManeger or the cast throws.
 */
using BusinessIntelligenceDesktopRecorder.RecordIOManegerModule;
using System;
using System.Threading.Tasks;
using BusinessIntelligenceDesktopRecorder.CustomizeInfoBuilder;

namespace BusinessIntelligenceDesktopRecorder
{
	/// <summary>
	/// This is main role to operate customer behavior recorder
	/// </summary>
	/// <remarks>
	/// USER INTERACTION MODULE
	/// </remarks>
	public sealed class Recorder
	{
		internal sealed class PageViewPeriod
		{
			public DateTime _pageStartTime = DateTime.UtcNow;
			private string _category = "none";
			private USER_VIEW_PAGES _pageView;
			private APP_SUBJECTS _subject;

			public Tuple<bool, USER_VIEW_PAGES, int> NeedCalculatePageViewDuration(USER_VIEW_PAGES newPageView)
			{
				USER_VIEW_PAGES oldPage = _pageView;
				int duration = 0;
				bool needRecord = false;

				// The first page after Unknown only starts timing and records nothing. Passing
				// Unknown later records the old page and returns to this start state.
				if (_pageView == USER_VIEW_PAGES.Unknown)//init
				{
					_pageView = newPageView;
					_pageStartTime = DateTime.UtcNow;

					return Tuple.Create(needRecord, oldPage, duration);
				}

				if (newPageView != _pageView)
				{
					TimeSpan timeInterval = DateTime.UtcNow - _pageStartTime;
					_pageStartTime = DateTime.UtcNow;
					_pageView = newPageView;

					try
					{
						// Convert.ToInt32 rounds to the nearest whole second, with halves going to
						// even: 2.5 s gives 2, and 3.5 s gives 4. An overflow leaves needRecord
						// false, so that interval is not written.
						duration = Convert.ToInt32(timeInterval.TotalSeconds);

						needRecord = true;
					}
					catch (OverflowException)
					{
						//Overflow catch
						duration = int.MaxValue;
					}
				}

				return Tuple.Create(needRecord, oldPage, duration);
			}

			public Tuple<bool, USER_VIEW_PAGES, int> ForceCalculatePageViewDuration()
			{
				int duration = 0;
				try
				{
					TimeSpan timeInterval = DateTime.UtcNow - _pageStartTime;
					_pageStartTime = DateTime.UtcNow;

					duration = Convert.ToInt32(timeInterval.TotalSeconds);
				}
				catch (OverflowException)
				{
					//Overflow catch
					duration = int.MaxValue;
				}

				// Always reports true with the current page, which may be Unknown, and restarts
				// timing without changing the page.
				return Tuple.Create(true, _pageView, duration);
			}

			public string Category
			{
				get
				{
					return _category;
				}

				set
				{
					_category = value;
				}
			}

			public APP_SUBJECTS Subject
			{
				get
				{
					return _subject;
				}

				set
				{
					_subject = value;
				}
			}
		}

		private IRecordIOManeger _recordDispatcher;
		private readonly string _trackId;
		private PageViewPeriod _currentPageView;

		private DateTime _accountPageStartTime = DateTime.UtcNow;

		public Recorder(string id, string recordLocation, IRecordIOManeger recordDispatcher)
		{
			_recordDispatcher = recordDispatcher;
			((RecordIOManeger)_recordDispatcher).TimeOutNotifyHandler += TimeOutHandler;
			_trackId = id;
			_currentPageView = new PageViewPeriod();
		}

		private void WriteDown(string info, string fileName = null)
		{
			if (string.IsNullOrEmpty(info)) return;
			_recordDispatcher.EnqueueImmediatelyHit(info, fileName);
		}

		private void CalculatePageViewPeriod(string category, USER_VIEW_PAGES page, APP_SUBJECTS subject)
		{
			//Init page view
			_currentPageView.Category = category;
			_currentPageView.Subject = subject;
			// Category and subject are set before the duration is computed, so the hit for the
			// page being left carries the values passed for the new page.
			Tuple<bool, USER_VIEW_PAGES, int> tuple = _currentPageView.NeedCalculatePageViewDuration(page);

			if (tuple.Item1)
			{
				WriteDown(HitDataContract.Builder(category, tuple.Item2, subject, tuple.Item3));
			}
		}

		public void RecordCustomizeId(string id, bool forceCalculatePageView = false)
		{
			if (forceCalculatePageView) TimeOutHandler(null);
			// The assignment stores the id on the manager and also yields it as the Builder
			// argument; null or empty becomes "none".
			WriteDown(HitDataContract.Builder(((RecordIOManeger)_recordDispatcher).BRIVERIA_ID = string.IsNullOrEmpty(id) ? "none" : id));
		}

		public async Task RecordCustomizeIdAsync(string id, bool forceCalculatePageView = false)
		{
			if (forceCalculatePageView) TimeOutHandler(null);
			await Task.Run(() => { WriteDown(HitDataContract.Builder(((RecordIOManeger)_recordDispatcher).BRIVERIA_ID = string.IsNullOrEmpty(id) ? "none" : id)); });
		}

		public void RecordCustomizeEvent(string category, string appId,
											USER_BI_BEHAVIOR behavior,
											USER_VIEW_PAGES page,
											APP_SUBJECTS subject)
		{
			WriteDown(HitDataContract.Builder(category, appId, behavior, page, subject));
		}

		public async Task RecordCustomizeEventAsync(string category, string appId,
													USER_BI_BEHAVIOR behavior,
													USER_VIEW_PAGES page,
													APP_SUBJECTS subject)
		{
			// Completes once the hit is queued. EnqueueImmediatelyHit is async void, so the file
			// write may still be running.
			await Task.Run(() => { WriteDown(HitDataContract.Builder(category, appId, behavior, page, subject)); });
		}

		public void RecordCustomizePageView(string category, USER_VIEW_PAGES page, APP_SUBJECTS subject)
		{
			this.CalculatePageViewPeriod(category, page, subject);
		}

		public void RecordCustomizeAccountPageView(string category, APP_SUBJECTS subject, bool pageUnLoad = false)
		{
			if (!pageUnLoad)
			{
				_accountPageStartTime = DateTime.UtcNow;
			}
			else
			{
				Task.Run(() =>
				{
					int duration = 0;
					try
					{
						// Measured from the last load call, or from construction if there was
						// none. The start time is not reset here, so a second unload counts from
						// the same load.
						TimeSpan timeInterval = DateTime.UtcNow - _accountPageStartTime;

						duration = Convert.ToInt32(timeInterval.TotalSeconds);
					}
					catch (OverflowException)
					{
						//Overflow catch
						duration = int.MaxValue;
					}

					WriteDown(HitDataContract.Builder(category, USER_VIEW_PAGES.Account,
																subject, duration));
				});
			}
		}

		public void TimeOutHandler(string fileName)
		{
			// The manager calls this with the file that just closed, so the page's time up to the
			// rollover is written there and timing restarts for the new file. A null name writes
			// to the current file.
			Tuple<bool, USER_VIEW_PAGES, int> tuple = _currentPageView.ForceCalculatePageViewDuration();
			if (tuple.Item1)
			{
				WriteDown(HitDataContract.Builder(_currentPageView.Category, tuple.Item2,
												_currentPageView.Subject, tuple.Item3), fileName);
			}
		}

		public void Resume()
		{
			try
			{
				((RecordIOManeger)_recordDispatcher)?.Resume();
			}
			catch (Exception e)
			{
			}
		}

		/// <summary>
		/// Writes the current page's time into the current file; call it before PostClose or
		/// CloseAsync so the hit is queued ahead of the rename.
		/// </summary>
		public void PreClose()
		{
			Tuple<bool, USER_VIEW_PAGES, int> tuple = _currentPageView.ForceCalculatePageViewDuration();
			if (tuple.Item1)
			{
				WriteDown(HitDataContract.Builder(_currentPageView.Category, tuple.Item2,
												_currentPageView.Subject, tuple.Item3));
			}

		}

		public void PostClose()
		{
			((RecordIOManeger)_recordDispatcher)?.Close();
		}

		public async Task CloseAsync()
		{
			//wait while all tasks be done
			await Task.Run(async () =>
			{
				// The fixed one-second pause lets writes queued by earlier calls reach the file
				// before Close renames it.
				await Task.Delay(1000);//wait 1sec

				this.PostClose();
			});
		}

		public String TrackId
		{
			get
			{
				return _trackId;
			}

			private set { }
		}

		public IRecordIOManeger IOManager
		{
			get
			{
				return _recordDispatcher;
			}

			private set { }
		}
	}
}
