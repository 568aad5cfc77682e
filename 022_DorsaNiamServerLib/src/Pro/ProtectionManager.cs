/*
 * Wraps a COM license-protection component for one main module. The constructor creates the COM
 * object. Initialize opens the license file with the LicenseProject key, retrying once with the
 * date check off if a system date change is reported. On success it caches project, customer,
 * demo, remaining-day, tag and activation-code values, which the properties then return without
 * further COM calls. Calls that go through CheckCallability throw unless the last Initialize
 * passed. Web activation and deactivation are rate-limited and end with Uninitialize and
 * Initialize to refresh the cache, and _syncLock serialises COM access.
 */
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System;

using DorsaNia.mServer.Api;
using DorsaNia.mHome.Api;
using System.Runtime.InteropServices;
using System.Security;


namespace DorsaNia.mServer.Lib.Pro
{
    /// <summary>
    /// Summary description for ProtectionManager.
    /// </summary>
    internal class ProtectionManager : IDisposable
    {
        #region Variables and Constants

        /// <summary>
        /// Together with MINUTES_BETWEEN_LOCKS, this limits web activation and deactivation
        /// attempts within a five-minute window; the trace is at the activation check below.
        /// </summary>
        private const int MAX_ACTIVATIONS_ALLOWED = 10;
        private const double MINUTES_BETWEEN_LOCKS = 5;
        string DllErrorMessage = "Can't find the required DLL. mServer is not able to continue execution.";

        ///Protection variables
        IlpLicprotector m_licWrapper;
        LicenseProject m_project;
        /// <summary>
        /// Becomes true only when the last Initialize got lpLicencePassed; CheckCallability refuses
        /// work otherwise.
        /// </summary>
        bool m_enableFurtherCalls = false;
        /// <summary>
        /// Set by every LogLicProtError call, including passing ones; error messages built
        /// elsewhere read it.
        /// </summary>
        lpLicStatus m_lastStatus;

        /// <summary>
        /// Remembers that Prepare reported a system date change during this Initialize, even if the
        /// retry then passed.
        /// </summary>
        bool m_sysdatetampered = false;

        /// <summary>
        /// Window start times in ApiUtil.ElapsedMilliseconds units, one for activation and one for
        /// deactivation.
        /// </summary>
        long m_lastActivatedOn, m_lastDeactivatedOn;
        int m_activationTrials, m_deactivationTrials;

        int _webActivation;

        int _remainingDays;
        int _licenseFileID;
        bool _isDemo = true;

        bool _isValidModule;
        string m_mainModule;
        string _moduleFullName;
        string _activationCodes;
        string _projectName;
        string _registeredUser;
        int _licFileVer;
        bool m_showError;
        string _moduleTag;

        /// <summary>
        /// C# locks are reentrant, so nested paths such as ApplyActivationKey calling Initialize,
        /// or Initialize reaching Validate, do not deadlock on the same thread.
        /// </summary>
        object _syncLock = new object();

        #endregion Variables and Constants

        #region Constructor and Disposer

        public ProtectionManager(LicenseProject proj, string mdlName)
        {
            m_activationTrials = m_deactivationTrials = 0;
            m_project = proj;
            m_enableFurtherCalls = false;
            m_showError = true;

            // The COM object is created eagerly, so a missing component makes the constructor
            // throw.
            createInstance();
            m_mainModule = mdlName;
        }

        public void Dispose()
        {
            Uninitialize();
            System.GC.SuppressFinalize(this);
        }

        void releaseInstance(object obj)
        {
            if (obj != null && obj.GetType().IsCOMObject)
            {
                // ReleaseComObject returns the remaining reference count, so looping until it
                // reaches zero drops every runtime wrapper reference for this object.
                do
                {
                    ;
                } while (Marshal.ReleaseComObject(obj) > 0);
            }
        }

        void createInstance()
        {
            // An existing wrapper is reused; a new one is created only after Uninitialize has
            // cleared it.
            if (m_licWrapper == null)
            {
                object licWrapper = null;
                try
                {
                    licWrapper = ProtClassId.CoCreateInstance(ProtClassId.LpGuid);
                    m_licWrapper = (IlpLicprotector)licWrapper;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // Only COM failures are logged as a missing DLL; both paths rethrow.
                    mServerManager.Log(DllErrorMessage, ELogMsgType.FAIL);
                    throw;
                }
                catch (Exception)
                {
                    // For other failures, such as the cast to IlpLicprotector failing, the created
                    // object is released before rethrowing.
                    releaseInstance(licWrapper);
                    throw;
                }
            }
        }
        #endregion Constructor and Disposer

