/*
 * Adapts an enumerator over pairs of a name and a ConcreteLocalLinkPropertyProvider<T> so that it
 * yields LinkPropertyProviderRegistryEntry<T> values instead. MoveNext, Reset and Dispose forward
 * to the wrapped enumerator, so the position and its validity are that enumerator's own.
 */
using TeldeTix.Collections;
using System.Collections;
using System.Collections.Generic;

namespace TeldeTix.Links
{
    public class LocalLinkPropertyProviderRegistryEnumerator<T> : IEnumerator<LinkPropertyProviderRegistryEntry<T>>
    {

        private IEnumerator<KeyValuePair<string, ConcreteLocalLinkPropertyProvider<T>>> wrappedEnumerator;

        public LocalLinkPropertyProviderRegistryEnumerator(IEnumerator<KeyValuePair<string, ConcreteLocalLinkPropertyProvider<T>>> wrappedEnumerator)
        {
            this.wrappedEnumerator = wrappedEnumerator;
        }

        public LinkPropertyProviderRegistryEntry<T> Current
        {
            get
            {
                var current = wrappedEnumerator.Current;
                // A new entry is built from the wrapped pair on every read: the key becomes
                // FeedbackClassName and the value becomes LinkPropertyProvider.
                return new LinkPropertyProviderRegistryEntry<T>
                {
                    FeedbackClassName = current.Key, LinkPropertyProvider = current.Value
                };
            }
        }

        object IEnumerator.Current => Current;


        public void Dispose()
        {
            wrappedEnumerator.Dispose();
        }

        public bool MoveNext()
        {
            return wrappedEnumerator.MoveNext();
        }

        public void Reset()
        {
            wrappedEnumerator.Reset();
        }
    }
}
