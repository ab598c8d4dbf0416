using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>
    /// Tries items in most-recently-successful order: those the store remembers come first. Each
    /// tried item is yielded; the first one whose action succeeds moves to the front of the store
    /// and ends the trial.
    /// </summary>
    public class MRUAction<T>
    {
        private readonly List<T> _items;
        private readonly IEqualityComparer<T> _comparer;
        private readonly MRUXmlFileStore<T> _store;

        public MRUAction(List<T> items, IEqualityComparer<T> comparer, MRUXmlFileStore<T> store)
        {
            _items = items;
            _comparer = comparer;
            _store = store;
        }

        public IEnumerable<T> TryNextAction(Func<T, bool> action)
        {
            var remembered = _store.Load();
            var ordered = remembered.Where(item => _items.Contains(item, _comparer))
                .Concat(_items.Where(item => !remembered.Contains(item, _comparer))).ToList();
            foreach (var item in ordered)
            {
                var succeeded = action(item);
                yield return item;
                if (succeeded)
                {
                    _store.Save(new[] { item }.Concat(remembered.Where(other => !_comparer.Equals(other, item))).ToList());
                    yield break;
                }
            }
        }
    }
}
