/*
 * Keeps recorders by id on top of one shared RecordIOManeger, so all of them append to the same
 * record file. CreateRecorder sets the serial number, account id and destination, which starts the
 * hourly file, and then Start creates the file. Closing any recorder closes that shared file. The
 * enable flag, taken from the latest location passed in, gates every hit.
 */
using System;
using System.Collections.Generic;

namespace BusinessIntelligenceDesktopRecorder
{
	public class RecordDispatcher : RecordIOManeger
	{
		private Dictionary<string, Recorder> _recorderContainer;
		private Recorder DefaultRecorder;

		private bool _isEnable;

		public RecordDispatcher()
		{
			_recorderContainer = new Dictionary<string, Recorder>();

			DefaultRecorder = null;
			_isEnable = false;
		}

		/// <summary>
		/// 依照Client端呼叫建立recorder之次數決定
		///			a. 如果建立recorder Tag未曾存在，就建立一個新的
		///			b. 如果已經存在，就使用既往的
		/// </summary>
		/// <param name="recorderID">要新建或既往的recorder identifier.</param>
		/// <param name="briveriaId">BRIVERIA account id.</param>
		/// <param name="serialNumber">computer serial number.</param>
		/// <param name="recordLocation">Recorder 寫檔目的地.</param>
		/// <returns></returns>
		public virtual Recorder CreateRecorder(string recorderID, string briveriaId, string serialNumber, string recordLocation)
		{
			// A null id is stored under the empty-string key, so null and "" name the same
			// recorder.
			recorderID = recorderID ?? string.Empty;
			_isEnable = (!string.IsNullOrEmpty(recordLocation));

			if (!_recorderContainer.ContainsKey(recorderID))
			{
				StartSecretProtected(serialNumber);
				Recorder newRecorder = new Recorder(recorderID, recordLocation, this);
				_recorderContainer.Add(recorderID, newRecorder);

				// Set before Destination because the Destination setter starts the new file with
				// an account-id hit read from this property.
				BRIVERIA_ID = briveriaId;
				Destination = recordLocation;
				DefaultRecorder = DefaultRecorder ?? newRecorder;

				Start();

				return newRecorder;
			}
			else
			{
				// An existing recorder keeps its old location; only the account id and the enable
				// flag set above change.
				BRIVERIA_ID = briveriaId;

				return _recorderContainer[recorderID];
			}
		}


		public void CloseRecorder(Recorder recorder)
		{
			if (recorder == null) return;

			try
			{
				_recorderContainer.Remove(recorder.TrackId);
				if (DefaultRecorder != null && DefaultRecorder.Equals(recorder))
				{
					DefaultRecorder = null;
				}
				recorder.PostClose();
			}
			catch (Exception)
			{
				//Just catch exception..
			}
		}

		public void CloseRecorderSkipTimer(Recorder recorder)
		{
			if (recorder == null) return;

			try
			{
				recorder.PostClose();
			}
			catch (Exception)
			{
				//Just catch exception..
			}
		}

		public override void EnqueueImmediatelyHit(string @params, string fileName)
		{
			if (string.IsNullOrEmpty(@params) || (!_isEnable)) return;
			base.EnqueueImmediatelyHit(@params, fileName);
		}

	}
}