        #region Initialize/Uninitialize

        internal void Initialize(bool showError)
        {
            lock (_syncLock)
            {
                m_showError = showError;
                createInstance();
                // Both checks are switched back on at every Initialize, because a previous
                // date-change retry leaves CheckSysdateChanged off.
                m_licWrapper.CheckSysdateChanged = true;
                m_licWrapper.CheckLicChanged = true;
                m_sysdatetampered = false;
                
                lpLicStatus lpStat;
                // The BSTR is zeroed and freed in the finally block whatever Prepare does.
                IntPtr ptrLic = Marshal.SecureStringToBSTR(m_project.getSecureKey());

                try
                {
                    lpStat = m_licWrapper.Prepare(m_project.getFileName, Marshal.PtrToStringAuto(ptrLic));

                    // Records the first status in m_lastStatus and logs it unless it passed.
                    LogLicProtError(lpStat);
                    // On a reported date change the flag is kept and Prepare is repeated with the
                    // date check off, so the license can still open; IsSysDateChanged reports the
                    // change later.
                    if (lpStat == lpLicStatus.lpSysdateChanged)
                    {
                        m_sysdatetampered = true;
                        m_licWrapper.CheckSysdateChanged = false;
                        lpStat = m_licWrapper.Prepare(m_project.getFileName, Marshal.PtrToStringAuto(ptrLic));
                    }
                }
                finally
                {
                    Marshal.ZeroFreeBSTR(ptrLic);
                }
                

                // Only a passing status enables further calls; any other status, including a
                // failed retry, replaces the cached values with placeholders below.
                if (lpStat == lpLicStatus.lpLicencePassed)
                {
                    m_enableFurtherCalls = true;

                    _projectName = m_licWrapper.GetVal(string.Empty, "PRJ");
                    _registeredUser = m_licWrapper.GetCustomer();
                    _licFileVer = m_licWrapper.GetLicFileVersion();

                    // The DMO value must read true or false, in any case, or bool.Parse throws.
                    _isDemo = bool.Parse(m_licWrapper.GetVal(m_mainModule, "DMO"));
                    _remainingDays = m_licWrapper.RemainingDays(m_mainModule);
                    _webActivation = m_licWrapper.GetWebActivation(m_mainModule);
                    _moduleTag = m_licWrapper.GetTagValue(m_mainModule);
                    _moduleFullName = m_licWrapper.ModuleName(m_mainModule);
                    // Must run after _remainingDays, _webActivation and _isDemo are set and
                    // m_enableFurtherCalls is true, because it reads those fields and calls
                    // Validate and IsSysDateChanged.
                    _isValidModule = _IsValidModule();
                    _licenseFileID = m_licWrapper.GetLicFileID();
                    // Formats the file ID, then "<br>", then the MAC, hostname and volume codes
                    // joined by dashes; ApplyWebActivation turns "<br>" into a dash.
                    _activationCodes = string.Format("{0}<br>{1}-{2}-{3}",
                        _licenseFileID, m_licWrapper.GetInstCode(lpCopyProtect.lpCPMACAddress),
                        m_licWrapper.GetInstCode(lpCopyProtect.lpCPHostname), m_licWrapper.GetInstCode(lpCopyProtect.lpCPVolumeId));

                    lpLicStatus lpDisableStatus = ValidateYesNo(m_mainModule);
                    if (lpDisableStatus == lpLicStatus.lpLicenceExpired || lpDisableStatus == lpLicStatus.lpDemoLicenceExpired)
                    {
                        //force the expiry date value since the negative value will hold some web activation information we don't want to give the user
                        _remainingDays = 0;
                    }
                    else
                    {
                        // Called for its side effect: for a non-demo license that is not
                        // web-activated, it replaces _remainingDays with the license file ID and
                        // clears the date flag.
                        GetRemDayStr();
                    }
                }
                else
                {
                    m_enableFurtherCalls = false;

                    // Every text value gets the same placeholder, so callers still receive a
                    // non-null string.
                    _projectName = _moduleFullName = _activationCodes = _registeredUser = InvalidName;
                    _webActivation = _remainingDays = _licenseFileID = 0;
                    _isDemo = true;
                    _isValidModule = false;
                }
            }
        }

