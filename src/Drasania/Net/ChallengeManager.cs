/*
 * Wraps the game's player-versus-player server calls. Each public method packs its arguments into
 * a string-keyed dictionary, sends it to a named endpoint and turns the reply into either a typed
 * object or a failure callback. Every method except GetLevels sends through the one authenticated
 * client made in the constructor, and Poll forwards to that client. Replies are handled the same
 * way throughout: on success the reply dictionary is mapped, usually inside a try so that a
 * mapping exception is logged and reported through onFail; on failure the server's errorMessage is
 * read, with a fixed fallback text. UpdateChallenge is the one two-step call, following up with a
 * blob upload to an address the server returns.
 */
using System;
using System.Collections.Generic;

using Drasania.Net.OM;
using UnityEngine;

namespace Drasania.Net
{
	/// <summary>
	/// Implements Pollable so an owner can drive the shared client through Poll.
	/// </summary>
	public class ChallengeManager : Pollable
	{
		/// <summary>
		/// Created once in the constructor; every request method except GetLevels sends through it,
		/// and Poll forwards to it.
		/// </summary>
		private AuthenticatedClient client;
		
		/// <summary>
		/// Target type that GetLevels maps the whole reply dictionary onto.
		/// </summary>
		public class GetLevelsResponse
		{
			public List<ChallengeLevel> levels;
		}

		/// <summary>
		/// Filled by ClaimReward, which maps the whole reply dictionary onto it.
		/// </summary>
		public class Reward
		{
			public long playerScore;
			public long playerSecondaryScore;
			public long opponentScore;
			public long opponentSecondaryScore;
			public bool won;
		}

		/// <summary>
		/// Obtains the authenticated client from the shared TurboNet instance; the request methods
		/// and Poll all use it afterwards.
		/// </summary>
		public ChallengeManager(string game, string platform, string version, User user)
		{
			this.client = TurboNet.instance.InstantiateAuthenticatedClient();
		}

		public Pollable GetLevels(Action<GetLevelsResponse> onSuccess, Action<ResponseStatus> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			// A separate client rather than the field, so Poll on this manager does not drive this
			// request.
			AuthenticatedClient client = TurboNet.instance.InstantiateAuthenticatedClient();
			client.SendRequest("pvp/getlevels", data, (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					GetLevelsResponse response;
					try
					{
						// A mapping exception is logged and reported with the transport status, so
						// onSuccess only ever receives a mapped response.
						response = ObjectMapper.MapFromDictionary<GetLevelsResponse>(responseData);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						onFail(status);
						return;
					}

					onSuccess(response);
				}
				else
				{
					onFail(status);
				}
			});
			// Handed back so the caller can poll this separate client.
			return client;
		}

		public void GetChallengeUserSettings(Action<ChallengeUserSettings> onSuccess, Action<ResponseStatus, string> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();

			this.client.SendRequest("pvp/getchallengeusersettings", data, (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
			{
				// Read before the success check, so the same text serves both the mapping-failure
				// path and the server-failure path.
				string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");

				if (success)
				{
					ChallengeUserSettings response;
					try
					{
						response = ObjectMapper.MapFromDictionary<ChallengeUserSettings>(responseData);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						onFail(status, errorMessage);
						return;
					}

					onSuccess(response);
				}
				else
				{
					onFail(status, errorMessage);
				}
			});
		}

		public void SetChallengeUserSettings(ChallengeUserSettings settings, Action onSuccess, Action<ResponseStatus, string> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			// Only the taunt flag is placed in the request; no other field of settings is sent.
			data["isTauntEnabled"] = settings.isTauntEnabled;

			this.client.SendRequest("pvp/setchallengeusersettings", data, (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					onSuccess();
				}
				else
				{
					string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail(status, errorMessage);
				}
			});
		}

