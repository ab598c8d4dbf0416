/*
 * Reads what the installer left in the configuration: the deployer names, lowered for case-free
 * comparison, and a three-way deployer consent.
 */
using System.Collections.Generic;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Configuration;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Utils
{
    /// <summary>What the installer recorded: the deployers ("install.deployers") and their consent ("install.deployerConsent").</summary>
    public static class TaInstallerUtils
    {
        public static List<string> GetDeployersValueInToLower()
        {
            // A missing setting gives an empty list rather than null. ToLower uses the current
            // culture.
            return (TaConfigurationFile.Instance.ReadList<string>("install.deployers") ?? new List<string>()).Select(deployer => deployer.ToLower()).ToList();
        }

        public static OwnerShipUtils.ConsentEnum HasDeployerConsent
        {
            get
            {
                var consent = TaConfigurationFile.Instance.ReadBool("install.deployerConsent");
                // A null setting maps to CONSENT_UNKNOWN, so an unset flag is not read as a
                // refusal.
                return consent == null ? OwnerShipUtils.ConsentEnum.CONSENT_UNKNOWN
                    : consent.Value ? OwnerShipUtils.ConsentEnum.CONSENT_TRUE : OwnerShipUtils.ConsentEnum.CONSENT_FALSE;
            }
        }
    }
}
