/*
 * Holds a checked request's CSR, names, DCV method and approvers together as one value.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Sectigo.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions;
using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Application
{
    internal sealed record SectigoCheckedRequest(
        SectigoCsr Csr,
        IReadOnlyList<string> Domains,
        CertificateDcvMethod Method,
        IReadOnlyList<string> Approvers)
    {
        /// <summary>
        /// Masks the CSR and gives only the number of names, so logging the record shows neither
        /// the CSR nor the domains, and it leaves out the approvers.
        /// </summary>
        public override string ToString() => $"SectigoCheckedRequest {{ Method = {Method}, Names = {Domains.Count}, Csr = *** }}";
    }
}
