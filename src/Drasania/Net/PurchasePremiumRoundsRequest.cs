/*
 * Adds the premium round count, as a long under premiumRoundsPurchased, on top of the base
 * purchase fields.
 */
using System.Collections.Generic;
using Drasania.Net.OM;
using MiniJSON;

namespace Drasania.Net {
    public class PurchasePremiumRoundsRequest : PurchaseRequest {
        public long premiumRoundsPurchased;

        public override Dictionary<string, object> ToDictionary() {
            var dict = base.ToDictionary();
            dict["premiumRoundsPurchased"] = premiumRoundsPurchased;
            return dict;
        }
    }
}
