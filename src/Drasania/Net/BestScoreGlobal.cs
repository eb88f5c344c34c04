/*
 * Holds one user's best score on a board, built from a server dictionary, and offers two static
 * queries. The one-board query uses getbestscoreglobal, where the whole response is the score
 * record. The multi-board query uses getbestscores, where each element of the bestScores list
 * becomes one record. Both callbacks are optional and skipped when null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Drasania.Net
{
    public class BestScoreGlobal
    {
        public string facebookId { get; private set; }
        public string twitterId { get; private set; }
        public string twitterHandle { get; private set; }
        public string userId { get; private set; }
        public string opponentId { get; private set; }
        public string name { get; private set; }
        public string username { get; private set; }
        public string firstName { get; private set; }
        public string lastName { get; private set; }
        public string board { get; private set; }
        public long score { get; private set; }
        public long? secondaryScore { get; private set; }

        /// <summary>
        /// userId and board are read with GetRequiredValue. Every other field is read with a
        /// default: strings fall back to null, score to 0 and secondaryScore to null. As a result,
        /// a score of 0 can mean either no value or a real zero.
        /// </summary>
        public BestScoreGlobal(IDictionary<string, object> highscore)
        {
            facebookId = highscore.GetValue("facebookId", (string)null);
            twitterId = highscore.GetValue("twitterId", (string)null);
            twitterHandle = highscore.GetValue("twitterHandle", (string)null);
            userId = highscore.GetRequiredValue<string>("userId");
            opponentId = highscore.GetValue("opponentId", (string)null);
            name = highscore.GetValue("name", (string)null);
            username = highscore.GetValue("username", (string)null);
            firstName = highscore.GetValue("firstName", (string)null);
            lastName = highscore.GetValue("lastName", (string)null);
            board = highscore.GetRequiredValue<string>("board");
            score = highscore.GetValue<long>("score", 0L);
            // default(long?) is null, which keeps a missing secondaryScore apart from a zero one.
            secondaryScore = highscore.GetValue("secondaryScore", default(long?));
        }


        /// <summary>
        /// Gets your global best score in a leaderboard.
        /// </summary>
        /// <param name="client">Authenticated client</param>
        /// <param name="boardId">Leaderboard id</param>
        /// <param name="onSuccess">Callback: Best score global returned successfully.</param>
        /// <param name="onFailed">Callback: Failed to retrieve best score global.</param>
        public static void GetBestScoreGlobal(Client client, string  boardId, Action<BestScoreGlobal> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            var input = new Dictionary<string, object>();
            input["boardId"] = boardId;

            client.SendRequest("getbestscoreglobal", input, (responseData, success, status) =>
                {
                    if (!success)
                    {
                        if (onFailed != null)
                            onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
                    }
                    else
                    {
                        // The response dictionary itself is the record rather than a nested key,
                        // so the reply must carry userId and board at its top level.
                        var bsg = new BestScoreGlobal(responseData);
                        if (onSuccess != null)
                            onSuccess(bsg);
                    }
                });
        }

        /// <summary>
        /// Retrieve your best scores in multiple leaderboards.
        /// </summary>
        /// <param name="client">Authenticated client.</param>
        /// <param name="boardIds">board ids of the leaderboards</param>
        /// <param name="onSuccess">Callback: Your best scores were returned successfully.</param>
        /// <param name="onFailed">Callback: Failed to retrieve your best scores.</param>
        public static void GetBestScores(Client client, string[] boardIds, Action<List<BestScoreGlobal>> onSuccess, Action<ResponseStatus, string> onFailed)
        {
            var input = new Dictionary<string, object>();
            input["boardIds"] = boardIds;
			
			client.SendRequest("getbestscores", input, (responseData, success, status) =>
			{
				if (!success) {
					if (onFailed != null)
						onFailed(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
				} else {
                    List<BestScoreGlobal> bestScores = new List<BestScoreGlobal>();
                    // bestScores is read with GetRequiredValue. Records are built in the server's
                    // order, so the result list follows the response, not necessarily the order of
                    // boardIds.
                    IList scores = responseData.GetRequiredValue<IList>("bestScores");
                    for (int i = 0; i < scores.Count; i++)
                    {
                        var highscore = scores[i] as IDictionary<string, object>;

                        // Each element goes through the same constructor as the single-board
                        // query, so every element needs its own userId and board.
                        var bsg = new BestScoreGlobal(highscore);
                        bestScores.Add(bsg);
                    }
                    if (onSuccess != null)
                        onSuccess(bestScores);
                }
            });
        }
    }
}