        internal void Uninitialize()
        {
            lock (_syncLock)
            {
                // The release is wrapped in its own try block so that its exceptions are swallowed
                // and the reference is still cleared, letting createInstance start fresh; an
                // exception from Quit still propagates.
                if (m_licWrapper != null)
                {
                    m_licWrapper.Quit();
                    try
                    {
                        releaseInstance(m_licWrapper);
                    }
                    catch { }
                    m_licWrapper = null;
                }
            }
        }

        #endregion Initialize/Uninitialize

        #region utility members

        string GetErrorMessage(lpLicStatus stat)
        {
            // The pooled buffer is returned in finally, even when the COM call throws.
            IPooledBuffer msg = BuffersManager.GetBuffer();
            try
            {
                msg.Append(m_licWrapper.GetErrorMessage(stat));
                return msg.ToString();
            }
            finally
            {
                BuffersManager.ReleaseBuffer(msg);
            }
        }
        
        #endregion utility members

        #region Protection Validation

        private static readonly string InvalidName = "Hacked/Hacker";

        void CheckCallability()
        {
            if (!m_enableFurtherCalls)
            {
                lock (_syncLock)
                {
                    // The message uses the status recorded by the last LogLicProtError call.
                    throw new AuServerException(AuServerError.PROTECTION_NOK, (int)m_lastStatus, "Error opening licence-file. Code:\n  '" + GetErrorMessage(m_lastStatus) + "'");
                }
            }
        }

        #region Module Activation
        /// <summary>
        /// Validates the main module on every call, logs any status other than passed, and hands
        /// back the cached full module name together with the status.
        /// </summary>
        internal lpLicStatus CheckModule(out string mdlFullName)
        {
            CheckCallability();

            mdlFullName = string.Empty;

            lpLicStatus lpStat = Validate(m_mainModule);

            if (lpStat != lpLicStatus.lpLicencePassed)
            {
                LogLicProtError(lpStat);
            }

            lock (_syncLock)
            {
                mdlFullName = _moduleFullName;
            }

            return lpStat;
        }
        #endregion Module Activation

        #region Trial Logic
        internal int RemainingDays
        {
            get { return _remainingDays; }
        }

        internal string GetRemDayStr()
        {
            // Web activation value 1 returns "-" plus the days, for example 30 gives "-30". A demo
            // gives "+30". Otherwise the result is "." plus the license file ID, for example
            // ".1234", and _remainingDays becomes 1234.
            int remainDays = _remainingDays;

            lock (_syncLock)
            {
                if (this._webActivation == 1)
                    return "-" + remainDays;
            }

            if (_isDemo)
            {
                return "+" + remainDays;
            }
            else
            {
                _remainingDays = _licenseFileID;
                m_sysdatetampered = false;
                return "." + _licenseFileID;
            }
        }

        internal bool IsSysDateChanged
        {
            get
            {
                CheckCallability();
                lock (_syncLock)
                {
                    // Reports a change if the component sees one now, or if Prepare reported one
                    // during Initialize.
                    return m_licWrapper.SysdateChanged || m_sysdatetampered;
                }
            }
        }

        internal bool IsDemo
        {
            get { return _isDemo; }
        }

        internal bool IsValidModule
        {
            get { return _isValidModule; }
        }

        lpLicStatus Validate(string mdlName)
        {
            CheckCallability();
            lock (_syncLock)
            {
                lpLicStatus lpRes = m_licWrapper.Validate(mdlName, string.Empty, true);
                return lpRes;
            }
        }

        lpLicStatus ValidateYesNo(string mdlName)
        {
            CheckCallability();
            lock (_syncLock)
            {
                lpLicStatus lpStatus = m_licWrapper.ValidatesYes(mdlName);
                return lpStatus;
            }
        }

