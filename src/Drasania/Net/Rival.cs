/*
 * Requests a user's rivals from the server and turns each returned record into a Rival, keeping
 * the latest successful list in a shared static cache. The overloads fill in defaults until they
 * reach the one that sends boardId and limit. Results arrive through onSuccess. The method itself
 * returns whatever the cache holds when it returns, and the cache starts as an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Drasania.Net.OM;
namespace Drasania.Net {
    using TNRequestResponse = IDictionary<string, object>;

    public class Rival {
        public Rival() { }

        /// <summary>
        /// Shared by all callers, and replaced rather than merged on each successful response.
        /// </summary>
        private static List<Rival> cachedRivals = new List<Rival>();

        public string userId { get; private set; }
        public long rivalryPoints { get; private set; }
        public string firstName { get; private set; }
        public string lastName { get; private set; }
        public string name { get; private set; }
        public string facebookId { get; private set; }
        public string twitterId { get; private set; }
        public string twitterHandle { get; private set; }

        public static IList<Rival> GetRivals(AuthenticatedClient client, Action<IList<Rival>> onSuccess) {
            return GetRivals(client, onSuccess, null);
        }

        public static IList<Rival> GetRivals(AuthenticatedClient client, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed) {
            // With no board given, boardId is sent as null.
            return GetRivals(client, null, onSuccess, onFailed);
        }

        public static IList<Rival> GetRivals(AuthenticatedClient client, string boardId, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed) {
            // The limit defaults to 5 rivals.
            return GetRivals(client, boardId, 5, onSuccess, onFailed);
        }

        public static IList<Rival> GetRivals(AuthenticatedClient client, string boardId, int limit, Action<IList<Rival>> onSuccess, Action<ResponseStatus, string> onFailed) {
            var request = new Dictionary<string, object>();
            request["boardId"] = boardId;
            request["limit"] = limit;

            client.SendRequest("getrivals",
                request,
                (responseData, success, status) => {
                    if (!success) {
                        // Failure is reported only if onFailed was given, with a placeholder text
                        // when the response has no errorMessage.
                        if (onFailed != null) {
                            onFailed(status, responseData.GetValue<string>("errorMessage", "MISSING ERROR MESSAGE!"));
                        }
                    } else {
                        // A missing rivals key yields an empty list, so a successful response with
                        // no rivals still calls onSuccess with zero items.
                        var rivals = responseData.GetValue<IList<object>>("rivals", new List<object>());
                        var results = new List<Rival>(rivals.Count);

                        // Each element must be a dictionary, or the foreach cast throws
                        // InvalidCastException; missing keys fall back to null or 0.
                        foreach (IDictionary<string, object> result in rivals) {
                            var rival = new Rival() {
                                userId = result.GetValue("userId", (string)null),
                                rivalryPoints = result.GetValue("rivalryPoints", 0L),
                                firstName = result.GetValue("firstName", (string)null),
                                lastName = result.GetValue("lastName", (string)null),
                                name = result.GetValue("name", (string)null),
                                facebookId = result.GetValue("facebookId", (string)null),
                                twitterId = result.GetValue("twitterId", (string)null),
                                twitterHandle = result.GetValue("twitterHandle", (string)null),
                            };
                            results.Add(rival);
                        }
                        cachedRivals = results;
                        onSuccess(results);
                    }
                });

            // This is the cache at return time, not the response to this call.
            return cachedRivals;
        }
    }
}
