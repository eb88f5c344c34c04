/*
 * Defines a jam event record and a file-backed cache that builds one from server responses.
 * CachedJamEvent fetches either the current event or a single event by id, and keeps each in its
 * own cache file. It turns the server's millisecond offsets into absolute start and end dates. The
 * request time is stored with the cached data, so dates rebuilt from the cache stay anchored to
 * the original request.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Drasania.Net
{
    public class JamEvent : CachedItem<JamEvent>
    {
        public string id;
        public bool exists;
        public DateTime? startDate;
        public DateTime? endDate;
        public Dictionary<string, string> texts = new Dictionary<string, string>();
        public Dictionary<string, string> fileUrls = new Dictionary<string, string>();
        public List<string> files = new List<string>();
       
        /// <summary>
        /// Only id, texts, fileUrls and files are compared; exists, startDate and endDate are
        /// ignored.
        /// </summary>
        public override bool Equals(JamEvent other)
        {
            bool idMatch = this.id == other.id;
            bool textsMatch = this.texts.IsContentEqual(other.texts);
            bool urlsMatch = this.fileUrls.IsContentEqual(other.fileUrls);
            bool filesMatch = this.files.IsContentEqual(other.files);

            return idMatch && textsMatch && urlsMatch && filesMatch;
        }
    }

    public class CachedJamEvent : FileCached<JamEvent>
    {
        public int updateCount;
        private DateTime requestTime;

        /// <summary>
        /// This constructor caches the current event in current.msm2 and uses the "getcurrentevent"
        /// request.
        /// </summary>
        public CachedJamEvent(string userCacheDirectory) : base(FileCacheType.JSON, System.IO.Path.Combine(userCacheDirectory, "current.msm2"), true, false, "getcurrentevent")
        {
            // Data goes stale after 600 seconds (10 minutes), and a failed request is retried
            // after 7 seconds.
            staleAfterSeconds = 10 * 60;
            retryAfterSeconds = 7;
        }

        /// <summary>
        /// This constructor caches one event per id, with the id's invalid filename characters
        /// removed, and sends the id as the "eventId" parameter of "getevent".
        /// </summary>
        public CachedJamEvent(string userCacheDirectory, string eventId) : base(FileCacheType.JSON, System.IO.Path.Combine(userCacheDirectory, "event-" + Paths.RemoveInvalidCharacters(eventId) + ".msm2"), true, false, "getevent")
        {
            staleAfterSeconds = 10 * 60;
            retryAfterSeconds = 7;
            requestParameters.Add("eventId", eventId);
        }

        protected override JamEvent CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData)
        {
            if (additionalData == null)
            {
                // Without stored additional data, the current server time (if available) serves as
                // the request time.
                requestTime = TimeUtil.serverTimeIfAvailable;
            }
            else
            {
                // With stored additional data, the saved request time is used, so dates from
                // cached data do not shift by the time spent in the cache.
                requestTime = new DateTime(additionalData.GetRequiredValue<long>("requestTime"));
            }

            // The offsets are in milliseconds from the request time. For example, a request at
            // 12:00:00 with startsInMilli 90000 gives a start of 12:01:30.
            long? startInMs = responseData.GetValue<long>("startsInMilli");
            long? endInMs = responseData.GetValue<long>("endsInMilli");

            var item = new JamEvent
            {
                id = responseData.GetValue("id", (string)null),
                exists = responseData.GetValue("exists", false),
                texts = responseData.GetValue("texts", new Dictionary<string, object>()).ToDictionary(k => k.Key, k => k.Value.ToString()),
                fileUrls = responseData.GetValue("fileUrls", new Dictionary<string, object>()).ToDictionary(k => k.Key, k => k.Value.ToString()),
                files = responseData.GetValue("files", new List<object>()).Cast<string>().ToList(),
                startDate = startInMs.HasValue ? requestTime.AddMilliseconds(startInMs.Value) : (DateTime?)null,
                endDate = endInMs.HasValue ? requestTime.AddMilliseconds(endInMs.Value) : (DateTime?)null,
            };

            return item;
        }

        protected override void OnUpdatedCached(JamEvent e)
        {

        }

        /// <summary>
        /// The request time is saved as ticks, which is the form that CreateItemFromDictionary
        /// reads back.
        /// </summary>
        protected override Dictionary<string, object> GetAdditionalData()
        {
            return new Dictionary<string, object> {
                {"requestTime", requestTime.Ticks}
            };
        }
    }
}
