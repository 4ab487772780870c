// Stands in for the host's SDK (Hostpanel.Sdk), which no registry serves: only the members the plugin uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a plugin refused a request.</summary>
public enum PanelRefusalReason
{
    UnsupportedMode,
    UnsupportedProduct,
    InvalidRequest,
    NotIssued,
    NotReady,
    InvalidState,
    DomainRejected,
    CsrRejected,
    DcvRejected,
    InvalidCsr,
    Unavailable,
    CredentialsInvalid,
    AccessDenied,
    TemporarilyUnavailable,
    WaitForResolution,
    RejectedByAuthority,
}

/// <summary>The outcome of a connection test.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    CredentialsRefused,
    CredentialsInvalid,
    Error,
}

/// <summary>The outcome of an operation.</summary>
public enum PanelOperationOutcome
{
    Done,
    AlreadyDone,
    Refused,
    NotFound,
}

/// <summary>The state of an ordered certificate.</summary>
public enum CertificateStatus
{
    Pending,
    Incomplete,
    Active,
    Expired,
    Revoked,
    Cancelled,
    TransactionFailed,
}

/// <summary>How control of a domain is proven.</summary>
public enum CertificateDcvMethod
{
    Email,
    Http,
    Dns,
}

/// <summary>What a certificate's issuer checked.</summary>
public enum CertificateValidationLevel
{
    DomainValidated,
    OrganizationValidated,
    ExtendedValidated,
}

/// <summary>The names a certificate covers.</summary>
public enum CertificateCoverage
{
    SingleDomain,
    MultiDomain,
    Wildcard,
}

/// <summary>Where one validation step stands.</summary>
public enum CertificateValidationStepStatus
{
    Pending,
    Complete,
    Failed,
}
