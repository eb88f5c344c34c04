using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// An item of a specific type that can be cached to a file and optionally refreshed from the server.
	/// </summary>
	public abstract class FileCached<Item> : IFileCached, Pollable where Item : CachedItem<Item>
	{
		// The time interval between updates of the files.
		protected float staleAfterSeconds;
		// The time interval between retrying refreshing the file after a failed refresh.
		protected float retryAfterSeconds = 10;
		
		// The resulting item parsed from the cached file, or null of the item has not been saved yet.
		Item item;
		// The current status of the file at filepath (e.g. NO_FILE or CACHED).
		FileCacheFileStatus fileStatus;

		// The client currently refreshing the file, or null if the file is not currently refreshing.
		Client client;
		
		// If this is a request that requires a user to be logged in, we want to append the UserID and password of the user.
		bool authenticated;
		// If true, the cached file is saved and loaded as encrypted data.
		bool encrypted;
		// The server path requested when refreshing the file.
		string servletPath;
		// The request used to request a new file. POST or GET.
		public HTTPRequestHandler.Method method = HTTPRequestHandler.Method.POST;
		// Is this a turbonet request? Owl requests are not.
		public bool isTurbonetRequest = true;
		// The parameters to be sent in the request to request the file.
		protected Dictionary<string, object> requestParameters = new Dictionary<string, object>();
		
		// True when we have attempted to load the file at filepath.
		bool didTryToLoadFile;
		// True when last request succeeded, or false if / when the last fetch failed, or the request
		// is currently pending.
		bool lastRequestSucceeded = true;
		// True if the cached item has been marked as out of date. Will cause next refresh to be
		// a server refresh.
		bool markedOutOfDate;

		/// <summary>
		/// Listeners waiting for the current refresh. The list is emptied each time results are
		/// sent, so a listener has to be attached again for every refresh.
		/// </summary>
		List<FileCacheListener> listeners = new List<FileCacheListener>();
		
		/// <param name="type">The type of user/server/respectively the file is cached for.</param>
		/// <param name="filepath">Full path name to the file where the item should be stored. Same
		/// file will be used to read the cached item when the item is instantiated.</param>
		/// <param name="encrypted">If true, data will be saved and loaded as encrypted data.</param>
		/// <param name="authenticated">If true, the request is sent through an authenticated client
		/// of the currently logged-in user.</param>
		public FileCached(FileCacheType type, string filepath, bool encrypted, bool authenticated, string servletPath)
		{
			// The file is not read here. It is loaded lazily on the first Get() or HasItem().
			this.encrypted = encrypted;
			this.filepath = filepath;
			this.servletPath = servletPath;
			this.authenticated = authenticated;
			// DateTime.MinValue makes the item count as stale, and lets the first retry happen at
			// once.
			lastRequestTime = DateTime.MinValue;
			lastSaveTime = DateTime.MinValue;
		}
		
		/// <summary>
		/// Returns true when the requested item is available on the client, and up to date.
		/// Does not guarantee that the cached file is the latest
		/// version available (e.g. if the file has become outdated since it was last saved).
		/// </summary>
		public bool isUpToDate
		{
			get
			{
				// MarkOutOfDate overrides the timestamp check until the next successful server
				// refresh.
				return !markedOutOfDate && TimeUtil.IsUpToDate(DateTime.UtcNow, lastSaveTime, staleAfterSeconds);
			}
		}
		
		/// <summary>
		/// Returns the last time when we asked a question to the server.
		/// </summary>
		public DateTime lastRequestTime { get; private set; }
		
		/// <summary>
		/// Returns the last time (UTC time) when we saved this file, or received the file from
		/// the server. If this is out of date (see isUpToDate) the file may need to be refreshed.
		/// </summary>
		public DateTime lastSaveTime { get; private set; }
		
		/// <summary>
		/// Returns true when the cached item is currently downloading.
		/// </summary>
		public bool isRefreshing
		{
			// client is non-null only between SendRequest and OnRequestFinished, which clears it
			// first.
			get { return client != null; }
		}
		
		/// <summary>
		/// The path name to the file where this cache is saved. This is also the
		/// path name form where the cache was loaded.
		/// </summary>
		public string filepath { get; private set; }

		/// <summary>
		/// Returns whether an item exists or not (however may not be up-to-date).
		/// If false, calling Get() will result in a null reference. If true, the item is
		/// non-null but may be out-of-date (if ConnectionFailed for the last attempted
		/// refreshed while online, or the item is due to be refreshed.)
		/// </summary>
		public bool HasItem()
		{
			// This may read the cache file from disk. A corrupt file is deleted and gives no item.
			TryToLoadFile();
			return item != null;
		}
		
		/// <summary>
		/// Returns the item. The item may not exist (Get returns null.) It also may not be up to date
		/// (i.e. it's timestamp is past the expire time or
		/// FileCacheFileStatus.UPDATED_WITH_NEW_FILE_FROM_SERVER was notified
		/// but FileCacheFileStatus.CACHED has not been notified yet.)
		/// </summary>
		public Item Get()
		{
			TryToLoadFile();
			return item;
		}

		/// <summary>
		/// Sets the cached item to null.
		/// </summary>
		public void ClearItem()
		{
			item = null;
		}

		/// <summary>
		/// Causes the cached item to be marked out of date so that the next refresh
		/// will be against the server.
		/// </summary>
		public void MarkOutOfDate()
		{
			markedOutOfDate = true;
		}

		/// <summary>
		/// Causes the cache file to be checked for freshness and requesting the server to
		/// provide a fresh file if necessary. The listener is notified when the item is available
		/// on the client. Multiple listeners can be attached to the same cached item,
		/// but if you provide a listener that has already been attached to this item, it is only attached
		/// once.
		/// 
		/// If you provide a listener that has already been
		/// attached to a different cached item, that other cached item will stop listening to the
		/// listener, and the listener will listen to this FileCached instead.
		/// </summary>
		public void Refresh(FileCacheListener listener = null)
		{
			// While a request is in flight, this only attaches the listener. RefreshNow returns
			// before sending a second request.
			if (isRefreshing)
			{
				RefreshNow(listener);
				return;
			}
			
			// If the item is up to date, then return success instantly.
			if (isUpToDate)
			{
				// This listener is not added to the list. It is told the result at once with the
				// current fileStatus.
				NotifyListener(listener, FileCacheStatus.Success, null);
			}
			else if (!lastRequestSucceeded)
			{
				// If the last request failed, wait before retrying.
				// This avoids repeated refreshes.
				if (TimeUtil.IsUpToDate(DateTime.UtcNow, lastRequestTime, retryAfterSeconds))
				{
					// The listener gets Retrying and is not kept, so the caller must call Refresh
					// again later.
					NotifyListener(listener, FileCacheStatus.Retrying, null);
				}
				else
				{
					// Last request did fail, but we have waited enough to retry the request again.
					RefreshNow(listener);
				}
			}
			else
			{
				RefreshNow(listener);
			}
		}
		
		/// <summary>
		/// Unconditionally request the server to send a fresh file, and load that file.
		/// Is a no-operation if this FileCached is already downloading data.
		/// </summary>
		public void RefreshNow(FileCacheListener listener = null)
		{
			// A listener belongs to only one cached item at a time. Moving it here detaches it
			// from the other item and resets any result it has not delivered yet.
			if (listener != null && listener.cachedItem != this)
			{
				if (listener.cachedItem != null)
				{
					listener.cachedItem.RemoveListener(listener);
				}
				
				listeners.Add(listener);
				listener.cachedItem = this;
				
				listener.Clear();
				
			}
			
			// Only one request per item at a time. Listeners added above get the result of the
			// request already running.
			if (client != null)
			{
				return;
			}

			// Create a Client and perform the request.
			InstantiateClient();
			client.SendRequest(servletPath, method, requestParameters, OnRequestFinished);
			// This time is the reference for retryAfterSeconds after a failed request.
			lastRequestTime = DateTime.UtcNow;
		}

		/// <summary>
		/// Inherited from the IPollable interface, you can call this method whenever you want the
		/// client to check if any results have been returned.
		/// </summary>
		public virtual void Poll()
		{
			if (client != null)
			{
				client.Poll();
			}
		}

		/// <summary>
		/// This removes only the file on disk. The item in memory is left as it is.
		/// </summary>
		public void DeleteFile()
		{
			Paths.DeleteSafely(filepath);
			fileStatus = FileCacheFileStatus.NoFile;
		}
		
		/// <summary>
		/// Subclasses may override to perform an operation after a successful update of the
		/// cached item from the server.
		/// </summary>
		protected virtual void OnUpdatedCached(Item item)
		{
		}

		/// <summary>
		/// Success order: parse first, then save, so a response that fails to parse is never
		/// written to disk. Listeners are told while fileStatus is still Updated, and after that it
		/// drops back to Cached.
		/// </summary>
		void OnRequestFinished(IDictionary<string, object> responseData,
		                                     bool success, ResponseStatus responseStatus)
		{
			// Make sure we're no longer refreshing again after this time.
			client = null;			
			string errorMessage = null;
			
			// Did the call succeed? If so save the output to file.
			if (success)
			{
				try
				{
					// A parse failure goes to the catch below and is reported as Failure with the
					// exception text, not as ConnectionFailed.
					Item parsedItem = CreateItemFromDictionary(responseData, null);

					SaveDictionary(responseData);

					// Determine the new filestatus on the basis of the difference
					// between the old and the new item.
					if (parsedItem == null)
					{
						fileStatus = FileCacheFileStatus.NoFile;
					}
					else if (item != null && parsedItem.Equals(item))
					{
						fileStatus = FileCacheFileStatus.Cached;
					}
					else
					{
						fileStatus = FileCacheFileStatus.Updated;
					}

					item = parsedItem;
					markedOutOfDate = false;
					lastRequestSucceeded = true;

					OnUpdatedCached(parsedItem);
					NotifyListeners(FileCacheStatus.Success, null);
					if (fileStatus == FileCacheFileStatus.Updated)
						fileStatus = FileCacheFileStatus.Cached;
					return;
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					errorMessage = e.ToString();
				}
			}
			else if (responseStatus == ResponseStatus.WWW_ERROR)
			{
				// A WWW error leaves the cached item and lastSaveTime as they were, so the old
				// data can still be used.
				lastRequestSucceeded = false;
				// Connection error more than likely. No need to make more requests for some time.
				NotifyListeners(FileCacheStatus.ConnectionFailed, null);
				return;
			}

			// This path covers server errors and parse or save exceptions. The message comes from
			// "errorMessage", then "error", then a fixed fallback.
			lastRequestSucceeded = false;
			if (errorMessage == null)
				errorMessage = responseData.GetValue<string>("errorMessage", null);
			if (errorMessage == null)
				errorMessage = responseData.GetValue<string>("error", null);
			if (errorMessage == null)
				errorMessage = "Unknown error";

			Debug.LogWarning("Failed to refresh cached file servletPath=" + servletPath
			                 + "\nfilepath=" + filepath + "\nresponseStatus=" + responseStatus
							 + "\nerrorMessage=" + errorMessage);
			NotifyListeners(FileCacheStatus.Failure, errorMessage);
		}

		void SaveDictionary(IDictionary<string, object> requestData)
		{
			// The save time is set before writing, so it stays updated even if the write throws.
			lastSaveTime = DateTime.UtcNow;
			
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["request"] = requestData;
			// Stored as UTC ticks. For example, 638000000000000000 ticks read back as the same UTC
			// DateTime in LoadDictionary.
			data["date"] = lastSaveTime.Ticks;
			data["additional"] = GetAdditionalData();
			
			string dirname = Path.GetDirectoryName(filepath);
			// The save fails if the parent directory is missing, so it is created first. This call
			// does nothing if it already exists.
			Directory.CreateDirectory(dirname);
			
			if (encrypted)
			{
				ZipUtil.SaveJSONEncrypted(data, filepath);
			}
			else
			{
				JSON.SaveToFile(filepath, data);
			}
		}
		
		void LoadDictionary()
		{
			Dictionary<string, object> data;
			if (encrypted)
			{
				data = ZipUtil.LoadJSONEncrypted(filepath);
			}
			else
			{
				data = JSON.LoadFromFile(filepath);
			}
			
			// A missing "request" or "date" throws. TryToLoadFile catches that and deletes the
			// file.
			Dictionary<string, object> requestData = data.GetRequiredValue<Dictionary<string, object>>("request");
			Dictionary<string, object> additionalData = data.GetValue<Dictionary<string, object>>("additional", null);
			
			Item parsedItem = CreateItemFromDictionary(requestData, additionalData);
			
			if (parsedItem == null)
			{
				fileStatus = FileCacheFileStatus.NoFile;
			}
			else
			{
				fileStatus = FileCacheFileStatus.Cached;
			}
			
			long saveTime = data.GetRequiredValue<long>("date");
			DateTime saveDateTime = new DateTime(saveTime);
			this.lastSaveTime = saveDateTime;
			this.item = parsedItem;
		}

		// Loads the cached file once, if no item has been loaded yet.
		void TryToLoadFile()
		{
			// This runs at most once per instance, even if the file is missing or unreadable, so
			// disk is not hit on every Get().
			if (item != null || didTryToLoadFile)
			{
				return;
			}
			
			try
			{
				if (File.Exists(filepath))
				{
					LoadDictionary();
				}
			}
			catch (Exception e)
			{
				Debug.LogError("Failed to load cached file " + filepath);
				Debug.LogException(e);
				Paths.DeleteSafely(filepath);
			}
			
			didTryToLoadFile = true;
		}
		
		/// <summary>
		/// Creates the Item used by this FileCached instance by parsing the response data
		/// from server, or the request section of the cached dictionary.
		/// </summary>
		protected abstract Item CreateItemFromDictionary(IDictionary<string,object> responseData,
		                                                 IDictionary<string, object> additionalData);
		
		/// <summary>
		/// Returns additional data not directly related to the cached JSON from the server. For example
		/// additional configuration data that has been supplied from the client.
		/// </summary>
		protected virtual Dictionary<string, object> GetAdditionalData()
		{
			return null;
		}
		
		private void InstantiateClient()
		{
			// An authenticated client is used whenever a user is logged in, even for items created
			// with authenticated false.
			if (authenticated || TurboNet.instance.IsAuthenticated())
			{
				client = TurboNet.instance.InstantiateAuthenticatedClient();
			}
			else
			{
				client = TurboNet.instance.InstantiateClient();
			}
			client.isTurbonetRequest = this.isTurbonetRequest;
		}

		void NotifyListener(FileCacheListener listener, FileCacheStatus status, string errorMessage)
		{
			if (listener != null)
			{
				listener.RefreshFinished(fileStatus, status, errorMessage);
			}
		}
		
		void NotifyListeners(FileCacheStatus status, string errorMessage)
		{
			// The list is copied and cleared before the callbacks run, so a callback can attach a
			// listener again without changing the loop.
			FileCacheListener[] listeners = this.listeners.ToArray();
			this.listeners.Clear();

			for (int i = 0; i < listeners.Length; i++)
			{
				listeners[i].RefreshFinished(fileStatus, status, errorMessage);
			}
		}
		
		public void RemoveListener(FileCacheListener listener)
		{
			listeners.Remove(listener);
		}
	}
}
