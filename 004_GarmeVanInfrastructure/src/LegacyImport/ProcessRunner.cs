/*
 * Runs an external program with a separate argument list and optional environment overrides,
 * optionally capturing stdout and stderr as UTF-8 text. The caller's token and the timeout are
 * combined into one token. When that token fires, the whole process tree is killed. Caller
 * cancellation then surfaces as OperationCanceledException, while an expired timeout surfaces as
 * TimeoutException.
 */
using System.Diagnostics;
using System.Text;

namespace GarmeVan.Infrastructure.LegacyImport;

internal static class ProcessRunner
{
    public sealed record Result(int ExitCode, string StdOut, string StdErr);

    /// <summary>
    /// Süreci zaman aşımıyla çalıştırır. Zaman aşımında (ve iptalde) süreç ve çocukları öldürülür.
    /// </summary>
    public static async Task<Result> RunAsync(
        string exe,
        IEnumerable<string> args,
        IDictionary<string, string>? env,
        TimeSpan timeout,
        CancellationToken ct,
        bool redirect = true)
    {
        // UseShellExecute must be false for stream redirection and for the Environment overrides
        // to take effect.
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = redirect,
            RedirectStandardError = redirect,
        };

        if (redirect)
        {
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
        }

        foreach (string arg in args)
        {
            // ArgumentList passes each argument as a separate item, so paths containing spaces
            // need no manual quoting.
            psi.ArgumentList.Add(arg);
        }

        if (env is not null)
        {
            foreach ((string key, string value) in env)
            {
                // Overrides are added on top of the inherited environment rather than replacing
                // it.
                psi.Environment[key] = value;
            }
        }

        using Process process = Process.Start(psi)
            ?? throw new InvalidOperationException($"{Path.GetFileName(exe)} başlatılamadı.");

        // Çıktıyı biriktir: büyük çıktı süreci kilitlemesin.
        Task<string> stdoutTask = redirect ? process.StandardOutput.ReadToEndAsync(ct) : Task.FromResult(string.Empty);
        Task<string> stderrTask = redirect ? process.StandardError.ReadToEndAsync(ct) : Task.FromResult(string.Empty);

        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked token fires when either the caller cancels or the timeout elapses.
        cts.CancelAfter(timeout);

        try
        {
            // Caller cancellation also lands here and is reported as OperationCanceledException,
            // not as a TimeoutException.
            await process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception)
            {
                // Zaten bitmiş veya yetki yok.
            }

            // If the caller's own token is cancelled, OperationCanceledException is rethrown; only
            // otherwise was it the timeout.
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{Path.GetFileName(exe)} {timeout.TotalSeconds:N0} saniyede bitmedi.");
        }

        int exitCode = process.ExitCode;
        // The output tasks are awaited after the exit, so the full text is collected; with
        // redirect off, both strings are empty.
        string stdout = await stdoutTask;
        string stderr = await stderrTask;
        return new Result(exitCode, stdout, stderr);
    }
}
