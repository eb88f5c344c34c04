/*
 * Holds a player's account fields plus one login credential per credential type, and saves or
 * restores them as a JSON file. Credentials live in a dictionary keyed by type, so adding one
 * replaces any earlier one under the same key. The generic accessors look up that key exactly,
 * while GetAllCredentials also matches subtypes. Save writes the profile fields and a nested
 * "credentials" object with an entry for each known type that is present, and Load rebuilds a User
 * from that layout. MergeIn copies another instance's data into this one when both share a userId.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Drasania.Net
{
	public class User
	{
		public string userId { get; protected set; }
		public string password { get; protected set; }
		public string name { get; set; }
		public string username { get; set; }
		public string gender { get; set; }

		/// <summary>
		/// The constructor keys a credential by its runtime type and AddCredentials by its generic
		/// argument. A credential added through a base type is therefore stored under that base
		/// type, and GetCredentials of the subtype won't find it.
		/// </summary>
		protected IDictionary<Type, Credentials> credentialsDict;
		
		public User() {
			this.credentialsDict = new Dictionary<Type, Credentials>();
		}

		public User(string userId, string password, string username, string name, Credentials credentials) :
			this (userId, password, username, name, null, credentials) {

		}

		/// <summary>
		/// credentials must not be null, since its GetType call builds the dictionary key.
		/// </summary>
		public User(string userId, string password, string username, string name, string gender, Credentials credentials) {
			this.credentialsDict = new Dictionary<Type, Credentials>();
			this.credentialsDict[credentials.GetType()] = credentials;
			this.userId   = userId;
			this.password = password;
			this.name     = name;
			this.username = username;
			this.gender   = gender;
		}

		/// <summary>
		/// Proceeds only when both userIds match; otherwise it logs an error and leaves this user
		/// unchanged. The other user's fields overwrite these even when null. Its credentials
		/// replace ones under the same type key, and credentials only this user has are kept.
		/// </summary>
		public void MergeIn(User user) {
			
			if (userId != user.userId) {
				Debug.LogError(
					"The mergee user's userId (" + user.userId + 
					") is not the same as this user's userId (" + userId + "). Cannot merge.");
				return;
			}

			password = user.password;
			name     = user.name;
			username = user.username;
			gender   = user.gender;
			
			foreach (var kvp in user.credentialsDict) {
				credentialsDict[kvp.Key] = kvp.Value;
			}
		}

		/// <summary>
		/// Returns true only if something was stored under exactly typeof(T) and has now been
		/// removed.
		/// </summary>
		public bool LogOut<T>() where T:class,Credentials {
			return credentialsDict.Remove(typeof(T));
		}

		public bool IsLoggedIn<T>() where T:class,Credentials {
			return credentialsDict.ContainsKey(typeof(T));
		}

		public bool HasAnyCredentials() {
			return this.credentialsDict.Count > 0;
		}

		/// <summary>
		/// Exact-key lookup that returns null when nothing is stored under typeof(T). The cast
		/// holds because every insert path stores a value under its own type or a base of it.
		/// </summary>
		public T GetCredentials<T>() where T:class,Credentials {
			if (this.IsLoggedIn<T>()) {
				return (T)credentialsDict[typeof(T)];
			} else {
				return null;
			}
		}

		/// <summary>
		/// Unlike GetCredentials, this matches every key that is T or derives from T, so asking for
		/// Credentials itself returns all stored credentials.
		/// </summary>
		public IEnumerable<Credentials> GetAllCredentials<T>() where T:class,Credentials {
			return from kvp in credentialsDict
				where typeof(T).IsAssignableFrom(kvp.Key)
				select kvp.Value;
		}
		
		public void AddCredentials<T>(T credential) where T:class,Credentials {
			credentialsDict[typeof(T)] = credential;
		}

		/// <summary>
		/// Key names of the saved JSON. Save and Load must use the same constants, or files written
		/// by one won't be read by the other.
		/// </summary>
		private const string userIdKey   = "userId";
		private const string passwordKey = "password";
		private const string nameKey     = "name";
		private const string usernameKey = "username";
		private const string genderKey   = "gender";

		private const string credentialsKey = "credentials";
		
		private const string facebookKey      = "facebook";
		private const string facebookIdKey    = "facebookId";
		private const string appFacebookIdKey = "appFacebookId";

		private const string twitterKey       = "twitter";
		private const string twitterIdKey     = "twitterId";
		private const string twitterHandleKey = "twitterHandle";

		private const string gameCenterKey      = "gameCenter";
		private const string gameCenterAliasKey = "alias";
		private const string gameCenterIdKey    = "playerId";
		
		private const string googlePlayKey = "googlePlay";

		/// <summary>
		/// Any exception is logged and swallowed, so the caller gets no sign that saving failed.
		/// Example output:
		/// {"userId":…,"credentials":{"twitter":{"twitterId":…,"twitterHandle":…}}}.
		/// </summary>
		public void Save(string filepath) {
			try {
				var dictionary = new Dictionary<string,object>();
				dictionary.Add(userIdKey,   userId);
				dictionary.Add(passwordKey, password);
				dictionary.Add(nameKey,     name);
				dictionary.Add(usernameKey, username);
				dictionary.Add(genderKey,   gender);

				// This local shadows the field of the same name: it is the JSON sub-object, not
				// the stored credentials.
				var credentialsDict = new Dictionary<string,object>();
				dictionary.Add(credentialsKey, credentialsDict);
			
				var facebookCredentials = GetCredentials<FacebookCredentials>();
				if (facebookCredentials != null) {
					var facebookDict = new Dictionary<string,object>();
					credentialsDict.Add(facebookKey, facebookDict);
					facebookDict.Add(facebookIdKey,    facebookCredentials.globalFacebookId);
					facebookDict.Add(appFacebookIdKey, facebookCredentials.appFacebookId);
					facebookDict.Add(nameKey,          facebookCredentials.name);
					facebookDict.Add(genderKey,        facebookCredentials.gender);
				}

				var twitterCredentials = GetCredentials<TwitterCredentials>();
				if (twitterCredentials != null) {
					var twitterDict = new Dictionary<string,object>();
					credentialsDict.Add(twitterKey, twitterDict);
					twitterDict.Add(twitterIdKey,     twitterCredentials.twitterId);
					twitterDict.Add(twitterHandleKey, twitterCredentials.twitterHandle);
				}

				var gameCenterCredentials = GetCredentials<GameCenterCredentials>();
				if (gameCenterCredentials != null) {
					var gameCenterDict = new Dictionary<string,object>();
					credentialsDict.Add(gameCenterKey, gameCenterDict);
					gameCenterDict.Add(gameCenterIdKey,    gameCenterCredentials.playerId);
					gameCenterDict.Add(gameCenterAliasKey, gameCenterCredentials.alias);
				}
				
				var googlePlayCredentials = GetCredentials<GooglePlayCredentials>();
				if (googlePlayCredentials != null) {
					var googlePlayDict = new Dictionary<string,object>();
					credentialsDict.Add(googlePlayKey, googlePlayDict);
					// Google Play entries reuse the playerId and alias key constants, and Load
					// reads them back with the same ones.
					googlePlayDict.Add(gameCenterIdKey,    googlePlayCredentials.playerId);
					googlePlayDict.Add(gameCenterAliasKey, googlePlayCredentials.alias);
				}
				
				// Creates the parent folder first, so a path into a folder that doesn't exist yet
				// can still be written.
				Directory.CreateDirectory(Path.GetDirectoryName(filepath));
				JSON.SaveToFile(filepath, dictionary);
			} catch (Exception e) {
				Debug.LogError("Could not save User: " + e);
			}
		}

		/// <summary>
		/// Returns null when the file doesn't exist, and also when any exception occurs while
		/// reading or parsing; the exception is logged with the path. Only the credential keys that
		/// Save writes are read; other entries under "credentials" are ignored.
		/// </summary>
		public static User Load(string filepath) {
			string json = null;
			try {
				if (!File.Exists(filepath)) {
					return null;
				}
				json = File.ReadAllText(filepath);
				var hash = JSON.DeserializeString(json);
				// Built through the parameterless constructor so credentials can be added one by
				// one to its empty dictionary.
				var user = new User();
				user.userId   = hash.GetRequiredValue<string>(userIdKey);
				user.password = hash.GetRequiredValue<string>(passwordKey);
				user.name     = hash.GetValue<string>(nameKey);
				user.username = hash.GetRequiredValue<string>(usernameKey);
			
				var credentialsDict = hash.GetRequiredValue<Dictionary<string,object>>(credentialsKey);
				if (credentialsDict.ContainsKey(facebookKey)) {
					var facebookDict    = credentialsDict.GetRequiredValue<Dictionary<string,object>>(facebookKey);
					
					// Must exist for backwards compatibility
					var facebookId      = facebookDict.GetValue<string>(facebookIdKey);
					
					// Must exist for new credentials, may not be present for older
					var appFacebookId   = facebookDict.GetValue<string>(appFacebookIdKey);
					
					var name            = facebookDict.GetValue<string>(nameKey, "<facebook name>");
					var gender          = facebookDict.GetValue<string>(genderKey, "unknown");
					
					// Either ID is enough. Example: an entry with only facebookId "X" gets
					// appFacebookId "X" as well, and one with only appFacebookId keeps facebookId
					// null. One with neither throws, so the whole load returns null.
					if (facebookId == null && appFacebookId == null) {
						throw new Exception("Missing facebook ID");
					}
					if (facebookId != null && appFacebookId == null) {
						appFacebookId = facebookId;
					}
					var facebookCredentials = new FacebookCredentials(facebookId, appFacebookId, null, name, gender);
					user.credentialsDict.Add(typeof(FacebookCredentials), facebookCredentials);
				}

				if (credentialsDict.ContainsKey(twitterKey)) {
					var twitterDict     = credentialsDict.GetRequiredValue<Dictionary<string,object>>(twitterKey);
					var twitterId       = twitterDict.GetRequiredValue<string>(twitterIdKey);
					var twitterHandle   = twitterDict.GetRequiredValue<string>(twitterHandleKey);
					// The access token and secret aren't in the file, so restored Twitter
					// credentials carry null for both.
					var twitterCredentials = new TwitterCredentials(
						twitterId   : twitterId, 
						twitterHandle: twitterHandle,

						accessToken: null,
						accessTokenSecret: null
					);
					user.credentialsDict.Add(typeof(TwitterCredentials), twitterCredentials);
				}

				if (credentialsDict.ContainsKey(gameCenterKey)) {
					var gameCenterDict = credentialsDict.GetRequiredValue<Dictionary<string,object>>(gameCenterKey);
					var playerId       = gameCenterDict.GetRequiredValue<string>(gameCenterIdKey);
					var alias          = gameCenterDict.GetRequiredValue<string>(gameCenterAliasKey);
					var gameCenterCredentials = new GameCenterCredentials(
						playerId: playerId,
						alias: alias
					);
					user.credentialsDict.Add(typeof(GameCenterCredentials), gameCenterCredentials);
				}

				if (credentialsDict.ContainsKey(googlePlayKey)) {
					var googlePlayDict = credentialsDict.GetRequiredValue<Dictionary<string,object>>(googlePlayKey);
					var playerId       = googlePlayDict.GetRequiredValue<string>(gameCenterIdKey);
					var alias          = googlePlayDict.GetRequiredValue<string>(gameCenterAliasKey);
					var googlePlayCredentials = new GooglePlayCredentials(
						playerId: playerId,
						alias: alias
					);
					user.credentialsDict.Add(typeof(GooglePlayCredentials), googlePlayCredentials);
				}

				return user;
			} catch (Exception e) {
				Debug.LogError("Could not load User from " + filepath + "\nException: " + e);
				return null;
			}
		}

		public override string ToString() {
			// Example: username "sam" with userId "42" gives "sam (id=42)".
			return username + " (id=" + userId + ")";
		}
	}
}
