/*
 * FingerprintCandidate holds an employee's fingerprint template, and disposing it zeroes the
 * stored array. FingerprintIdleException signals that no fingerprint arrived, as an IOException.
 */
using System.IO;

namespace OblaRo.Core;

public sealed class FingerprintCandidate : IDisposable
{
    public FingerprintCandidate(int employeeId, byte[] template)
    {
        EmployeeId = employeeId;
        Template = template;
    }

    public int EmployeeId { get; }
    public byte[] Template { get; }
    public void Dispose() => Array.Clear(Template);
}

public sealed class FingerprintIdleException : IOException
{
    public FingerprintIdleException()
        : base("No fingerprint was received. Try again or use your access key.")
    {
    }
}
