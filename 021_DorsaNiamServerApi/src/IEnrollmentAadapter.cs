namespace DorsaNia.mServer.Api
{
   public interface IEnrollmentAadapter 
   {
      bool CanEnroll { get; }
      string DevicesAddressList { get; }

      /// <summary>
      /// Each Begin call has a matching Abort call.
      /// </summary>
      void BeginDeviceEnrollment();
      void AbortDeviceEnrollment();

      void BeginDeviceUnenrollment();
      void AbortDeviceUnenrollment();   // because we already know the device address
   }
}
