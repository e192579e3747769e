/*
 * Declares the single entry point a Recorder uses to hand over a serialized hit; an empty fileName
 * means the current record file.
 */
namespace BusinessIntelligenceDesktopRecorder.RecordIOManegerModule
{
	public interface IRecordIOManeger
	{
		/// <summary>
		/// async function call this function to terminate descriptions of recorder
		/// The recorder of consumers request that the recorder must write-down immediately
		/// </summary>
		/// <param name="params">coded string like as json type</param>
		/// <param name="fileName">specific record file</param>
		void EnqueueImmediatelyHit(string @params, string fileName);
	}
}
