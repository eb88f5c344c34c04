/*
 * Signs a user back in through Twitter without prompting, driven by an owner that calls Poll
 * repeatedly until IsDone returns true. Login copies the live SDK tokens into the user's Twitter
 * credentials, installs a friend manager and asks Twitter to verify the credentials. A matching
 * account id leads to a server login, and a matching server user id leads to ConnectUser and a
 * one-time avatar repair. Each step keeps its pending request in a field that Poll pumps. Failures
 * either log the user out and end the flow, or schedule a retry that Poll later turns into a fresh
 * verification.
 */
using System;
using System.Collections.Generic;
using Drasania.Utils;
using Drasania.Attributes;

namespace Drasania.Net
{
    public class TwitterAutoLogin : Pollable
    {
        /// <summary>
        /// Delay before a retry after an ordinary failure, in seconds. A rate limit waits
        /// RetryRateLimitExceededSeconds instead, which is 5 * 60 = 300 seconds.
        /// </summary>
        private const float RetrySeconds = 5;
        private const float RetryRateLimitExceededSeconds = 5 * 60;
        /// <summary>
        /// Set once the flow has ended in any way: logged out, failed for good, or finished the
        /// avatar step. IsDone reports it, and nothing here resets it.
        /// </summary>
        private bool done;
        /// <summary>
        /// Retry state written by ScheduleRetry and read by Poll. The flag arms one retry, which is
        /// timed from lastRetryTime using retryDelaySeconds.
        /// </summary>
        private bool retryLogin;
        private DateTime lastRetryTime;
        private float retryDelaySeconds = RetrySeconds;
        private TwitterCredentials credentials;
        /// <summary>
        /// Each of these three fields holds the step in flight, and Poll pumps whichever is
        /// non-null. The callbacks of the first two set them back to null.
        /// </summary>
        [DebugInformation] private TwitterRequestHandler requestHandler;
        [DebugInformation] private TwitterLogin twitterLogin;
        [DebugInformation] private FixAvatarHack fixAvatarHack;

        public void Login(User user, string friendsFile)
        {
            credentials = user.GetCredentials<TwitterCredentials>();

            if (TwitterSDK.IsLoggedIn())
            {
                // The tokens of the live SDK session replace whatever the stored credentials held,
                // so the verification below sends the current session.
                credentials.accessToken = TwitterSDK.oauthToken;
                credentials.accessTokenSecret = TwitterSDK.oauthTokenSecret;

                // Friends saved in friendsFile are reused when Load returns a manager. Otherwise
                // an empty manager for this user is created, so TurboNet always receives one on
                // this path.
                TwitterFriendManager twFriendManager = TwitterFriendManager.Load(friendsFile, user);
                if (twFriendManager == null)
                    twFriendManager = new TwitterFriendManager(user);
                twFriendManager.LogFriends();
                TurboNet.instance.SetTwitterFriendManager(twFriendManager);

                VerifyCredentials();
            }
            else
            {
                // Stored Twitter credentials without a live SDK session end the flow at once: the
                // Twitter login is dropped and done is set without sending any request.
                UnityEngine.Debug.LogWarning("TurboNet user has Twitter credentials but the user is not logged in to Twitter.");
                TurboNet.instance.LogOut<TwitterCredentials>();
                done = true;
            }
        }

        private void VerifyCredentials()
        {
            // A new handler is created for each attempt, so a retry from Poll starts a clean
            // request. Its result arrives in VerifyCredentialsFinished.
            requestHandler = new TwitterRequestHandler();
            requestHandler.SendRequest(HTTPRequestHandler.Method.GET, "account/verify_credentials.json?include_entities=false&skip_status=true", null, VerifyCredentialsFinished);
        }

