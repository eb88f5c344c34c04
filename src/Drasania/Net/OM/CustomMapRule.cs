/*
 * Pairs a conversion delegate with the source and destination types it applies to. Convert simply
 * invokes that delegate on the given object and returns its result.
 */
using System;

namespace Drasania.Net.OM
{
    public class CustomMapRule
    {
        private Func<object, object> action;

        public CustomMapRule(Type sourceType, Type destType, Func<object, object> action)
        {
            this.action = action;
            this.sourceType = sourceType;
            this.destType = destType;
        }

        public Type sourceType { get; private set; }
        public Type destType { get; private set; }

        public object Convert(object o)
        {
            return action.Invoke(o);
        }
    }
}
