/*
 * Abstract base that leaves equality against a T to subclasses.
 */
using System;

namespace Drasania.Net {
    public abstract class CachedItem<T>: IEquatable<T> {

        protected CachedItem() {
        }

        public abstract bool Equals(T other);
    }
}
