/*
 * Reports a failed Sectigo call, with a Kind for callers to branch on and a message of the form
 * "Sectigo {operation}: {problem}."
 */
using Renrelia.Hostpanel.Plugins.Sectigo.Domain.Enums;
using System;

namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain.Exceptions
{
    public sealed class SectigoApiException : Exception
    {
        public SectigoApiException(SectigoApiFailureKind kind, string operation, string problem)
            : base($"Sectigo {operation}: {problem}.")
            => Kind = kind;

        public SectigoApiFailureKind Kind { get; }
    }
}
