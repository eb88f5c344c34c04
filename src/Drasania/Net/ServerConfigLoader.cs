/*
 * Sets up a file-backed cache of the server config, fetched by GET from a fixed servlet path
 * without authentication and saved under the documents path. Create picks an encrypted file or a
 * raw JSON one based on a debug setting. If Get returns a cached entry, Create passes it to
 * OnUpdatedCached, which clears the held item. Each Poll requests a refresh before running the
 * base poll.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Drasania.Net {
    public class ServerConfigLoader : FileCached<ServerConfig> {
        /// <summary>
        /// Loads from device and maybe from server
        /// </summary>
        private ServerConfigLoader(string filepath, bool encrypted) : base(FileCacheType.JSON, filepath, encrypted, authenticated: false, servletPath: "app/madskillsmx2/config.json") {
            method = HTTPRequestHandler.Method.GET;

            // 60 * 60 * 24 = 86400 seconds, one day.
            staleAfterSeconds = 60f * 60 * 24;
            retryAfterSeconds = 30f;
        }

        public static ServerConfigLoader Create() {
            bool enableEncryption = true;
            string localFile = Path.Combine(Paths.DocumentsPath, "server_config.ms");
            // Raw user files turn encryption off and switch the extension to .json together.
            if (DebugSettings.instance.useRawUserFiles) {
                enableEncryption = false;
                localFile = Path.Combine(Paths.DocumentsPath, "server_config.json");
            }

            var config = new ServerConfigLoader(localFile, enableEncryption);

            // Update cached entry
            var entry = config.Get();
            if (entry != null) {
                config.OnUpdatedCached(entry);
            }
            return config;
        }

        protected override ServerConfig CreateItemFromDictionary(IDictionary<string, object> responseData, IDictionary<string, object> additionalData) {
            return new ServerConfig(responseData);
        }

        protected override void OnUpdatedCached(ServerConfig config) {
            this.ClearItem();
        }

        public override void Poll() {
            this.Refresh();
            base.Poll();
        }
    }
}
