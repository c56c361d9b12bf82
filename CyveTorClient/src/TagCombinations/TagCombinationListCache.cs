using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Shared.Storage.Caching;

namespace CyveTor.Client.TagCombinations
{
	/// <summary>
	/// A cache for <see cref="TagCombinationList"/>.
	/// </summary>
	public class TagCombinationListCache : IDisposable
	{
		private readonly object _syncRoot = new object();

		/// <summary>
		/// A interface for database access.
		/// </summary>
		private readonly ITagCombinationListDatabase _tagCombinationListDatabase;

		/// <summary>
		/// An observer for updated cache values.
		/// </summary>
		private readonly IObserver<CachedValueUpdated<int, TagCombinationList>> _tagCombinationListCacheUpdatedObserver;

		/// <summary>
		/// A cache manager that keeps track of the cache updates.
		/// </summary>
		private readonly TimestampedValueCacheManager<int, TagCombinationList> _cacheManager;

		/// <summary>
		/// A subscription between this cache and and the save operations.
		/// </summary>
		private readonly IDisposable _tagCombinationListSavedSubscription;

		/// <summary>
		/// The latest cashed value of tag combination lists.
		/// </summary>
		public TagCombinationList[] TagCombinationLists => _cacheManager.Values;

		public TagCombinationListCache(
			ITagCombinationListDatabase tagCombinationListDatabase,
			IObservable<TagCombinationListSaved> tagCombinationListSavedObservable,
			IObserver<CachedValueUpdated<int, TagCombinationList>> tagCombinationListCacheUpdatedObserver)
		{
			_tagCombinationListDatabase = tagCombinationListDatabase;
			_tagCombinationListCacheUpdatedObserver = tagCombinationListCacheUpdatedObserver;
			_cacheManager = new TimestampedValueCacheManager<int, TagCombinationList>(
				tcl => tcl?.Timestamp,
				tcl => tcl.TagCombinationListId);

			_tagCombinationListSavedSubscription = tagCombinationListSavedObservable
				.Subscribe(OnTagCombinationListSaved);
		}

		/// <summary>
		/// Refreshes the cache if the last cached values are older than <paramref name="maxAge"/>.
		/// </summary>
		/// <param name="maxAge">The maximum allowed age for the cached values.</param>
		/// <returns>
		/// The list of tag combination lists with all the current values cached.
		/// </returns>
		public async Task<TagCombinationList[]> RefreshCacheIfStaleAsync(TimeSpan maxAge, CancellationToken cancellationToken)
		{
			TagCombinationList[] cachedBefore;
			lock (_syncRoot)
			{
				if (!_cacheManager.IsListStale(maxAge))
				{
					return TagCombinationLists;
				}

				cachedBefore = TagCombinationLists;
			}

			var cachedAfter = await _tagCombinationListDatabase
				.GetAllTagCombinationListsAsync(cancellationToken)
				.ConfigureAwait(false);

			lock (_syncRoot)
			{
				if (_cacheManager.IsListStale(maxAge))
				{
					foreach (var cacheUpdated in _cacheManager.UpdateList(cachedBefore, cachedAfter))
					{
						OnCachedUpdated(cacheUpdated);
					}
				}

				return TagCombinationLists;
			}
		}

		/// <summary>
		/// When a tag combination list is saved, saves the value update into cache.
		/// </summary>
		/// <param name="value">The updates value.</param>
		private void OnTagCombinationListSaved(TagCombinationListSaved value)
		{
			lock (_syncRoot)
			{
				var cacheUpdated = _cacheManager.Update(value.TagCombinationListId, value.TagCombinationListAfterSave);
				if (cacheUpdated != null)
				{
					OnCachedUpdated(cacheUpdated);
				}
			}
		}

		/// <summary>
		/// Forwards the value update notification to configured update observer.
		/// </summary>
		private void OnCachedUpdated(CachedValueUpdated<int, TagCombinationList> value) =>
			Task.Run(() => _tagCombinationListCacheUpdatedObserver.OnNext(value));

		public void Dispose()
		{
			_tagCombinationListSavedSubscription.Dispose();
		}
	}
}
