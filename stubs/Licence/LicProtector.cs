// STAND-IN for the licence component LicProtector.dll (COM, interface IlpLicprotector), which the
// installer registers on Windows and which cannot be loaded here. It answers as an unpaid evaluation
// copy whose evaluation has expired: the licence file is readable, the module is a demo with 0 days
// left, validation says "demo licence expired", and every activation, key or web registration is
// refused. It reads no key and makes none. Compiled into the server library (see its csproj).
using System;
using System.Net.NetworkInformation;

namespace DorsaNia.mServer.Lib.Pro
{
    internal interface IlpLicprotector
    {
        bool CheckSysdateChanged { get; set; }
        bool CheckLicChanged { get; set; }
        bool SysdateChanged { get; }
        bool UseLocalIEProxy { get; set; }
        bool ShowWAStartPage { get; set; }
        bool ShowWAProgressPage { get; set; }
        bool ShowWAResultPage { get; set; }
        string WebServiceURL { get; set; }
        lpLicStatus Prepare(string licFile, string key);
        string GetVal(string module, string tag);
        string GetCustomer();
        int GetLicFileVersion();
        int RemainingDays(string module);
        int GetWebActivation(string module);
        string GetTagValue(string module);
        string ModuleName(string module);
        int GetLicFileID();
        string GetInstCode(lpCopyProtect type);
        void Quit();
        string GetErrorMessage(lpLicStatus status);
        lpLicStatus Validate(string module, string extra, bool check);
        lpLicStatus ValidatesYes(string module);
        lpLicStatus ApplyActivationKey(string key);
        lpLicStatus WebRegister(string project, string module, string regCode, string email);
        lpLicStatus DeactivateLicence(string project, string module);
    }

    internal sealed class LicProtector : IlpLicprotector
    {
        public bool CheckSysdateChanged { get; set; }
        public bool CheckLicChanged { get; set; }
        public bool SysdateChanged { get { return false; } }
        public bool UseLocalIEProxy { get; set; }
        public bool ShowWAStartPage { get; set; }
        public bool ShowWAProgressPage { get; set; }
        public bool ShowWAResultPage { get; set; }
        public string WebServiceURL { get; set; }

        public lpLicStatus Prepare(string licFile, string key) { return lpLicStatus.lpLicencePassed; }
        // "DMO": the copy is a demo; no other value is set.
        public string GetVal(string module, string tag) { return tag == "DMO" ? bool.TrueString : string.Empty; }
        public string GetCustomer() { return string.Empty; }
        public int GetLicFileVersion() { return 0; }
        public int RemainingDays(string module) { return 0; }
        // 1: not activated over the web yet (0 would mean no web activation, 2 already activated).
        public int GetWebActivation(string module) { return 1; }
        public string GetTagValue(string module) { return string.Empty; }
        public string ModuleName(string module) { return module; }
        public int GetLicFileID() { return 0; }

        public string GetInstCode(lpCopyProtect type)
        {
            if (type == lpCopyProtect.lpCPHostname)
                return Environment.MachineName;
            if (type == lpCopyProtect.lpCPMACAddress)
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    if (ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        return ni.GetPhysicalAddress().ToString();
            return "0";
        }

        public void Quit() { }

        public string GetErrorMessage(lpLicStatus status)
        {
            switch (status)
            {
                case lpLicStatus.lpDemoLicenceExpired: return "demo licence expired";
                case lpLicStatus.lpInvalidLicence: return "activation key refused";
                case lpLicStatus.lpwUnknownProject: return "web registration refused";
                case lpLicStatus.lpwDeactivationNotPossible: return "web deactivation refused";
            }
            return status.ToString();
        }

        public lpLicStatus Validate(string module, string extra, bool check) { return lpLicStatus.lpDemoLicenceExpired; }
        public lpLicStatus ValidatesYes(string module) { return lpLicStatus.lpDemoLicenceExpired; }
        public lpLicStatus ApplyActivationKey(string key) { return lpLicStatus.lpInvalidLicence; }
        public lpLicStatus WebRegister(string project, string module, string regCode, string email) { return lpLicStatus.lpwUnknownProject; }
        public lpLicStatus DeactivateLicence(string project, string module) { return lpLicStatus.lpwDeactivationNotPossible; }
    }
}
