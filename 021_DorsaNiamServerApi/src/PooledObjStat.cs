/*
 * The two states of a pooled object, checked in as 0 and checked out as 1.
 */
namespace DorsaNia.mServer.Api {

    enum PooledObjStat {
        CHECKED_IN = 0,
        CHECKED_OUT = 1
    }
}
