// Stand-in for the bus-data importer library's checker (torneTec.Common.BusData.Checker.*).
// The library's own checks are not known: the stand-in runs no check, so its settings change nothing and it finds no failure.
using torneTec.Common.BusData.Checker.Interfaces;
using torneTec.Common.BusData.Importer.Interfaces;
using torneTec.Common.BusData.Model.Interfaces;

namespace torneTec.Common.BusData.Checker.Interfaces
{
    public enum ECheck
    {
        BusDataCheck0000, BusDataCheck0006, BusDataCheck0008, BusDataCheck0009, BusDataCheck0011, BusDataCheck0017,
        BusDataCheck0018, BusDataCheck0022, BusDataCheck0025, BusDataCheck0028, BusDataCheck0030, BusDataCheck0032,
        BusDataCheck0037, BusDataCheck0038, BusDataCheck0041, BusDataCheck0051, BusDataCheck0052, BusDataCheck0053
    }

    public enum ECheckFailureBehavior { Inform, Abort }

    public interface IChecker
    {
        void EnableAllChecks(ECheckFailureBehavior failureBehavior);
        void EnableCheck(ECheck check, ECheckFailureBehavior failureBehavior);
        void DisableCheck(ECheck check);
        // Runs the enabled checks on the imported model; failures come as CheckFailureEventArguments
        // through the importer's ImportMessage (Fatal for checks set to Abort).
        void ExecuteChecks();
    }

    public class CheckFailureEventArguments : MessageEventArguments
    {
        public CheckFailureEventArguments(ECheck failedCheck, int messageId, EMessageSeverity messageSeverity, params object[] messageParameters)
            : base(messageId, messageSeverity, messageParameters)
        {
            FailedCheck = failedCheck;
        }

        public ECheck FailedCheck { get; }
    }
}

namespace torneTec.Common.BusData.Checker.Implementation
{
    public class BusDataChecker : IChecker
    {
        public void EnableAllChecks(ECheckFailureBehavior failureBehavior) { }

        public void EnableCheck(ECheck check, ECheckFailureBehavior failureBehavior) { }

        public void DisableCheck(ECheck check) { }

        public void ExecuteChecks() { }
    }
}