        private void VerifyCredentialsFinished(bool success, IDictionary<string, object> dictionary, IList<object> list, string error, int? errorCode)
        {
            // Cleared first so that Poll stops pumping the finished handler, whichever branch
            // follows.
            requestHandler = null;

            if (success)
            {
                // Any exception thrown in this block is turned into a failure that is handled
                // below. That includes exceptions from the GetRequiredValue reads and from
                // LoginTwitterOnTurboNet.
                try
                {
                    string twitterId = dictionary.GetRequiredValue<string>("id_str");
                    string twitterHandle = dictionary.GetRequiredValue<string>("screen_name");
                    // followers_count is optional. It defaults to 0, is read as a long and is then
                    // narrowed to int.
                    int userFollowerCount = (int) dictionary.GetValue<long>("followers_count", 0);

                    // A Twitter account id different from the stored one means another account is
                    // signed in to the SDK. The stored login is dropped instead of continuing.
                    if (credentials.twitterId != twitterId)
                    {
                        UnityEngine.Debug.LogWarning("User changed login from twitterId=" + credentials.twitterId + " to twitterId=" + twitterId + " and will now be logged out.");
                        TurboNet.instance.LogOut<TwitterCredentials>();
                        done = true;
                        return;
                    }

                    // A changed handle is only logged, and the login continues.
                    if (credentials.twitterHandle != twitterHandle)
                    {
                        UnityEngine.Debug.Log("User changed Twitter handle from "+credentials.twitterHandle+" to "+twitterHandle+".");
                    }

                    // handle power user logic here
                    if (PowerUserNotification.IsPowerUser(userFollowerCount))
                    {
                        PowerUserNotification powerUserNotification = new PowerUserNotification(twitterId, twitterHandle, userFollowerCount);
                        // The notification is kept on TurboNet only when its didSendEmail flag is
                        // false.
                        if (!powerUserNotification.didSendEmail)
                            TurboNet.instance.powerUserNotification = powerUserNotification;
                    }
                    GamePrefs.numTwitterFollowers = userFollowerCount; 

                    LoginTwitterOnTurboNet();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogWarning("Invalid Twitter response: " + e);
                    success = false;
                }
            }

            // Reached both for a failed request and for a successful response whose handling threw
            // an exception above.
            if (!success)
            {
                // Code 88 is the one treated as rate limiting. It skips HandleTwitterFailure and
                // waits 300 seconds instead of 5 before verifying again.
                if (errorCode == 88)
                {
                    UnityEngine.Debug.LogWarning("Rate limit exceeded in Twitter auto login.\n" + error);
                    ScheduleRetry(RetryRateLimitExceededSeconds, error);
                }
                else
                {
                    // After HandleTwitterFailure the flow checks whether the Twitter login is
                    // still present. If it is, verification is retried in 5 seconds; otherwise the
                    // flow ends.
                    TurboNet.instance.HandleTwitterFailure(error, errorCode);

                    if (TurboNet.instance.IsLoggedIn<TwitterCredentials>())
                    {
                        ScheduleRetry(RetrySeconds, error);
                    }
                    else
                    {
                        UnityEngine.Debug.LogWarning("Twitter auto login failed: " + error);
                        done = true;
                    }
                }
            }
        }

        private void LoginTwitterOnTurboNet()
        {
            // The result arrives in one of the two callbacks below, and both clear twitterLogin.
            // Poll drives the request in the meantime.
            twitterLogin = new TwitterLogin(TurboNet.instance.game, TurboNet.instance.gameVersion, TurboNet.instance.platform, credentials, TurboNetTwitterLoginSuccessful, TurboNetTwitterLoginFailed);
        }

        private void TurboNetTwitterLoginSuccessful(User user)
        {
            TurboNet turboNet = TurboNet.instance;
            twitterLogin = null;
            
            // A TurboNet with no user gives null here, which differs from any non-null returned
            // userId, so that case also logs out. Example: a stored user "a" and a returned user
            // "b" lead to logout and done being set.
            string preAuthUserId = turboNet.user == null ? null : turboNet.user.userId;
            if (preAuthUserId != user.userId)
            {
                UnityEngine.Debug.LogWarning("User changed login from userId=" + preAuthUserId + " to userId=" + user.userId + " and will now be logged out.");
                turboNet.LogOut<TwitterCredentials>();
                done = true;
                return;
            }
            
            // Only a matching user is connected, and only then does the avatar step start.
            turboNet.ConnectUser(user);
            
            AutoLoginFinished();
        }

