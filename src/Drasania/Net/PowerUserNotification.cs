/*
 * Sends a one-time server request reporting a user's handle and follower count, and remembers per
 * user id on disk whether it succeeded. The constructor reads the saved flag and sends at once if
 * the flag is missing or false. A failed send is retried from Poll after 20 seconds, and a success
 * clears the client and writes the flag. Poll must be called regularly to pump the client and
 * drive retries.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace Drasania.Net {
    using TNRequestResponse = IDictionary<string, object>;

    public class PowerUserNotification : Pollable {
        string twitterId;
        string twitterHandle;
        int numFollowers;

        string filepath;

        public PowerUserNotification(string twitterId, string twitterHandle, int numFollowers) {
            this.twitterId = twitterId;
            this.twitterHandle = twitterHandle;
            this.numFollowers = numFollowers;

            // Each id gets its own flag file, with invalid file-name characters removed.
            filepath = Paths.Combine(Paths.DocumentsPath, "twitter_power_user_" + Paths.RemoveInvalidCharacters(twitterId) + ".json");

            this.didSendEmail = false;

            if (File.Exists(filepath)) {
                try {
                    var dict = JSON.LoadFromFile(filepath);
                    this.didSendEmail = dict.GetRequiredValue<bool>("did_send_email");
                } catch (Exception e) {
                    // On a read error the flag stays false, so the request is sent again.
                    Debug.LogException(e);
                }
            }

            if (!this.didSendEmail) {
                SendEmail();
            }
        }

        public bool didSendEmail { get; private set; }

        /// <summary>
        /// Inclusive threshold: 2500 followers qualifies, 2499 does not.
        /// </summary>
        public static bool IsPowerUser(int numFollowers) {
            return numFollowers >= 2500;
        }

        private void SendEmail() {
            // Clearing the flag first stops Poll from firing another send until this one fails.
            requestFailed = false;

            var request = new Dictionary<string, object>();
            request["twitterId"] = twitterId;
            request["twitterHandle"] = twitterHandle;
            request["numFollowers"] = numFollowers;
            client = client ?? TurboNet.instance.InstantiateClient();
            client.SendRequest("poweruserconnected", request, (responseData, success, status) => {
                if (success) {
                    client = null;
                    this.SendEmailSuccess();
                } else {
                    requestFailed = true;
                    requestFailedTime = Time.realtimeSinceStartup;
                }
            });
        }

        private void SendEmailSuccess() {
            didSendEmail = true;

            try {
                var dict = new Dictionary<string, object>();
                dict["did_send_email"] = true;
                JSON.SaveToFile(filepath, dict);
            } catch (Exception e) {
                Debug.LogException(e);
            }
        }

        bool requestFailed;
        float requestFailedTime;
        const float RetrySeconds = 20f;

        Client client;
        
        public void Poll() {
            if (client != null) {
                client.Poll();
            }

            // Example: a failure at 100 s retries on the first Poll after 120 s.
            if (requestFailed && Time.realtimeSinceStartup > requestFailedTime + RetrySeconds) {
                SendEmail();
            }
        }
    }
}
