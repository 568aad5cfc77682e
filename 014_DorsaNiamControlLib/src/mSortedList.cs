/*
 * Sorted list whose keys compare as ints numerically, strings ignoring case, anything else by
 * default. Filter returns values for given keys, skipping absent ones; GetValues can hide records
 * with negative ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace DorsaNia.mControl.Lib
{
	public delegate bool IteratorCallBack<T>(T item);


	public sealed class mSortedList<TKey, TValue>: SortedList<TKey, TValue>
	{
		private class CaselessComparer<T>: IComparer<T>
		{
			public int Compare(T x, T y)
			{
			// Strings compare ignoring case, so "Kitchen" and "kitchen" count as the same key and
			// adding both throws.
			if (x is int) return int.Parse(x.ToString()).CompareTo(int.Parse(y.ToString()));
			else if (x is string) return string.Compare(x.ToString(), y.ToString(), true);
			else return Comparer<T>.Default.Compare(x, y);
			} // Compare
		} // CaselessComparer

		private static CaselessComparer<TKey>  _myComparer = new CaselessComparer<TKey>();

		public mSortedList()
		: base(_myComparer)
		{
		} // mSortedList C-TOR

		public mSortedList(int capacity)
		: base(capacity, _myComparer)
		{
		} // mSortedList C-TOR


		public IList<TValue> Filter(IList<TKey> filterKeys)
		{
		List<TValue> filteredValues = new List<TValue>(filterKeys.Count);
		foreach (TKey filterKey in filterKeys)
			if (this.ContainsKey(filterKey)) 
				filteredValues.Add(this[filterKey]);

		return filteredValues;
		} // Filter


		public IList GetValues()
		{
		return GetValues(false);
		} // GetValues

		public IList GetValues(bool all)
		{
		ArrayList filteredValues = new ArrayList(this.Count);
		foreach (TValue item in this.Values)
			if (all || !(item is IWithId) || (item is IWithId && ((IWithId)item).Id >= 0))
				filteredValues.Add(item);

		return filteredValues;
		} // GetValues
	} // mSortedList
} // DorsaNia.mControl.Lib