        bool _IsValidModule()
        {
            // Calling GetRemDayStr here also applies its side effects on _remainingDays and
            // m_sysdatetampered before IsSysDateChanged is read below.
            if (GetRemDayStr().Equals("."))
            {
                return true;
            }

            lpLicStatus lpStat = Validate(m_mainModule);
            lpLicStatus lpDisableStatus = ValidateYesNo(m_mainModule);

            // Valid only when no date change is seen, Validate passed or is in demo mode, and
            // ValidatesYes passed, is in demo mode, or returned lpModuleIsNo.
            if (!IsSysDateChanged)
                if (lpStat == lpLicStatus.lpLicencePassed || lpStat == lpLicStatus.lpLicenceDemoMode)
                    return lpDisableStatus == lpLicStatus.lpLicencePassed || lpDisableStatus == lpLicStatus.lpLicenceDemoMode || lpDisableStatus == lpLicStatus.lpModuleIsNo;

            return false;
        }

        internal void CheckModuleTag(string expectedTag)
        {
            // Both branches throw: a matching tag gives PROTECTION_LIC_EXPIRED, and any other tag
            // gives PROTECTION_LIC_TMPERED.
            if (expectedTag == _moduleTag) throw new AuServerException(AuServerError.PROTECTION_LIC_EXPIRED, string.Empty);
            throw new AuServerException(AuServerError.PROTECTION_LIC_TMPERED, "Tag value is not as expected");
        }

        #endregion Trial Logic

        #region Web-Registration
        internal int ApplyActivationKey(string activationKey)
        {
            CheckCallability();
            
            lock (_syncLock)
            {
                lpLicStatus lpStatus = m_licWrapper.ApplyActivationKey(activationKey);
                
                // On success the wrapper is recreated inside the lock, which is reentrant, so the
                // cached expiry fields reflect the new key.
                if (lpStatus == lpLicStatus.lpLicencePassed)
                {
                    mServerManager.Log("Activation Key was applied successfully");
                    //re-initialize to get the new Expiry date
                    Uninitialize();
                    Initialize(m_showError);
                }
                LogLicProtError(lpStatus);

                return (int)lpStatus;
            }
        }

        internal string RegisteredUser
        {
            get { return _registeredUser; }
        }

        internal int LicFileVersion
        {
            get { return _licFileVer; }
        }

        internal string GetRegistrationCode()
        {
            return _activationCodes;
        }

        internal string GetProjectName()
        {
            return _projectName;
        }

        /// <summary>
        /// Web activation values 0 and 2 return 0 without contacting the service.
        /// </summary>
        internal int ApplyWebActivation(string mdlName)
        {
            int webActivation = m_licWrapper.GetWebActivation(mdlName);

            if (webActivation == 0 || webActivation == 2)
                return 0;

            // The window is 5 × 60000 = 300000 ms. After more than that since the window start,
            // the counter resets and the window restarts. Otherwise the counter grows, and once it
            // passes 10 the call is refused. The refusal also restarts the window, so further
            // calls keep failing until five quiet minutes pass.
            if (ApiUtil.ElapsedMilliseconds - m_lastActivatedOn > MINUTES_BETWEEN_LOCKS * 60000)
            {
                m_activationTrials = 0;
                m_lastActivatedOn = ApiUtil.ElapsedMilliseconds;
            }
            else if (++m_activationTrials > MAX_ACTIVATIONS_ALLOWED)
            {
                m_lastActivatedOn = ApiUtil.ElapsedMilliseconds;
                // The pause before throwing slows down repeated attempts.
                Thread.Sleep(1500);
                throw new AuServerException(AuServerError.PROTECTION_WEBACT_FAIL, "Max activation attempts exceeded. Please call Contoso Support.");
            }

            // Uses the local proxy settings and hides the start, progress and result pages, so
            // activation runs without dialogs.
            m_licWrapper.UseLocalIEProxy = true;

            string proj = GetProjectName();
            string regCode = GetRegistrationCode().Replace("<br>", "-");
            m_licWrapper.ShowWAStartPage = m_licWrapper.ShowWAProgressPage = m_licWrapper.ShowWAResultPage = false;

            lpLicStatus lpStat = TryWebActivation(proj, mdlName, regCode, string.Empty);

            // Retries once against the configured service URL, and only when it differs from the
            // current one; the new URL stays set on the wrapper.
            if (lpStat != lpLicStatus.lpLicencePassed)
            {
                string webSrvURL = mServerManager.GetConfigString("mAuServer.WebService", string.Empty);

                if (m_licWrapper.WebServiceURL != webSrvURL)
                {
                    m_licWrapper.WebServiceURL = webSrvURL;
                    lpStat = TryWebActivation(proj, mdlName, regCode, string.Empty);
                }
            }

            // The message reads m_lastStatus, which TryWebActivation has just set to this status
            // through LogLicProtError.
            if (lpStat != lpLicStatus.lpLicencePassed)
                throw new AuServerException(AuServerError.PROTECTION_WEBACT_FAIL, (int)lpStat, "Error in registering the application. Code:\n  '" + GetErrorMessage(m_lastStatus) + "'\n  " + m_licWrapper.WebServiceURL);

            // Recreates the wrapper so the cached license values reflect the activation.
            Uninitialize();
            Initialize(m_showError);
            return (int)lpStat;
        }