        private void TurboNetTwitterLoginFailed(ResponseStatus status, string errorMessage)
        {
            TurboNet turboNet = TurboNet.instance;
            twitterLogin = null;

            turboNet.HandleTwitterFailure(status);

            // Same rule as after a failed verification: retry in 5 seconds while the Twitter login
            // remains, otherwise end the flow.
            if (turboNet.IsLoggedIn<TwitterCredentials>())
            {
                ScheduleRetry(RetrySeconds, errorMessage);
            }
            else
            {
                UnityEngine.Debug.LogWarning("Twitter auto login failed: " + errorMessage);
                done = true;
            }         
        }

        private void AutoLoginFinished()
        {
            UnityEngine.Debug.Log("Twitter auto login finished.");
            // done is set only from this callback. When the PlayerPrefs flag is already set, the
            // callback runs inside the constructor, before this assignment completes.
            fixAvatarHack = new FixAvatarHack(delegate
                {
                    done = true;
            });
        }

        /// <summary>
        /// Only arms the retry; Poll performs it. A second call before the retry fires restarts the
        /// wait with the new delay.
        /// </summary>
        private void ScheduleRetry(float seconds, string message = "")
        {
            #pragma warning disable
            UnityEngine.Debug.Log("Twitter auto login failed and will be retried in " + seconds + " seconds.\n" + message);
            #pragma warning restore

            retryLogin = true;
            retryDelaySeconds = seconds;
            lastRetryTime = DateTime.UtcNow;
        }

        public bool IsDone()
        {
            return done;
        }

        public void Poll()
        {
            // The flag is cleared before VerifyCredentials, so one scheduled retry sends a single
            // verification. The retry fires when TimeUtil.IsUpToDate returns false for the stored
            // time and delay.
            if (retryLogin && !TimeUtil.IsUpToDate(DateTime.UtcNow, lastRetryTime, retryDelaySeconds))
            {
                retryLogin = false;
                VerifyCredentials();
            }

            if (requestHandler != null)
                requestHandler.Poll();
            if (twitterLogin != null)
                twitterLogin.Poll();
            if (fixAvatarHack != null)
                fixAvatarHack.Poll();
        }

        /// <summary>
        /// Replaces a stored avatar that is exactly 48x48 pixels by uploading the current Twitter
        /// avatar, and is skipped once its PlayerPrefs flag is 1. The flag is set only after a
        /// successful upload. A failed upload, or an avatar of any other size or with no texture,
        /// ends the step without setting the flag, so the check runs again at the next auto login.
        /// </summary>
        private class FixAvatarHack : Pollable
        {
            private AvatarManager avatarManager;

            private const string playerPrefsKey = "twitter_avatar_reuploaded";
         
            public FixAvatarHack(Action onDone)
            {
                if (UnityEngine.PlayerPrefs.GetInt(playerPrefsKey, 0) == 0)
                {
                    TryFixTwitterAvatar(onDone);
                }
                else
                {
                    onDone();    
                }
            }

            /// <summary>
            /// Pumps the avatar manager, whose callbacks carry the fetch and upload steps.
            /// </summary>
            public void Poll()
            {
                if (avatarManager != null)
                    avatarManager.Poll();
            }
            
            private void TryFixTwitterAvatar(Action onDone)
            {
                PublicProfile profile = PublicProfile.GetMe();
                
                avatarManager = new AvatarManager();
                avatarManager.GetAvatar(profile, delegate(Avatar currentAvatar)
                    {
                        if (currentAvatar.texture != null && currentAvatar.texture.width == 48 && currentAvatar.texture.height == 48)
                        {
                            avatarManager.GetTwitterAvatar(profile.twitterId, delegate(Avatar twitterAvatar)
                                {
                                    // Both upload outcomes call onDone, so the outer flow finishes
                                    // even when the upload fails.
                                    avatarManager.UploadAvatar(twitterAvatar.texture, delegate
                                        {
                                            UnityEngine.PlayerPrefs.SetInt(playerPrefsKey, 1);
                                            UnityEngine.PlayerPrefs.Save();
                                            onDone();
                                        }, delegate
                                        {
                                            onDone();
                                        });
                                });
                        }
                        else
                        {
                            onDone();
                        }
                    });
            }
        }
    }
}
