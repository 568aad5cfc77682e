/*
 * Common id, name and order for records, plus helpers that choose the next free id or order as one
 * more than the largest value in a list, or 0 when the list is empty.
 */
using System.Collections;
using DorsaNia.mServer.Api;

namespace DorsaNia.mServer.Lib.Db
{
    internal abstract class BaseRecord : IBaseRecord
    {
        int _id;
        int _order;
        protected string _name;

        public BaseRecord(int id, string name, int order)
        {
            ID = id;
            _name = name;
            _order = order;
        }

        #region IBaseRecord Members
        public int ID
        {
            get { return _id; }
            internal set { _id = value; }
        }

        public virtual string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public int Order
        {
            get { return _order; }
            set { _order = value; }
        }
        #endregion IBaseRecord Members

        /// <summary>
        /// For ids 3, 7 and 5 this returns 8; every element must implement IWithId, because the
        /// foreach casts each one.
        /// </summary>
        public static int GetNextID(IList list)
        {
            int id = 0;
            foreach (IWithId rec in list)
                if (id <= rec.ID)
                    id = rec.ID + 1;

            return id;
        }
        public static int GetNextOrder(IList list)
        {
            int order = 0;
            foreach (IWithOrder rec in list)
                if (order <= rec.Order)
                    order = rec.Order + 1;

            return order;
        }
    }
}
