/*
 * Builds the validation steps shown for an order. There is one step per domain in the DCV plan,
 * each carrying the HTTP file or DNS CNAME details that the plan's token produces. With no plan, a
 * single bare step is built instead. Each step's status combines the order's lifecycle status with
 * either a per-name DCV result or the order-wide DCV code.
 */
using Hostpanel.Sdk.Plugins.Certificates;
using Hostpanel.Sdk.Plugins.Enums;
using System.Collections.Generic;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain
{
    /// <summary>
    /// A Sectigo order carries one DCV method for all of its names, so the steps a customer sees
    /// are that method's record once for every domain the order covers.
    /// </summary>
    public static class SectigoValidationSteps
    {
        /// <summary>
        /// Sectigo reports <c>-1</c> for a name that never needed proof and <c>1</c> for one it
        /// has accepted.
        /// </summary>
        private const int DcvCompleted = 1;

        /// <summary>
        /// Only these two codes count as done. Zero, any other number and null leave a step pending
        /// or failed.
        /// </summary>
        private const int DcvNotRequired = -1;

        public static bool IsComplete(int? dcvStatus) =>
            dcvStatus is DcvCompleted or DcvNotRequired;

        public static IReadOnlyList<CertificateValidationStep> Build(
            SectigoDcvPlan? plan,
            CertificateStatus status,
            int? dcvStatus = null,
            IReadOnlyList<SectigoDomainDcv>? names = null)
        {
            // With no plan there is no domain or method to show, so a single step with a null
            // domain and method still carries the status taken from the order-wide code.
            if (plan is null)
                return [new CertificateValidationStep(null, null, StepStatus(status, dcvStatus, null))];

            return plan.Domains
                .Select(domain => Step(plan, domain,
                    StepStatus(status, dcvStatus, names?.FirstOrDefault(name => name.Domain == domain))))
                .ToList();
        }

        private static CertificateValidationStep Step(
            SectigoDcvPlan plan, string domain, CertificateValidationStepStatus stepStatus)
        {
            // Only the HTTP URL and the CNAME host use the authorization form of the domain. The
            // content and the target come from the token alone, so they are the same for every
            // domain. Methods other than Http and Dns get the bare step.
            var authorization = SectigoDomainNames.AuthorizationDomain(domain);
            var step = new CertificateValidationStep(domain, plan.Method, stepStatus);
            return plan.Method switch
            {
                CertificateDcvMethod.Http => step with
                {
                    HttpUrl = plan.Token.HttpUrl(authorization),
                    HttpContent = plan.Token.HttpContent()
                },
                CertificateDcvMethod.Dns => step with
                {
                    CnameHost = plan.Token.CnameHost(authorization),
                    CnameTarget = plan.Token.CnameTarget()
                },
                _ => step
            };
        }

        private static CertificateValidationStepStatus StepStatus(
            CertificateStatus status, int? dcvStatus, SectigoDomainDcv? name)
        {
            // Issued status is checked first: an Active, Revoked or Expired order marks every step
            // complete, whatever the DCV codes say.
            if (SectigoStatuses.WasIssued(status))
                return CertificateValidationStepStatus.Complete;

            // A matched name's own flag overrides the order-wide code. For example, dcvStatus -1
            // with a matched name that is not validated gives Pending on a Pending order.
            if (name is not null ? name.IsValidated : IsComplete(dcvStatus))
                return CertificateValidationStepStatus.Complete;

            // Unvalidated steps fail only when the order ended without a certificate. For example,
            // TransactionFailed with dcvStatus 0 gives Failed, and every other case stays Pending.
            return SectigoStatuses.EndedWithoutCertificate(status)
                ? CertificateValidationStepStatus.Failed
                : CertificateValidationStepStatus.Pending;
        }
    }
}
