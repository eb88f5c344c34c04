/*
 * Builds a purchase request body holding only the receipt fields and gift code that are set, so a
 * null field adds no key. Each receipt string is nested in its own dictionary under "receipt",
 * while the gift code is stored directly as a string.
 */
using System.Collections.Generic;
using Drasania.Net.OM;
using MiniJSON;

namespace Drasania.Net {
    public class PurchaseRequest {
        public string googleReceipt;
        public string appleReceipt;
        public string amazonReceipt;
        public string giftCode;

        /// <summary>
        /// Subclasses extend the returned dictionary after calling this base version.
        /// </summary>
        public virtual Dictionary<string, object> ToDictionary() {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            if (googleReceipt != null) {
                var google = new Dictionary<string, object>();
                google["receipt"] = googleReceipt;
                dict["googleReceipt"] = google;
            }
            if (appleReceipt != null) {
                var apple = new Dictionary<string, object>();
                apple["receipt"] = appleReceipt;
                dict["appleReceipt"] = apple;
            }
            if (amazonReceipt != null) {
                var amazon = new Dictionary<string, object>();
                amazon["receipt"] = amazonReceipt;
                dict["amazonReceipt"] = amazon;
            }
            if (giftCode != null) {
                dict["giftCode"] = giftCode;
            }
            return dict;
        }
    }
}
