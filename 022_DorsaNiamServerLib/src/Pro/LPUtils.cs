using System;
using System.Runtime.InteropServices;

namespace DorsaNia.mServer.Lib.Pro
{
  /// <summary>
  /// The numeric values are part of the contract with whatever reads these codes, so members must
  /// keep their numbers.
  /// </summary>
  [GuidAttribute("197710CD-A662-44DE-9CF5-3E5C6DFFFDD8")]
  enum lpCopyProtect : int
  {
    lpCPNone = 0,             // no copy protection, using Trial licences if nec.
    lpCPVolumeId = 1,         // Drive, default: system drive
    lpCPMACAddress = 2,       // Must evaluate MAC, if possible
    lpCPHostname = 3,         // Name of machine
    lpCPNetBIOSName = 4,      // Not yet
    lpCPVolumeId_Path = 5,    // Drive, default: system drive, third parameter path name
    lpCPMACAddress_Path = 6,  // MAC, if possible, third parameter path name
    /// <summary>
    /// Value 7 is not assigned, so no member may take it without checking existing callers.
    /// </summary>
    lpCPIPAddress = 8,        // Ethernet/Wireless IP address, not yet evaluated
  }

  // Dokumentation siehe 'Licence Provider Kurzreferenz.doc', letzte gültige Fassung von 2011-07-08
  [GuidAttribute("34986947-F49E-408A-A3D6-89AB10A61F3D")]
  enum lpLicStatus : int
  {
    /// <summary>
    /// Members without an initializer count up from the previous value, so this block is 0 to 3.
    /// Inserting or reordering a member here shifts every later value in the same run.
    /// </summary>
    lpLicencePassed,                 // Licence is located and checked, check will be occured every time in regular time intervals
    lpLicenceDemoMode,               // No licence found, but demo period is active
    lpLicFileNotRegistered,          // Licence file must be overwritten with custom data. Enter license via register button.
    lpModuleIsNo,                    // Invalid Installation Code
    /// <summary>
    /// Each group restarts at a power of two. The members after it take the next numbers, such as
    /// lpDemoLicenceExpired = 17 and lpNoRegistryAccess = 129. So a value like 17 is one code, not
    /// two combined flags.
    /// </summary>
    lpLicenceExpired = 16,           // Licence is too old
    lpDemoLicenceExpired,            // Demo Licence is too old
    lpTooManyModuleUser = 32,        // no more seats, limited to certain number
    lpUserIsDeactivated = 64,        // User not allowed by ini setting: [NEPMP] MODULE, ACTIVE_IN
    lpNoLicFileAccess = 128,         // No Read/Write Access to file system
    lpNoRegistryAccess,              // No Read Access to Windows Registry, sometimes only temporary
    /// <summary>
    /// This run gives 256, 257 and 258.
    /// </summary>
    lpModuleNotFound = 256,          // module search available data not reset or unspecific request
    lpKeyAlreadyUsed,                // Key already in use (Tenancy)
    lpKeyNotReadable,                // No Access to key due to internal error
    lpInvalidLicence = 512,          // No valid Service Licence, the modul string was not found
    lpInvalidInstCode = 1024,        // Only different Modul String
    lpInvalidLicFile = 2048,         // No valid Licence file, Licence algorithm does not fit
    /// <summary>
    /// The members after this one run 3002 to 3018, ending at lpwKeyIsLocked. 3019 is left
    /// unassigned because the next member is set explicitly.
    /// </summary>
    lpWebserviceError = 3001,        // Webservice: Something went wrong with web service
    lpwLoadConfigFailed,             // Webservice: Configuration was not loaded
    lpwUnsufficientProjectData,      // Webservice: Structure for order/request has insufficient data
    lpwUnknownInstCodeType,          // Webservice: Unknown installation code type, for internal checking
    lpwNoProjects,                   // Webservice: No projects are listed on web server
    lpwBadInput,                     // Webservice: Bad/empty input parameters
    lpwUnknownRequesttype,           // Webservice: Request with unknown request type
    lpwStoreError,                   // Webservice: Storage of outputs failed
    lpwDatabaseError,                // Webservice: Database query failed
    lpwKeyAlreadyUsed,               // Webservice: Key still in use
    lpwUnknownProject,               // Webservice: Project was not found on webserver
    lpwBadALGOutput,                 // Webservice: Output from algorithm was received but not as expected
    lpwALGfailed,                    // Webservice: Algorithm failed to generate an output
    lpwSecurityError,                // Webservice: Request with missing or invalid security data
    lpwKeyDoesNotExist,              // Webservice: Key does not exist in database
    lpwLoadOutputFailed,             // Webservice: Output was generated but can not be received
    lpwNoOutput,                     // Webservice: Need 3rd party authorization for receiving web-only outputs
    lpwKeyIsLocked,                  // Webservice: Licence key is locked for revocation
    /// <summary>
    /// This value and 3030 are fixed explicitly, so adding members to the run above can only use
    /// 3019 before it collides here.
    /// </summary>
    lpwFilteredByBlacklist = 3020,   // Webservice: Blacklist for hostname and/or IP address was activated
    lpwDeactivationNotPossible = 3030, //  Webservice: Key could not be deactivated
    /// <summary>
    /// This run is 4096 to 4102, ending at lpInsufficientLicence.
    /// </summary>
    lpNoUser = 4096,                 // NLP Service: User not defined
    lpNoItem,                        // NLP Service: Item not define
    lpEntryNotFound,                 // NLP Service: Invalid entry or entry complete
    lpInvalidType,                   // NLP Service: Invalid Item Type
    lpModuleExists,                  // NLP Service: Item with defined GUID still exists
    lpInvalidParameter,              // NLP Service: The service was called with wrong parameters
    lpInsufficientLicence,           // NLP Service: Requested resource (e.g. module) not covered by licence.
    lpUserCancel = 5000,             // Application: User cancelled licence entry. Remark: make sure no error occurs before returning this!
    /// <summary>
    /// This run gives 8192, 8193 and 8194.
    /// </summary>
    lpUnsupportedVersion = 8192,     // Licence check failed: The licence is enabled for a higher major version
    lpUnknownLanguage,               // Language not defined in language file
    lpNotImplemented,                // Not yet
    /// <summary>
    /// These three are set explicitly as consecutive values, so no member can be inserted between
    /// them without renumbering.
    /// </summary>
    lpSysdateChanged = 16382,        // The queried status is not connected with the sysdate
    lpLicTampered = 16383,           // The queried status has been changed
    lpUnhandledError = 16384,        // got rid of all errors
  }
}
