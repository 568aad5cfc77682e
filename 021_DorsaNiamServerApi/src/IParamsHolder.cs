/*
 * Reads parameters by key as a string, bool or int, with the caller supplying a default value on
 * each call.
 */
namespace DorsaNia.mServer.Api {
    public interface IParamsHolder {
        // json params parsing methods
        string GetParamStr(string key, string defaultVal);
        bool GetParamBool(string key, bool defaultVal);
        int GetParamInt(string key, int defaultVal);
    }
}
