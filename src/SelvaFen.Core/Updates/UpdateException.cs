namespace SelvaFen.Core.Updates;

/// <summary>What went wrong while looking for or fetching an update.</summary>
public enum UpdateProblem { Network, Signature, Download, BadUrl, Invalid }

/// <summary>A check or a download that failed; <see cref="Problem"/> says how.</summary>
public sealed class UpdateException : Exception
{
    /// <summary>
    /// Problem lets callers tell kinds of failure apart without reading the message.
    /// </summary>
    public UpdateException(UpdateProblem problem, string message, Exception? inner = null)
        : base(message, inner) => Problem = problem;

    public UpdateProblem Problem { get; }
}
