namespace BingBongAI.Ai;

/// <summary>
/// The kind of failure of a chat request.
/// </summary>
internal enum ChatErrorKind
{
    /// <summary>Server unreachable or other connection failure.</summary>
    Unreachable,

    /// <summary>The request got no answer in time.</summary>
    Timeout,

    /// <summary>The key was rejected.</summary>
    Unauthorized,

    /// <summary>The account has no balance.</summary>
    NoBalance,

    /// <summary>The address was not found.</summary>
    NotFound,

    /// <summary>The service's rate limit was hit.</summary>
    RateLimited,

    /// <summary>The service had a server-side fault.</summary>
    ServerError,

    /// <summary>The request itself was rejected as malformed.</summary>
    BadRequest,

    /// <summary>The request was refused for another reason.</summary>
    Refused,

    /// <summary>The service answered in an unexpected shape.</summary>
    BadResponse,
}
