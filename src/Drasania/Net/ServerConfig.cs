/*
 * Builds a config from a server dictionary. The enabled flag defaults to false when absent, and
 * only an enabled config walks its resources object into nested string-to-string dictionaries.
 */
using System.Collections;
using System.Collections.Generic;

namespace Drasania.Net {
    public class ServerConfig : CachedItem<ServerConfig> {
        public ServerConfig(IDictionary<string, object> json) {
            this.enabled = json.GetValue<bool>("enabled", false);

            if (enabled) {
                Dictionary<string, object> resources = json.GetValue<Dictionary<string, object>>("resources", null);
                if (resources != null) {
                    Dictionary<string, Dictionary<string, string>> convertedResources = new Dictionary<string, Dictionary<string, string>>();
                    foreach (KeyValuePair<string, object> pair in resources) {
                        string key = pair.Key;
                        // Resource entries whose value is not a dictionary are skipped.
                        Dictionary<string, object> childObj = pair.Value as Dictionary<string, object>;
                        if (childObj != null) {
                            Dictionary<string, string> convertedChild = new Dictionary<string, string>();
                            foreach (KeyValuePair<string, object> childPair in childObj) {
                                string childKey = childPair.Key;
                                // Non-string child values become null through the as cast instead
                                // of throwing.
                                string value = childPair.Value as string;
                                convertedChild.Add(childKey, value);
                            }
                            convertedResources.Add(key, convertedChild);
                        }
                    }
                }
            }
        }

        public bool enabled { get; private set; }

        /// <summary>
        /// Always false, so no two configs compare equal through this method.
        /// </summary>
        public override bool Equals(ServerConfig other) {
            return false;
        }
            
    }
}
