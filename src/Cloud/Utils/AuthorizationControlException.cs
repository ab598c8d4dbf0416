/*
 * Carries the intervention level an authorization check ended with, so callers can react by level
 * rather than by message.
 */
using System;

namespace IXVEVO.TouchpointAnalyticsClient.API.Cloud.Utils
{
    public class AuthorizationControlException : Exception
    {
        public ControlInterventionLevel InterventionLevel { get; set; }
        
        public AuthorizationControlException(string message, ControlInterventionLevel interventionLevel) : base(message)
        {
            InterventionLevel = interventionLevel;
        }
    }
}
