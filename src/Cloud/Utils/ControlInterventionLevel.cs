/*
 * NONE is zero, so it is the value of any unset field of this type.
 */
namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils {
    //Indicates level of intervention to the sender app. Levels include hold, stop, uninstall and disable
    public enum ControlInterventionLevel {
        NONE, HOLD, STOP, UNINSTALL, DISABLE
    }
}
