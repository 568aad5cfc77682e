using System;
using System.Collections.Generic;
using System.Collections;

using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;

namespace DorsaNia.mServer.Api
{
    /// <summary>
    /// Comparer for sorting IWithId objects on their ID members.
    /// </summary>
    public class IdSorter : IComparer
    {
        /// <summary>
        /// Both arguments must implement IWithId, or the cast throws.
        /// </summary>
        int IComparer.Compare(Object x, Object y)
        {
            return ((IWithId)x).ID.CompareTo(((IWithId)y).ID);
        }
    } // end class IdSorter


    /// <summary>
    /// Comparer for sorting IWithOrder objects on their Order members.
    /// </summary>
    public class OrderSorter : IComparer
    {
        /// <summary>
        /// Both arguments must implement IWithOrder, or the cast throws.
        /// </summary>
        int IComparer.Compare(Object x, Object y)
        {
            return ((IWithOrder)x).Order.CompareTo(((IWithOrder)y).Order);
        }
    } // end class OrderSorter
}