		public void GetChallengesWithOpponent(Challenge.User opponent, string cursor, long pageSize, Action<ChallengePage> onSuccess, Action<ResponseStatus, string> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["opponentId"] = opponent.userId;
			// The cursor goes in as given, null included.
			data["cursor"] = cursor;
			data["pageSize"] = pageSize;

			this.client.SendRequest("pvp/getchallengesforopponent", data, (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					ChallengePage response;
					try
					{
						response = ObjectMapper.MapFromDictionary<ChallengePage>(responseData);
					}
					catch (Exception e)
					{
						// Unlike most mapping failures in this class, this one is not logged; only
						// the exception message reaches onFail.
						onFail(status, e.Message);
						return;
					}

					onSuccess(response);
				}
				else
				{
					string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail(status, errorMessage);
				}
			});
		}

		public void GetChallenges(Challenge.Status challengeStatus, string cursor, long pageSize, Action<ChallengePage> onSuccess, Action<ResponseStatus, string> onFail)
		{
			// The enum member's name is sent as text; for example, Challenge.Status.Active is sent
			// as "Active".
			string challengeStatusStr = challengeStatus.ToString();

			Dictionary<string, object> data = new Dictionary<string, object>();
			data["status"] = challengeStatusStr;
			data["cursor"] = cursor;
			data["pageSize"] = pageSize;

			this.client.SendRequest(
				"pvp/getchallenges",
				data,
				(IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
				{
					if (success)
					{
						ChallengePage challengeCursor;
						try
						{
							challengeCursor = ObjectMapper.MapFromDictionary<ChallengePage>(responseData);
						}
						catch (Exception e)
						{
							Debug.LogException(e);
							onFail(status, e.Message);
							return;
						}

						onSuccess(challengeCursor);
					}
					else
					{
						string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
						onFail(status, errorMessage);
					}
				});
		}


		public void GetChallengeResults(string challengeId, Action<ChallengeResults> onSuccess, Action<ResponseStatus, string> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["challengeId"] = challengeId;

			this.client.SendRequest("pvp/getchallengeresults", data, (IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					ChallengeResults challengeResults;
					try
					{
						challengeResults = ObjectMapper.MapFromDictionary<ChallengeResults>(responseData);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						onFail(status, e.Message);
						return;
					}

					onSuccess(challengeResults);
				}
				else
				{
					string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail(status, errorMessage);
				}
			});
		}

		public void CreateChallenge(Challenge.User opponent, string level, float timeStart, Action<Challenge> onSuccess, Action<ResponseStatus, string> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["opponent"] = opponent.userId;
			data["level"] = level;
			data["timeStart"] = timeStart;

			this.client.SendRequest("pvp/createchallenge", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					Challenge challenge = null;

					try
					{
						// Any exception from these reads or from the Challenge constructor is
						// logged and passed to onFail as the full exception text, not just the
						// message.
						string challengeId = response.GetRequiredValue<string>("challengeId");
						string boardId = response.GetRequiredValue<string>("boardId");

						// Built locally rather than mapped from the reply. It combines the two
						// returned ids with the caller's opponent, level and timeStart, and sets
						// Active status; the remaining constructor arguments are fixed here.
						challenge = new Challenge(challengeId, null, boardId, null, opponent, Challenge.Status.Active, timeStart, 0, 0, 0, level, true);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						string reason = e.ToString();
						onFail(status, reason);
						return;
					}

					onSuccess(challenge);
				}
				else
				{
					string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail(status, errorMessage);
				}
			});
		}

		public void ContinueChallenge(Challenge previousChallenge, string level, float timeStart, Action<Challenge> onSuccess, Action<ResponseStatus, string> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["previousChallengeId"] = previousChallenge.challengeId;
			data["level"] = level;
			data["timeStart"] = timeStart;

			this.client.SendRequest("pvp/continuechallenge", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					Challenge challenge = null;

					try
					{
						string challengeId = response.GetRequiredValue<string>("challengeId");
						// The returned challenge is mapped from the nested challenge dictionary in
						// the reply, not built locally as in CreateChallenge.
						challenge = ObjectMapper.MapFromDictionary<Challenge>(response.GetRequiredValue<IDictionary<string, object>>("challenge"));
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						string reason = e.ToString();
						onFail(status, reason);
						return;
					}

					onSuccess(challenge);
					// Returning here stops the failure code below, which has no else, from running
					// as well.
					return;
				}

				string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
				onFail(status, errorMessage);
			});
		}

		public void FinishChallenge(string challengeId, string tauntMessage, int pairingNumber, int secondaryPairingNumber, Action<FinishChallengeResult> onSuccess, Action<ResponseStatus, string, bool> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["challengeId"] = challengeId;
			// For a null or empty message the taunt key is left out entirely rather than sent
			// empty.
			if(!String.IsNullOrEmpty(tauntMessage))
			{
				data["taunt"] = tauntMessage;
			}

			data["pairingNumber"] = pairingNumber;
			data["secondaryPairingNumber"] = secondaryPairingNumber;

			this.client.SendRequest(
				"pvp/finishchallenge",
				data,
				(IDictionary<string, object> response, bool success, ResponseStatus status) =>
				{
					if (success)
					{
						// With no onSuccess the reply is not mapped at all. Mapping here sits
						// outside any try, so a mapping exception is not turned into onFail.
						if (onSuccess != null)
						{
							FinishChallengeResult result = ObjectMapper.MapFromDictionary<FinishChallengeResult>(response);
							onSuccess(result);
						}
					}
					else
					{
						// Tells the caller whether the server reported the challenge as deleted;
						// this is false when the key is absent.
						bool deleted = response.GetValue("deleted", false);
						string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
						onFail(status, errorMessage, deleted);
					}
				}
			);
		}

		/// <summary>
		/// Both callbacks are optional on success; onFail is called on a server failure with the
		/// status and the error text.
		/// </summary>
		public void DeclineChallenge(string challengeId, Action onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["challengeId"] = challengeId;

			this.client.SendRequest("pvp/declinechallenge", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					if (onSuccess != null)
					{
						onSuccess();
					}
				}
				else
				{
					onFail(status, response.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
				}
			});
		}

		/// <summary>
		/// Failures carry no status. A mapping error passes the exception text with false, and a
		/// server error passes errorMessage with the missingReward flag.
		/// </summary>
		public void ClaimReward(string rewardId, Action<Reward> onSuccess, Action<string, bool> onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["rewardId"] = rewardId;

			this.client.SendRequest("pvp/claimreward", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					Reward reward = null;

					try
					{
						reward = ObjectMapper.MapFromDictionary<Reward>(response);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						onFail(e.ToString(), false);
						return;
					}

					// If mapping returns null, neither callback is called.
					if(reward != null)
					{
						onSuccess(reward);
					}
				}
				else
				{
					string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					// False when the reply has no missingReward key.
					bool missingReward = response.GetValue("missingReward", false);
					onFail(errorMessage, missingReward);
				}
			});
		}

		public class Progression
		{
			public string userId;
			public long level;
			public double levelProgress;
		}

		public void GetProgressions(Action<List<Progression>> onSuccess, Action<string> onFail, params string[] userIds)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			// The params array is sent as is; calling with no ids sends an empty array.
			data["userIds"] = userIds;

			this.client.SendRequest("getprogressions", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					try
					{
						// progressions maps each user id to a dictionary holding level and
						// levelProgress. For example, key u1 with level 3 and levelProgress 0.5
						// becomes a Progression with userId u1, level 3 and levelProgress 0.5.
						Dictionary<string, object> progressionsDictionary = response.GetRequiredValue<Dictionary<string, object>>("progressions");
						List<Progression> progressions = new List<Progression>();

						foreach (KeyValuePair<string, object> progressionKV in progressionsDictionary)
						{
							Dictionary<string, object> progressionRaw = progressionKV.Value as Dictionary<string, object>;
							Progression progression = new Progression();
							progression.userId = progressionKV.Key;
							progression.level = progressionRaw.GetRequiredValue<long>("level");
							progression.levelProgress = progressionRaw.GetRequiredValue<double>("levelProgress");
							progressions.Add(progression);
						}

						// onSuccess runs inside the try, so an exception thrown by the callback
						// itself is also logged and then reported through onFail.
						onSuccess(progressions);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						onFail(e.ToString());
						return;
					}
				}
				else
				{
					string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail(errorMessage);
				}
			});
		}

		/// <summary>
		/// score is nullable so that it can be left out of the request; secondaryScore and both
		/// times are always sent.
		/// </summary>
		public void UpdateChallenge(string challengeId, long? score, long secondaryScore, byte[] blobData, float timeUsed, float timeAdded, Action onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["challengeId"] = challengeId;
			input["secondaryScore"] = secondaryScore;
			input["timeUsed"] = timeUsed;
			input["timeAdded"] = timeAdded;
			// The score key is omitted entirely when no value is given, rather than sent as zero.
			if(score.HasValue)
				input["score"] = score.Value;
			// An empty blob adds the blobless flag to the first request; the blob bytes themselves
			// travel only in the second request.
			if (blobData.Length == 0)
			{
				input["blobless"] = true;
			}

			this.client.SendRequest(
				"pvp/updatechallenge",
				input,
				(IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
				{
					// onFail is optional in this method, and every call to it is checked for null.
					if (!success)
					{
						if (onFail != null)
						{
							onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
						}
						return;
					}

					try
					{
						// An absent or empty uploadUrl ends the update after one request and
						// counts as success.
						string uploadUrl = responseData.GetValue<string>("uploadUrl", null);
						if (string.IsNullOrEmpty(uploadUrl))
						{
							if (onSuccess != null)
								onSuccess();
							return;
						}

						// The same input dictionary, now also carrying uploaded set to true, is
						// sent again to the returned upload address.
						input["uploaded"] = true;
						// The extra two arguments attach blobData under the name blob; this second
						// reply decides which callback runs.
						client.SendRequest(
							uploadUrl,
							input,
							(IDictionary<string, object> responseData2, bool success2, ResponseStatus status2) =>
							{
								if (!success2)
								{
									if (onFail != null)
									{
										onFail(status2, responseData2.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
									}
									return;
								}

								if (onSuccess != null)
								{
									onSuccess();
								}
							},
							"blob",
							blobData
						);
					}
					catch
					{
						// Any exception while starting the upload is reported with the first
						// reply's status and errorMessage.
						if (onFail != null)
						{
							onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
						}
					}
				}
			);
		}

		/// <summary>
		/// Sends only the challenge id and the two clock values, with no score and no blob.
		/// </summary>
		public void UpdateChallengeTime(string challengeId, float timeUsed, float timeAdded, Action onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> input = new Dictionary<string, object>();
			input["challengeId"] = challengeId;
			input["timeUsed"] = timeUsed;
			input["timeAdded"] = timeAdded;

			this.client.SendRequest(
				"pvp/updatechallengetime",
				input,
				(IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
				{
					if (success)
					{
						onSuccess();
					}
					else
					{
						// Only onFail is checked for null in this method.
						if (onFail != null)
						{
							onFail(status, responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!"));
						}
					}
				}
			);
		}

		/// <summary>
		/// Both callbacks are optional; a missing callback is skipped.
		/// </summary>
		public void DeleteChallenge(string challengeId, Action onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["challengeId"] = challengeId;

			this.client.SendRequest("pvp/deletechallenge", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					if (onSuccess != null)
					{
						onSuccess();
					}
				}
				else
				{
					string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					if(onFail != null)
					{
						onFail(status, errorMessage);
					}
				}
			});
		}

		/// <summary>
		/// Same optional-callback handling as DeleteChallenge, sent to a different endpoint.
		/// </summary>
		public void PokeChallenge(string challengeId, Action onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["challengeId"] = challengeId;

			this.client.SendRequest("pvp/pokechallenge", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					if (onSuccess != null)
					{
						onSuccess();
					}
				}
				else
				{
					string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					if(onFail != null)
					{
						onFail(status, errorMessage);
					}
				}
			});
		}

		public void CreateRandomChallenge(string level, float timeStart, Action<Challenge> onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["level"] = level;
			data["timeStart"] = timeStart;

			this.client.SendRequest("pvp/createrandomchallenge", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					Challenge challenge = null;

					try
					{
						string challengeId = response.GetRequiredValue<string>("challengeId");
						string boardId = response.GetRequiredValue<string>("boardId");

						// Built the same way as in CreateChallenge, but with a null opponent
						// because the caller names none.
						challenge = new Challenge(challengeId, null, boardId, null, null, Challenge.Status.Active, timeStart, 0, 0, 0, level, true);
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						string reason = e.ToString();
						onFail(status, reason);
						return;
					}

					onSuccess(challenge);
				}
				else
				{
					string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					// onFail is checked only on the server-failure path; the mapping-failure path
					// above calls it directly.
					if (onFail != null)
					{
						onFail(status, errorMessage);
					}
				}
			});
		}
		
		public void FindRandomChallenge(long level, int pairingNumber, int secondaryPairingNumber, float timeStart, Action<Challenge, bool> onSuccess, Client.RequestFailedDelegate onFail)
		{
			// Both flags are sent as false on every call from this method.
			bool isDebug = false;
			bool isBeta = false;
			Dictionary<string, object> data = new Dictionary<string, object>();
			data["isDebug"] = isDebug;
			data["isBeta"] = isBeta;
			data["level"] = level;
			data["pairingNumber"] = pairingNumber;
			data["secondaryPairingNumber"] = secondaryPairingNumber;
			data["timeStart"] = timeStart;
			
			this.client.SendRequest("pvp/findrandomchallenge", data, (IDictionary<string, object> response, bool success, ResponseStatus status) =>
			{
				if (success)
				{
					Challenge challenge = null;
					bool tryAgain = false;
					
					try
					{
						// challenge may be absent from the reply but tryAgain must be present. A
						// reply without a challenge yields onSuccess(null, tryAgain), leaving it
						// to the caller to act on tryAgain.
						IDictionary<string, object> challengeDict = response.GetValue<IDictionary<string, object>>("challenge", null);
                        tryAgain = response.GetRequiredValue<bool>("tryAgain");

						if(challengeDict != null)
						{
							challenge = ObjectMapper.MapFromDictionary<Challenge>(challengeDict);
						}
					}
					catch (Exception e)
					{
						Debug.LogException(e);
						// Only the exception message is passed on, not the full exception text
						// used by the other create calls.
						onFail(status, e.Message);
						return;
					}
					
					onSuccess(challenge, tryAgain);
				}
				else
				{
					string errorMessage = response.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
					onFail(status, errorMessage);
				}
			});
		}

		/// <summary>
		/// Target type for GetBadges, mapped from the whole reply dictionary.
		/// </summary>
		public class Badges
		{
			public long numberOfInvites;
			public long numberOfReciprocations;
		}

		public void GetBadges(Action<Badges> onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();
			
			client.SendRequest(
				"pvp/getbadges",
				data,
				(IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
				{
					if (success)
					{
						Badges badges = null;

						try
						{
							badges = ObjectMapper.MapFromDictionary<Badges>(responseData);
						}
						catch (Exception e)
						{
							Debug.LogException(e);
							onFail(status, e.ToString());
							return;
						}

						// If mapping returns null, neither callback is called.
						if (badges != null)
						{
							onSuccess(badges);
						}
					}
					else
					{
						string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
						if (onFail != null)
						{
							onFail(status, errorMessage);
						}
					}
				}
			);
		}

		/// <summary>
		/// Sends an empty request; both callbacks are optional.
		/// </summary>
		public void ClearBadges(Action onSuccess, Client.RequestFailedDelegate onFail)
		{
			Dictionary<string, object> data = new Dictionary<string, object>();

			client.SendRequest(
				"pvp/clearbadges",
				data,
				(IDictionary<string, object> responseData, bool success, ResponseStatus status) =>
				{
					if (success)
					{
						if (onSuccess != null)
						{
							onSuccess();
						}
					}
					else
					{
						string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
						if (onFail != null)
						{
							onFail(status, errorMessage);
						}
					}
				}
			);
		}

        /// <summary>
        /// Advances only the shared client; a client returned by GetLevels has to be polled through
        /// the object it returns.
        /// </summary>
        public void Poll()
        {
            this.client.Poll();
        }
    }
}
