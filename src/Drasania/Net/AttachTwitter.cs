/*
 * Links a Twitter account to the signed-in user. The constructor posts the Twitter id, access
 * token and secret, plus the takeOverAccountLogin flag, to login/attach/twitter. On a successful
 * reply, twitterId and twitterHandle are written into the credentials object before it is
 * reported. Poll forwards to the request handler that carries the request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
    public class AttachTwitter : Pollable
    {
        public TNRequestHandler requestHandler;

        public delegate void FinishedDelegate(TwitterCredentials credentials);
        /// <summary>
        /// Unlike the generic attach provider, failures here carry no credentials, only status and
        /// message.
        /// </summary>
        public delegate void FailedDelegate(ResponseStatus status, string errorMessage);

        public AttachTwitter(string game, string gameVersion, string platform, User user, TwitterCredentials credentials, bool takeOverAccountLogin, FinishedDelegate onFinish, FailedDelegate onFail)
        {
            requestHandler = new TNRequestHandler(game, gameVersion, platform, "0.7", user.userId, user.password);

            IDictionary<string, object> input = new Dictionary<string, object>();
            input["twitterId"] = credentials.twitterId;
            input["accessToken"] = credentials.accessToken;
            input["accessTokenSecret"] = credentials.accessTokenSecret;
            input["takeOverAccountLogin"] = takeOverAccountLogin;

            requestHandler.SendRequest("login/attach/twitter", input, (responseData, success, status) =>
            {
                HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
            });
        }

        static void HandleTNResponse(IDictionary<string, object> responseData, bool success, ResponseStatus status, TwitterCredentials credentials, FinishedDelegate onFinish, FailedDelegate onFail) 
        {
            // A successful status is not enough: if reading twitterId or twitterHandle throws, the
            // exception is logged and reported as INVALID_RESPONSE with its message, and onFinish
            // is not called.
            if (success) {
                try {
                    credentials.twitterId = responseData.GetRequiredValue<string>("twitterId");

                    // If this read throws, twitterId has already been replaced with the server's
                    // value even though onFail is what runs.
                    credentials.twitterHandle = responseData.GetRequiredValue<string>("twitterHandle");

                    Debug.Log("Attached twitterHandle = " + credentials.twitterHandle + " and twitterId = " + credentials.twitterId);

                } catch (Exception e) {
                    Debug.LogException(e);
                    onFail(ResponseStatus.INVALID_RESPONSE, e.Message);
                    return;
                }

                onFinish(credentials);
            } else {
                string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
                Debug.LogWarning("Couldn't attach Twitter user twitterId = " + credentials.twitterId + "\ndue to: " + status + " " + errorMessage);
                onFail(status, errorMessage);
            }
        }

        public void Poll()
        {
            requestHandler.Poll();
        }
    }
}
