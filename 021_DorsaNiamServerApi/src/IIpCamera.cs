/*
 * Adds a settable network endpoint and write-only login settings to the camera contract.
 */
namespace DorsaNia.mServer.Api {
    using System.Net;

    public interface IIpCamera : ICamera {
        IPEndPoint CamEndPoint { get; set; }
        string UserName { set; }
        string Password { set; }
        bool UseAnonymous { set; }
        void UpdateCamProps();
    }
}
