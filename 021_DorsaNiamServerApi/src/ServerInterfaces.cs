/*
 * Extends the server and broadcaster contracts with script data exports, activation and
 * registration, web update checks, the current stylesheet, and a user access-level lookup by ID
 * and PIN.
 */
using DorsaNia.mHome.Api;


namespace DorsaNia.mServer.Api
{
	public interface IAuServerExt : IAuServer, IBroadcaster
	{
        string GetJsDataSet();
        string GetJsConfigSet();
	    
	    // Activation methods
        int SendActivationKey(string activationKey);
        int DoWebActivation();
        int DoWebDeactivation();
        string GetActivationString();
        string GetRegisteredUser();

		// Update methods
		string GetWebVersion();
        bool IsNewUpdateAvail();
        void PerformWebUpdate();
        string GetCurrentCSS();

		// User access controls
		EUserAccessLevel GetUserAccessLevel(string userId, string pin);
	}
}
