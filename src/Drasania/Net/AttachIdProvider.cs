/*
 * Base for linking an outside identity to the user's account. The constructor immediately posts
 * the credentials' playerId and alias to the servlet that the subclass names. It uses a request
 * handler built from the user's id and password, and the reply goes to the finish or fail
 * delegate. Poll just forwards to that handler's Poll.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasania.Net
{
    public abstract class AttachIdProvider<Credentials> : Pollable where Credentials : IdProviderCredentials
    {
        public TNRequestHandler requestHandler;

        public delegate void FinishedDelegate(Credentials credentials);
        /// <summary>
        /// Failures hand the credentials back as well, so one handler can tell which provider
        /// failed.
        /// </summary>
        public delegate void FailedDelegate(Credentials credentials, ResponseStatus status, string errorMessage);

        protected AttachIdProvider(string game, string gameVersion, string platform, string attachServlet,  User user, Credentials credentials, FinishedDelegate onFinish, FailedDelegate onFail)
        {
            requestHandler = new TNRequestHandler(game, gameVersion, platform, "0.7", user.userId, user.password);

            IDictionary<string, object> input = new Dictionary<string, object>();
            input["playerId"] = credentials.playerId;
            input["name"] = credentials.alias;

            requestHandler.SendRequest(attachServlet, input, (responseData, success, status) =>
            {
                HandleTNResponse(responseData, success, status, credentials, onFinish, onFail);
            });
        }

        /// <summary>
        /// On failure the text comes from the response's errorMessage, or a placeholder when that
        /// is absent; on success the credentials reach onFinish unchanged.
        /// </summary>
        static void HandleTNResponse(IDictionary<string, object> responseData, bool success, ResponseStatus status, Credentials credentials, FinishedDelegate onFinish, FailedDelegate onFail) 
        {
            if (success) {
                Debug.Log("Attached " + credentials.providerName + " playerId = " + credentials.playerId);
                onFinish(credentials);
            } else {
                string errorMessage = responseData.GetValue("errorMessage", "MISSING ERROR MESSAGE!");
                Debug.LogWarning("Couldn't attach " + credentials.providerName + " user playerId = " + credentials.playerId + "\ndue to: " + status + " " + errorMessage);
                onFail(credentials, status, errorMessage);
            }
        }

        public void Poll()
        {
            requestHandler.Poll();
        }
    }
}
