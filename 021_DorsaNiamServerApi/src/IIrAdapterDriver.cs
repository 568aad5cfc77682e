/*
 * Starts, stops and tests infrared code learning per device, each call returning a success flag.
 */
namespace DorsaNia.mServer.Api {
    public interface IIrAdapterDriver {
        bool IsInLearningMode { get; }
        bool StartIrLearning(AbstractDevice devrec);
        bool StopIrLearning(AbstractDevice devrec);
        bool TestIrCode(AbstractDevice devrec, string ccfCode);
    }
}