        lpLicStatus TryWebActivation(string proj, string module, string regcode, string email)
        {
            lock (_syncLock)
            {
                lpLicStatus lpStat2 = m_licWrapper.WebRegister(proj, module, regcode, email);
                LogLicProtError(lpStat2);

                return lpStat2;
            }
        }

        lpLicStatus TryWebDeactivation(string proj, string module)
        {
            lock (_syncLock)
            {
                lpLicStatus lpStat2 = m_licWrapper.DeactivateLicence(proj, module);
                LogLicProtError(lpStat2);

                return lpStat2;
            }
        }
        #endregion Web-Registration

        #region Web-Deactivation

        /// <summary>
        /// Deactivation proceeds only for web activation values 0 and 2, exactly those activation
        /// skips; any other value returns 0. It has its own counter and window, with the same
        /// limits as activation.
        /// </summary>
        internal int ApplyWebDeactivation(string mdlName)
        {
            int webActivation = m_licWrapper.GetWebActivation(mdlName);

            switch (webActivation)
            {
                case 0:
                case 2:
                    {
                        if (ApiUtil.ElapsedMilliseconds - m_lastDeactivatedOn > MINUTES_BETWEEN_LOCKS * 60000)
                        {
                            m_deactivationTrials = 0;
                            m_lastDeactivatedOn = ApiUtil.ElapsedMilliseconds;
                        }
                        else if (++m_deactivationTrials > MAX_ACTIVATIONS_ALLOWED)
                        {
                            m_lastDeactivatedOn = ApiUtil.ElapsedMilliseconds;
                            Thread.Sleep(1500);
                            throw new AuServerException(AuServerError.PROTECTION_WEBDEACT_FAIL, "Max deactivation attempts exceeded. Please call Contoso Support.");
                        }

                        m_licWrapper.UseLocalIEProxy = true;

                        string proj = GetProjectName();
                        m_licWrapper.ShowWAStartPage = m_licWrapper.ShowWAProgressPage = m_licWrapper.ShowWAResultPage = false;

                        lpLicStatus lpStat2 = TryWebDeactivation(proj, mdlName);
                        if (lpStat2 != lpLicStatus.lpLicencePassed)
                        {
                            string webSrvURL = mServerManager.GetConfigString("mAuServer.WebService", string.Empty);
                            if (m_licWrapper.WebServiceURL != webSrvURL)
                            {
                                m_licWrapper.WebServiceURL = webSrvURL;
                                lpStat2 = TryWebDeactivation(proj, mdlName);
                            }
                        }

                        if (lpStat2 != lpLicStatus.lpLicencePassed)
                            throw new AuServerException(AuServerError.PROTECTION_WEBDEACT_FAIL, (int)lpStat2, "Error in de-registering the application. Code:\n  '" + GetErrorMessage(m_lastStatus) + "'\n  " + m_licWrapper.WebServiceURL);

                        Uninitialize();
                        Initialize(m_showError);
                        return (int)lpStat2;
                    }
                default:
                    return 0;
            }
        }

        #endregion Web-Deactivation

        #endregion Protection Validation

        private void LogLicProtError(lpLicStatus lpStat)
        {
            // Stored before the early return, so m_lastStatus always matches the latest status,
            // including passing ones.
            m_lastStatus = lpStat;
            if (lpStat == lpLicStatus.lpLicencePassed) return;

            lock (_syncLock)
            {                
                string lpMsg = string.Format("Code: {0} ({1})\n  {2}", lpStat.ToString(), (int)lpStat, GetErrorMessage(lpStat));
                // Errors are logged only at debug level 1 or higher, and only when Initialize was
                // asked to show errors.
                if (mServerManager._debugLevel >= 1 && m_showError)
                    mServerManager.Log(lpMsg, ELogMsgType.ERROR);
            }
        }
    }
}
