/*
 * Static wrapper over the Prime31 Play Game Services plugin. Binding wraps sign-in, sign-out and
 * local player lookups. Manager holds one success callback and one failure callback, subscribing
 * to GPGManager's authentication events when a callback is set and unsubscribing when it is
 * replaced or cleared.
 */
using UnityEngine;
using System;

using Prime31;

public static class GameService {
	public static class Binding {
		public static bool isPlayerAuthenticated {
			get {
				return PlayGameServices.isSignedIn();
			}
		}
		
		public static void AuthenticateLocalPlayer() {
			PlayGameServices.authenticate();
		}
		
		public static void AuthenticateLocalPlayerSilently() {
			PlayGameServices.attemptSilentAuthentication();
		}
		
		public static void Logout() {
			PlayGameServices.signOut();
		}
		
		public static string playerIdentifier {
			get {
				var localPlayerInfo = PlayGameServices.getLocalPlayerInfo();
				// Both player getters return null when there is no local player info.
				return localPlayerInfo == null ? null : localPlayerInfo.playerId;
			}
		}
		
		public static string playerAlias {
			get {
				var localPlayerInfo = PlayGameServices.getLocalPlayerInfo();
				return localPlayerInfo == null ? null : localPlayerInfo.name;
			}
		}
	}
	
	public static class Manager {
		private static Action m_playerAuthenticated;
		public static Action playerAuthenticated {
			get {
				return m_playerAuthenticated;
			}
			// The subscribed handler is a single static method that calls whichever callback is
			// current, so it is removed before any reassignment and subscribed at most once at a
			// time.
			set {
				if (m_playerAuthenticated != null) {
					GPGManager.authenticationSucceededEvent -= GooglePlayAuthenticationSucceeded;
				}
				m_playerAuthenticated = value;
				if (value != null) {
					GPGManager.authenticationSucceededEvent += GooglePlayAuthenticationSucceeded;
				}
			}
		}
		
		private static void GooglePlayAuthenticationSucceeded(string userId) {
			m_playerAuthenticated();
		}
		
		private static Action<string> m_playerFailedToAuthenticate;
		public static Action<string> playerFailedToAuthenticate {
			get {
				return m_playerFailedToAuthenticate;
			}
			// Here the callback itself is the subscribed handler, so the old one is removed before
			// the new one is added.
			set {
				if (m_playerFailedToAuthenticate != null) {
					GPGManager.authenticationFailedEvent -= m_playerFailedToAuthenticate;
				}
				m_playerFailedToAuthenticate = value;
				if (value != null) {
					GPGManager.authenticationFailedEvent += value;
				}
			}
		}
		
		private static Action<string> m_selectPlayersUIDisplayed;
		private static Action<string> m_selectPlayersUIFinished;
	}
}
