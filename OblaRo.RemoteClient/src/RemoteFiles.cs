using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.Json;
using OblaRo.Remote;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace OblaRo.RemoteClient;
/// <summary>
/// One entry per remote command id. AckPending stays true until support confirms it received the
/// result.
/// </summary>
public sealed record JournalRecord(string Id, string Text, string Result, string Detail, DateTimeOffset At, bool AckPending = true);
public sealed class RemoteJournal
{
    private readonly Action<JournalRecord[]> save;
    private JournalRecord[] entries;
    public RemoteJournal(Func<JournalRecord[]> load, Action<JournalRecord[]> save)
    {
        this.save = save;
        entries = load() ?? [];
        // Limits match those enforced when writing, so a file outside them is treated as corrupt
        // instead of being trimmed.
        if (entries.Length > 256 || entries.Any(x => x.Id.Length > 128 || x.Text.Length > 254 || x.Detail.Length > 512)) throw new InvalidDataException("Invalid remote journal.");
        // A record still STARTED at load means the process stopped mid-operation; it becomes
        // UNKNOWN so it is never rerun and its result is reported.
        var repaired = entries.Select(x => x.Result == "STARTED" ? x with { Result = "UNKNOWN", Detail = "The previous operation was interrupted. Check the computer before sending a new request.", AckPending = true } : x).ToArray();
        // Saves only when a record actually changed, so opening an intact journal does not rewrite
        // the file.
        if (repaired.Where((x, i) => x != entries[i]).Any()) Store(repaired);
    }
    public static RemoteJournal Open(string folder)
    {
        var path = Path.Combine(folder, "journal.protected");
        return new(() => RemoteProtectedFile.Read<JournalRecord[]>(path), value => RemoteProtectedFile.Write(path, value, false));
    }
    public JournalRecord Find(string id) => entries.FirstOrDefault(x => x.Id == id);
    public void Begin(RemoteCommand command, DateTimeOffset now)
    {
        if (Find(command.command_id) != null) throw new InvalidOperationException("Duplicate remote command.");
        // Entries older than seven days are dropped whenever a new command begins, whether or not
        // their confirmation was delivered.
        var pending = entries.Where(x => x.At > now.AddDays(-7)).ToList();
        // Only confirmed, finished records are evicted to make room; unconfirmed results are never
        // discarded to fit a new one.
        while (pending.Count >= 256)
        {
            int i = pending.FindIndex(x => !x.AckPending && x.Result != "STARTED");
            if (i < 0) throw new InvalidDataException("Remote journal is full. Pending confirmations must be delivered first.");
            pending.RemoveAt(i);
        }
        // The record is saved before any effect runs, so a crash leaves STARTED behind and the
        // command cannot run twice.
        pending.Add(new(command.command_id, command.texto, "STARTED", "Operation recorded before execution.", now));
        Store([.. pending]);
    }
    public RemoteAck Complete(string id, string result, string detail)
    {
        if (result.Length > 40 || detail.Length > 512) throw new InvalidDataException("Invalid remote result.");
        Store([.. entries.Select(x => x.Id == id ? x with { Result = result, Detail = detail, AckPending = true } : x)]);
        return new(id, result, detail);
    }
    /// <summary>
    /// A resent command gets its stored result again, flagged for delivery, without repeating the
    /// effect.
    /// </summary>
    public void Repeat(string id) => Store([.. entries.Select(x => x.Id == id ? x with { AckPending = true } : x)]);
    /// <summary>
    /// STARTED records are held back because they have no outcome yet; at most 20 are sent per
    /// batch.
    /// </summary>
    public RemoteAck[] Pending() => [.. entries.Where(x => x.AckPending && x.Result != "STARTED").Take(20).Select(x => new RemoteAck(x.Id, x.Result, x.Detail))];
    public void Confirm(IEnumerable<string> ids)
    {
        var accepted = ids.ToHashSet(StringComparer.Ordinal);
        // An empty confirmation skips the write.
        if (accepted.Count != 0) Store([.. entries.Select(x => accepted.Contains(x.Id) ? x with { AckPending = false } : x)]);
    }
    private void Store(JournalRecord[] value)
    {
        // Saves first, so memory never holds state that failed to reach disk.
        save(value);
        entries = value;
    }
}
public sealed class RemoteCommandProcessor(RemoteJournal journal, IRemoteEffects effects, Func<bool> authorized = null)
{
    private RemoteJournal journal = journal;
    private IRemoteEffects effects = effects;
    private Func<bool> authorized = authorized;
    public async Task<RemoteAck> HandleAsync(RemoteCommand command, CancellationToken token)
    {
        var prior = journal.Find(command.command_id);
        if (prior != null)
        {
            // A reused id with different text is refused without touching the stored record.
            if (prior.Text != command.texto) return new(command.command_id, "ERROR", "The command identifier was reused with different contents.");
            // Found still STARTED in this run, so its outcome is unknowable; it is closed as
            // UNKNOWN instead of rerun.
            if (prior.Result == "STARTED") return journal.Complete(command.command_id, "UNKNOWN", "The previous operation was interrupted. Check the computer before sending a new request.");
            journal.Repeat(prior.Id);
            return new(prior.Id, prior.Result, prior.Detail);
        }
        journal.Begin(command, DateTimeOffset.UtcNow);
        (string Result, string Detail) outcome;
        try
        {
            token.ThrowIfCancellationRequested();
            // Checked after the journal entry exists, so an expired session is still recorded and
            // cannot be replayed later.
            if (authorized != null && !authorized()) return journal.Complete(command.command_id, "EXPIRED", "The support session expired before the operation began.");
            var (kind, value) = RemoteCommandRules.Parse(command.texto);
            var upper = value.ToUpperInvariant();
            outcome = kind switch
            {
                "STATUS" when upper == "RESTART" => await effects.RestartAsync(token),
                "SCANNER" or "STATUS" => ApplyFlags(kind, value),
                "RUSTDESK" => await effects.RemoteDeskInstallAsync(token),
                "VNC" => await effects.VncInstallAsync(token),
                "REMOTEIP" => await effects.ConnectVncAsync(value, token),
                "CMD" => ("RECORDED", "Command text saved for local review. No shell command was executed."),
                "MESSAGE" => ("RECORDED", "Message saved in this computer's remote support queue."),
                _ => ("ERROR", "The requested operation is not recognized.")
            };
        }
        catch (OperationCanceledException) { throw; }
        catch (InvalidDataException) { outcome = ("ERROR", "The command is invalid."); }
        catch { outcome = ("UNKNOWN", "The operation could not be confirmed. Check the computer before sending a new request."); }
        // Every path that reached Begin ends here or in the expiry branch, replacing STARTED with
        // a final result.
        return journal.Complete(command.command_id, outcome.Result, outcome.Detail);
    }
    private (string,string) ApplyFlags(string kind, string value)
    {
        effects.WriteFlags(RemoteCommandRules.ApplyFlags(effects.ReadFlags(), kind, value));
        if (kind == "STATUS" && value.Equals("UPDATE", StringComparison.OrdinalIgnoreCase))
            return ("RECORDED", "Update requested. Install the verified update locally; this request does not install software.");
        return ("APPLIED", kind == "SCANNER" ? "Scanner setting saved." : "Sign-in setting saved. Any current sale remains open.");
    }
}
