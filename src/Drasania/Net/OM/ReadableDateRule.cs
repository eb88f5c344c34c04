/*
 * Custom map rule pairing DateTime with string, turning a date into its default ToString text.
 */
using System;

namespace Drasania.Net.OM {
    public class ReadableDateRule : CustomMapRule {
        public ReadableDateRule() : base(typeof(DateTime), typeof(string), ReadableDate){
        }

        static object ReadableDate(object dateObj) {
            return ((DateTime)dateObj).ToString();
        }
    }
}
