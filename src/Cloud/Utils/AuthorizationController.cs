/*
 * Gates cloud transfers on flags in the configuration file. It checks them in a fixed order under
 * one lock and, for the first flag that is set, raises an AuthorizationControlException with the
 * matching intervention level. When none is set, it records that authorization succeeded.
 */
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    public class AuthorizationController
    {
        private const string ERROR_MESSAGE_APP_KILLED = "Transmission was suspended";

        private const string ERROR_MESSAGE_APP_DISABLED = "Transmission was temporarily disabled";

        private const string ERROR_MESSAGE_APP_UNINSTALL = "An uninstall was requested";

        private const string ERROR_MESSAGE_APP_DISABLE = "It was requested for the Application to be disabled";

        private const string ERROR_MESSAGE_UNABLE_DOWNLOAD_CONFIG = "Unable to download configuration file";

        /// <summary>
        /// Serializes the checks and the reads of _AUTHENTICATED across threads.
        /// </summary>
        private static object _MUTEX = new object();

        /// <summary>
        /// Only ever set to true here, so after one successful DoAuthorization it stays true even
        /// if a later call throws.
        /// </summary>
        private static bool _AUTHENTICATED;

        /// <summary>
        /// Only a flag read as true counts; false or a missing value passes. When several are set,
        /// the earlier check wins: with both install.appDisable and transfer.stop true, DISABLE is
        /// thrown.
        /// </summary>
        public static void DoAuthorization()
        {
            lock (_MUTEX)
            {
                //1.0 IS AUTHORIZED TO UNINSTALL?
                if (TaConfigurationFile.Instance.ReadBool("install.appUninstall") == true)
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_UNINSTALL, ControlInterventionLevel.UNINSTALL);

                //2.0 IS AUTHORIZED TO DISABLE?
                if (TaConfigurationFile.Instance.ReadBool("install.appDisable") == true)
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_DISABLE, ControlInterventionLevel.DISABLE);

                //3.0 BLOCK ALL UPLOADS COMPLETELY OR
                if (TaConfigurationFile.Instance.ReadBool("transfer.stop") == true)
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_KILLED, ControlInterventionLevel.STOP);

                //4.0 ONLY PREVENT THE CURRENT TRANSMISSION BUT DONT DISABLE UPLOADS
                if (TaConfigurationFile.Instance.ReadBool("transfer.hold") == true)
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_DISABLED, ControlInterventionLevel.HOLD);

                //CONFIGURATION IS CLEAN; READY TO GO
                _AUTHENTICATED = true;
            }
        }
        
        public static bool IsAuthenticated
        {
            get
            {
                lock (_MUTEX)
                {
                    return _AUTHENTICATED;
                }
            }
        }
    }
}
