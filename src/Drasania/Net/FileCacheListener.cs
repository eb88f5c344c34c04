namespace Drasania.Net
{
	/// <summary>
	/// Listens to requests for a cached file.
	/// </summary>
	public class FileCacheListener : Pollable
	{
		/// <summary>
		/// Called from Poll on the caller's side, not from the request callback.
		/// </summary>
		public delegate void OnRefreshFinished(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage);
		OnRefreshFinished onRefreshFinished;
		/// <summary>
		/// Set by FileCached.RefreshNow and cleared when a result is delivered. A non-null value
		/// means this listener is attached to that item.
		/// </summary>
		internal IFileCached cachedItem;

		bool finished;
		FileCacheStatus status;
		FileCacheFileStatus fileStatus;
		string errorMessage;
		
		/// <summary>
		/// Adds a listener of results from a request for a cached item. Will complete as soon as
		/// a result has been sent, and then the listener will be inactive. The listener can be re-used
		/// multiple times for multiple requests on the same FileCached item. Method
		/// RefreshFinished will be called by the same FileCached that passed it to this listener,
		/// and other cached items can not write to or change this listener.
		/// </summary>
		public FileCacheListener(OnRefreshFinished onRefreshFinished)
		{
			this.onRefreshFinished = onRefreshFinished;
			Clear();
		}
		
		internal void RefreshFinished(FileCacheFileStatus fileStatus, FileCacheStatus status, string errorMessage)
		{
			// This only stores the result. The delegate runs on the next Poll().
			finished = true;
			this.status = status;
			this.fileStatus = fileStatus;
			this.errorMessage = errorMessage;
		}
		
		internal void Clear()
		{
			finished = false;
			status = FileCacheStatus.Success;
			fileStatus = FileCacheFileStatus.NoFile;
			errorMessage = null;
		}
		
		/// <summary>
		/// Polls this listener for results of any request made on this listener. Once the
		/// results have been obtained, the callback is invoked and the listener is cleared.
		/// </summary>
		public void Poll()
		{
			// Polling the item drives its request, so one Poll on the listener can both finish the
			// request and deliver the result.
			if (cachedItem != null)
			{
				cachedItem.Poll();
			}
			
			if (finished)
			{
				// The listener is detached before the callback, so the callback can call Refresh
				// again with this same listener.
				cachedItem = null;
				if (onRefreshFinished != null)
				{
					onRefreshFinished(fileStatus, status, errorMessage);
				}
				Clear();
			}
		}
	}
}
