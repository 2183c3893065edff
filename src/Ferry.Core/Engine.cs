using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ferry.Core;

/// <summary>
/// The part of Ferry that is not the interface: it keeps the jobs, decides when each is due, runs
/// them one at a time, and wakes up when a drive arrives.
///
/// Runs execute on their own thread, FIFO, never more than one at once. Everything the interface
/// reads is returned as a snapshot already copied out under the lock, so the UI thread never
/// iterates a list another thread is changing.
/// </summary>
public sealed class Engine : IDisposable
{
    /// <summary>
    /// Guards _jobs, _status, _queue, _current and _watchers; the lock is reentrant, so helpers
    /// that take it may be called while it is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, JobStatus> _status = [];
    private readonly LinkedList<Work> _queue = new();
    private readonly List<Job> _jobs;
    private readonly Dictionary<string, List<FileSystemWatcher>> _watchers = [];
    private readonly AutoResetEvent _wake = new(false);
    /// <summary>
    /// The same gate is handed to every run's CopyControl, so pausing here stops a copy mid-file.
    /// </summary>
    private readonly ManualResetEventSlim _go = new(true);   // signalled unless paused
    private readonly CancellationTokenSource _stop = new();
    private Work? _current;
    private Thread? _worker, _ticker;
    private long _startedAt, _ticks;
    /// <summary>
    /// Changed outside the lock; readers only compare it with what they saw last time.
    /// </summary>
    private int _rev;

    /// Checked before anything copies. Answers true unless the licence check is plugged in here.
    public Func<bool> Allowed = () => true;

    /// Tests make these short. Production waits before the first pass after launch.
    public int StartDelayMs = 20_000;
    public int RetryDelayMs = 2500;

    public readonly Db Data;
    public Settings Settings { get; private set; }

    /// <summary>A copy of the job list taken under the lock, so the interface can go through it
    /// while worker threads change the original.</summary>
    public List<Job> Jobs()
    {
        lock (_gate) return new(_jobs);
    }
    public Job? Find(string id) { lock (_gate) return _jobs.FirstOrDefault(j => j.Id == id); }

    public JobStatus Status(string id)
    {
        // Creates the entry on first use, so callers always get a live status object that later
        // changes show through.
        lock (_gate) return _status.TryGetValue(id, out var s) ? s : _status[id] = new();
    }

    /// <summary>Whatever the interface should redo its layout for. Changes when a run starts or
    /// finishes, a job is added, or a drive comes and goes.</summary>
    public int Revision => _rev;
    public bool Running => _worker != null;

    /// <summary>Called on a worker thread when a run needs telling about. The UI marshals it to the
    /// dispatcher; anything else that cares subscribes here rather than being called directly.</summary>
    public Action<Note>? Notify;

    /// Opens a shadow copy for jobs that read through one.
    public Func<string, ShadowSession>? OpenShadow;

    public Engine(Db data)
    {
        Data = data;
        Settings = data.LoadSettings();
        _jobs = data.Jobs();
        // The saved pause is restored before any worker can start copying.
        if (Settings.Paused) _go.Reset();

        // A run cut off when the machine was switched off or signed out. Whatever it had finished
        // it had copied and committed atomically, so the next run carries on from where it stopped.
        // Saying what happened is kinder than leaving it looking as though it failed.
        foreach (var run in data.UnfinishedRuns())
        {
            // The real end time is unknown, so the start time stands in for it.
            run.Ended = run.Started;
            run.Result = "Interrupted";
            run.Message = "Ferry was closed, or Windows shut down or signed out, while this run was under way. Files already copied are complete; the run carries on from where it stopped.";
            data.SaveRun(run);
            if (_jobs.FirstOrDefault(j => j.Id == run.JobId) is { } job)
            {
                job.R.ResumePending = true;
                job.R.LastResult = run.Result;
                job.R.LastMessage = run.Message;
                data.SaveJob(job);
            }
        }
    }

    // ------------------------------------------------------------------
    // Settings, jobs
    // ------------------------------------------------------------------

    public void UpdateSettings(Action<Settings> change)
    {
        // The change runs under the lock, so it must not call back into anything that waits on
        // another thread.
        lock (_gate) { change(Settings); Data.SaveSettings(Settings); }
        _rev++;
    }

    /// <summary>
    /// Save a job being created or edited. Changing anything the comparison depends on forgets the
    /// approval the job had, so the next run reviews first - which is what you expect after
    /// changing where it puts things.
    /// </summary>
    public string? SaveJob(Job edited)
    {
        edited.Name = edited.Name.Trim();
        edited.Source = Paths.Tidy(edited.Source);
        edited.Dest = Paths.Tidy(edited.Dest);

        lock (_gate)
        {
            // Checked against the other jobs before anything about this one changes.
            var problem = Volumes.Check(edited, _jobs);
            if (problem != null) return problem;

            var existing = _jobs.FirstOrDefault(j => j.Id == edited.Id);
            // Keep the recorded identity when the place did not move, so adopting it is harmless.
            edited.SourceVol = existing != null && existing.Source.Equals(edited.Source, StringComparison.OrdinalIgnoreCase)
                ? existing.SourceVol
                : Volumes.Identify(Volumes.RootOf(edited.Source))?.Ref;
            edited.DestVol = existing != null && existing.Dest.Equals(edited.Dest, StringComparison.OrdinalIgnoreCase)
                ? existing.DestVol
                : Volumes.Identify(Volumes.RootOf(edited.Dest))?.Ref;
            if (existing != null)
            {
                // Runtime history carries over on an edit; only a new job gets a fresh one.
                edited.R = existing.R;
                _jobs[_jobs.IndexOf(existing)] = edited;
            }
            else
            {
                edited.R = new JobRuntime { Created = Clock.Now, LastSched = Clock.Now };
                _jobs.Add(edited);
            }
            // A schedule change puts the next run at a full interval from now, not before an
            // interval that has already gone by - otherwise a pass can run on the spot.
            if (existing == null || JsonSerializer.Serialize(existing.Trigger) != JsonSerializer.Serialize(edited.Trigger))
                edited.R.LastSched = Clock.Now;
            Data.SaveJob(edited);

            // The status is reset, so warnings and held plans from before the edit are dropped.
            var s = Status(edited.Id);
            s.Attention = "";
            s.PendingPlan = null;
            s.ReviewNoted = false;
            s.Known = false;
        }
        // Rebuilds every watcher, since the edit may have moved folders or switched continuous
        // watching on or off.
        Watch();
        _rev++;
        return null;
    }

    public void DeleteJob(string id)
    {
        // Cancel first, so nothing queued or running outlives the job's removal.
        Cancel(id);
        lock (_gate) { _jobs.RemoveAll(j => j.Id == id); _status.Remove(id); Data.DeleteJob(id); }
        Watch();
        _rev++;
    }

    /// <summary>
    /// Forget what a job knew about the two folders, so the next run compares from scratch rather
    /// than against an old snapshot.
    /// </summary>
    public void ForgetState(string id)
    {
        lock (_gate)
        {
            var job = _jobs.FirstOrDefault(j => j.Id == id);
            if (job == null) return;
            Data.ClearSync(id);
            job.R.ApprovedHash = "";
            job.R.ResumePending = false;
            Data.SaveJob(job);
        }
        _rev++;
    }

    public void SetEnabled(string id, bool on)
    {
        lock (_gate)
        {
            var job = _jobs.FirstOrDefault(j => j.Id == id);
            if (job == null) return;
            job.Enabled = on;
            if (on) job.R.LastSched = Clock.Now;
            Data.SaveJob(job);
        }
        Watch();
        _rev++;
    }

    // ------------------------------------------------------------------
    // Export / import. Definitions only, as JSON - nothing that could run as code.
    // ------------------------------------------------------------------

    private sealed class ExportFile
    {
        public string Ferry { get; set; } = "job definitions";
        public int Format { get; set; } = 1;
        public string Exported { get; set; } = "";
        public List<Job> Jobs { get; set; } = [];
    }

    private static readonly JsonSerializerOptions ExportJson = new()
    {
        WriteIndented = true, Converters = { new JsonStringEnumConverter() },
    };

    public string ExportJobs()
    {
        var file = new ExportFile { Exported = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
        foreach (var j in Jobs())
        {
            var copy = j.Clone();
            copy.R = new JobRuntime();   // history and versions are not the thing being shared
            file.Jobs.Add(copy);
        }
        return JsonSerializer.Serialize(file, ExportJson);
    }

    /// <summary>Returns how many came in and what was wrong with the rest.</summary>
    public (int Imported, List<string> Problems) ImportJobs(string json)
    {
        var problems = new List<string>();
        ExportFile? file;
        try { file = JsonSerializer.Deserialize<ExportFile>(json, ExportJson); }
        catch (Exception ex) { return (0, ["That is not a Ferry job file: " + ex.Message]); }
        if (file?.Jobs == null || file.Jobs.Count == 0) return (0, ["The file holds no jobs."]);

        var n = 0;
        foreach (var j in file.Jobs)
        {
            // A fresh id makes SaveJob treat every imported job as new, never overwriting an
            // existing one.
            j.Id = Guid.NewGuid().ToString("N");
            var named = j.Name.Trim() is "" ? "Imported job" : j.Name.Trim();
            // Rebuilt on each pass, so names taken earlier in the same file count. Example: with
            // "Photos" taken, two imports become "Photos (2)" and "Photos (3)".
            var taken = Jobs().Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            j.Name = named;
            for (var k = 2; taken.Contains(j.Name); k++) j.Name = $"{named} ({k})";
            if (SaveJob(j) is { } bad) problems.Add(named + ": " + bad);
            else n++;
        }
        return (n, problems);
    }

    // ------------------------------------------------------------------
    // Running: one at a time, FIFO, never overlapping.
    // ------------------------------------------------------------------

    private sealed class Work
    {
        public string JobId = "";
        public string Trigger = "By hand";
        public Plan? Plan;
        public bool GuardApproved;
        public bool CompareOnly;
        public TaskCompletionSource<Plan>? Done;
        public readonly CancellationTokenSource Cts = new();
        public readonly RunProgress Progress = new();
    }

    /// <summary>
    /// Compare-only work does not count as busy. Call with _gate held.
    /// </summary>
    private bool Busy(string id) =>
        _current is { CompareOnly: false } w && w.JobId == id ||
        _queue.Any(w => w.JobId == id && !w.CompareOnly);

    private void Enqueue(Work w, bool first = false)
    {
        lock (_gate)
        {
            if (first) _queue.AddFirst(w); else _queue.AddLast(w);
            // A job that is already running keeps its "Running" state rather than showing
            // "Queued".
            if (!w.CompareOnly && _current?.JobId != w.JobId) Status(w.JobId).State = "Queued";
        }
        _rev++;
        _wake.Set();
    }

    /// <summary>Compare without copying anything.  Never blocked by the schedule or a drive being
    /// away - the destination being offline just means that side shows empty.</summary>
    public Task<Plan> Compare(string id)
    {
        // Continuations run asynchronously so an awaiting caller never runs on the worker thread
        // inside its loop.
        var w = new Work { JobId = id, CompareOnly = true, Done = new(TaskCreationOptions.RunContinuationsAsynchronously) };
        if (!Allowed())
        {
            w.Done.SetResult(new Plan { JobId = id, Error = "The trial has ended and there is no licence, so jobs do not run." });
            return w.Done.Task;
        }
        // Compares go to the front, ahead of queued runs.
        Enqueue(w, first: true);
        return w.Done.Task;
    }

    /// <summary>Carry out the plan the interface already examined, rather than comparing again.</summary>
    public bool RunApproved(string id, Plan plan)
    {
        if (!Allowed()) return false;   // the screen that was showing the plan can outlive the licence
        lock (_gate) if (Busy(id)) return false;
        Enqueue(new Work { JobId = id, Plan = plan, GuardApproved = true });
        return true;
    }

    /// <summary>"locked" when the build has no licence, "gone" when the job was deleted,
    /// "review" when the job is waiting for a Compare that must be approved before it copies,
    /// "busy" when it is already running or queued, and "ok" when it was queued.</summary>
    public string RunNow(string id, string trigger = "By hand")
    {
        if (!Allowed()) return "locked";
        lock (_gate)
        {
            var j = _jobs.FirstOrDefault(j => j.Id == id);
            if (j == null) return "gone";
            if (j.NeedsReview) return "review";
            if (Busy(id)) return "busy";
        }
        Enqueue(new Work { JobId = id, Trigger = trigger });
        return "ok";
    }

    /// <summary>Queue every runnable job. Returns how many queued and how many were waiting for a
    /// Compare - reported separately, so a silent no-op is the one thing this cannot be.</summary>
    public (int Queued, int NeedsReview) RunAll()
    {
        var queued = 0; var review = 0;
        foreach (var j in Jobs().Where(j => j.Enabled))
            switch (RunNow(j.Id))
            {
                case "ok": queued++; break;
                // "busy" and "gone" count toward neither total.
                case "review": review++; Status(j.Id).Attention = "review"; break;
            }
        return (queued, review);
    }

    public void Cancel(string id)
    {
        lock (_gate)
        {
            // Awaiting Compare callers see their task cancelled rather than waiting for ever.
            foreach (var w in _queue.Where(w => w.JobId == id).ToList()) { _queue.Remove(w); w.Done?.TrySetCanceled(); }
            // The running work stops through its token; WorkLoop's finally then puts the state
            // back.
            if (_current?.JobId == id) _current.Cts.Cancel();
            else if (_status.TryGetValue(id, out var s) && s.State == "Queued") s.State = "Idle";
        }
        _rev++;
    }

    public bool Paused
    {
        get => Settings.Paused;
        // Settings are saved first; resetting the gate makes the next Pace block.
        set { UpdateSettings(s => s.Paused = value); if (value) _go.Reset(); else _go.Set(); }
    }

    public string? CurrentJob { get { lock (_gate) return _current is { CompareOnly: false } ? _current.JobId : null; } }
    public bool AnyAttention
    {
        get
        {
            lock (_gate) return _status.Values.Any(s => s.Attention != "")
                || _jobs.Any(j => j.Enabled && j.R.LastResult is "Failed" or "Interrupted" or "Completed with problems");
        }
    }

    public bool Working { get { lock (_gate) return _current != null || _queue.Count > 0; } }

    // ------------------------------------------------------------------
    // The worker, the clock and the drive watcher
    // ------------------------------------------------------------------

    /// <summary>Start the worker, the clock and the drive watchers. Callers that only want to run
    /// a job, or ask what one would do, pass false and get no clock.</summary>
    public void Start(bool clock = true)
    {
        // A second Start does nothing.
        if (_worker != null) return;
        // StartDelayMs is measured from this moment.
        _startedAt = Environment.TickCount64;
        _worker = new Thread(WorkLoop) { IsBackground = true, Name = "Ferry runs" };
        _worker.Start();
        if (clock)
        {
            _ticker = new Thread(TickLoop) { IsBackground = true, Name = "Ferry schedule" };
            _ticker.Start();
        }
        Watch();
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_gate)
        {
            _current?.Cts.Cancel();
            foreach (var list in _watchers.Values) foreach (var w in list) w.Dispose();
            _watchers.Clear();
        }
        // Opening the gate and setting the wake event release a worker held in either wait, so the
        // bounded Join can finish.
        _go.Set();
        _wake.Set();
        _worker?.Join(8000);
    }

    private void WorkLoop()
    {
        while (!_stop.IsCancellationRequested)
        {
            Work? w;
            // Dequeue and _current change in one lock, so Busy never sees the work in neither
            // place.
            lock (_gate) { w = _queue.First?.Value; if (w != null) _queue.RemoveFirst(); _current = w; }
            // The one-second timeout lets the loop notice a stop even with no wake.
            if (w == null) { _wake.WaitOne(1000); continue; }

            var job = Find(w.JobId);
            var st = Status(w.JobId);
            try
            {
                // The continue still passes through finally, so the state is reset.
                if (job == null || !Allowed())
                { w.Done?.TrySetResult(new Plan { JobId = w.JobId, Error = "The trial has ended and there is no licence, so jobs do not run." }); continue; }

                st.Progress = w.Progress;
                st.State = w.CompareOnly ? "Comparing" : "Running";
                _rev++;
                if (w.CompareOnly)
                {
                    using var cs = CancellationTokenSource.CreateLinkedTokenSource(w.Cts.Token, _stop.Token);
                    try { w.Done!.TrySetResult(Runner.Compare(job, Data, cs.Token, text => w.Progress.Current = text)); }
                    catch (OperationCanceledException) { w.Done!.TrySetCanceled(); }
                    // A compare can change the job's runtime, so the current job is saved
                    // afterwards.
                    lock (_gate) SaveCurrent(job.Id);
                    continue;
                }
                RunJob(job, st, w);
            }
            catch (Exception ex)
            {
                Log.Write("Work: " + ex);
                w.Done?.TrySetException(ex);
            }
            finally
            {
                // Another queued run of the same job keeps it showing "Queued".
                lock (_gate) { _current = null; st.Progress = null; st.State = _queue.Any(q => q.JobId == w.JobId && !q.CompareOnly) ? "Queued" : "Idle"; }
                _rev++;
            }
        }
    }

    private void RunJob(Job job, JobStatus st, Work w)
    {
        using var cs = CancellationTokenSource.CreateLinkedTokenSource(w.Cts.Token, _stop.Token);
        var options = new RunOptions
        {
            Trigger = w.Trigger,
            Plan = w.Plan,
            GuardApproved = w.GuardApproved,
            Progress = w.Progress,
            RetryDelayMs = RetryDelayMs,
            Control = new CopyControl { Ct = cs.Token, Go = _go },
            StopBetweenFiles = () => Allowed() ? null
                : "The trial ended while this run was under way, so it stopped after the file it was copying. Nothing was left half-copied.",
            OpenShadow = job.ShadowCopy ? OpenShadow : null,
        };
        // Changes seen from now on land in DirtyInRun instead, since the watcher checks for the
        // "Running" state.
        st.Dirty = false;
        st.DirtyInRun = false;

        var outcome = Runner.Run(job, Data, options);
        var rec = outcome.Record;
        var notes = new List<Note>();

        lock (_gate)
        {
            if (outcome.NeedsApproval)
            {
                // The note goes out only on the first move into "approve", not on every held run.
                var was = st.Attention == "approve";
                st.Attention = "approve";
                st.AttentionText = rec.Message;
                st.PendingPlan = outcome.Plan;
                job.R.LastResult = rec.Result;
                job.R.LastMessage = rec.Message;
                SaveCurrent(job.Id);
                if (!was) notes.Add(new Note { Kind = "approve", JobId = job.Id,
                    Title = job.Name + " is waiting for your OK",
                    Message = "This run would remove or replace an unusually large share of the files. Open Ferry to see the numbers." });
            }
            else
            {
                st.Attention = "";
                st.PendingPlan = null;
                var r = job.R;
                r.LastRun = rec.Started; r.LastResult = rec.Result; r.LastMessage = rec.Message;
                r.LastDuration = rec.Ms; r.LastSpeed = rec.Speed;

                var clean = rec.Result is "Completed" or "Completed with problems" or "Nothing to do";
                if (clean)
                {
                    r.LastOk = rec.Ended;
                    r.OverdueNoted = 0;
                    r.ResumePending = false;
                    if (outcome.Plan is { } pl) { r.Files = pl.SrcFiles; r.Bytes = pl.SrcBytes; }
                    if (w.Plan != null)
                    {
                        // A job that was handed its own plan to approve has now carried out exactly
                        // that, so everything it showed is in order.
                        r.ApprovedHash = job.Hash();
                        st.ReviewNoted = false;
                    }
                }
                else
                {
                    // A run cut off because a drive went away, the licence lapsed or Ferry was
                    // closing carries on when it can. A hand-run that never got as far as a plan
                    // does not.
                    r.ResumePending = (outcome.Disconnected && (w.Trigger != "By hand" || outcome.Plan != null))
                        || rec.Result == "Stopped" && (!Allowed() || _stop.IsCancellationRequested);
                }

                // After a clean run with files in use, retry 600,000 clock units later, at most
                // three times; the count resets only when a run finds nothing in use.
                if (clean && outcome.InUse.Count > 0 && r.Retries < 3)
                {
                    r.RetryAt = Clock.Now + 600_000;
                    r.Retries++;
                }
                else
                {
                    r.RetryAt = 0;
                    if (outcome.InUse.Count == 0) r.Retries = 0;
                }

                // Old versions are cleared only after a clean run and while the licence holds.
                if (clean && Allowed()) Expire(job);
                (r.VersionCount, r.VersionBytes) = Data.VersionTotals(job.Id);
                SaveCurrent(job.Id);

                // A changes-triggered pass that did nothing and skipped nothing leaves no run
                // record.
                if (rec.Result == "Nothing to do" && w.Trigger == "Files changed" && rec.Skipped == 0)
                    Data.DeleteRun(rec.Id);

                if (rec.Result is "Failed" or "Completed with problems")
                {
                    if (Settings.NotifyFailed) notes.Add(new Note { Kind = "failed", JobId = job.Id,
                        Title = rec.Result == "Failed" ? job.Name + " did not run" : job.Name + " finished with problems",
                        Message = Short(rec.Message) });
                }
                else if (rec.Result == "Completed")
                {
                    if (w.Trigger == "Drive connected" && Settings.NotifySafeToRemove)
                        notes.Add(new Note { Kind = "safe", JobId = job.Id, Title = job.Name + " is done",
                            Message = "Everything has been written to the drive. It is safe to remove it now." });
                    else if (Settings.NotifyFinished)
                        notes.Add(new Note { Kind = "finished", JobId = job.Id, Title = job.Name + " finished", Message = Short(rec.Message) });
                }
                else if (rec.Result == "Nothing to do" && w.Trigger == "Drive connected" && Settings.NotifySafeToRemove)
                    notes.Add(new Note { Kind = "safe", JobId = job.Id, Title = job.Name + " is up to date",
                        Message = "Nothing needed copying. It is safe to remove the drive." });

                if (rec.Conflicts > 0 && Settings.NotifyConflicts)
                    notes.Add(new Note { Kind = "conflicts", JobId = job.Id,
                        Title = Fmt.Count(rec.Conflicts, "conflict") + " to review in " + job.Name,
                        Message = "The same file changed on both sides. Both copies were kept; open Ferry to choose." });
            }

            // Changes seen during the run mark the job dirty again so another pass follows;
            // two-way jobs are left out.
            if (st.DirtyInRun && job.Mode != Mode.TwoWay)
            {
                st.Dirty = true;
                st.LastChange = Environment.TickCount64;
            }
        }
        // Notes go out after the lock is released, so handlers can call back into the engine.
        foreach (var n in notes) Notify?.Invoke(n);
    }

    /// <summary>Saves the job as it stands now, which shares the runtime a run or a tick was given: an
    /// edit made meanwhile is kept, and a job deleted meanwhile stays deleted.</summary>
    private void SaveCurrent(string id)
    {
        if (Find(id) is { } current) Data.SaveJob(current);
    }

    /// <summary>
    /// 217 characters plus the ellipsis keep the text within 220.
    /// </summary>
    private static string Short(string text) =>
        text.Length <= 220 ? text : text[..217] + "…";

    private void Expire(Job job)
    {
        try
        {
            if (Volumes.Resolve(job.Dest, job.DestVol, out var dst, out _) == null) return;
            var (n, size) = Versions.Expire(job, Data, Paths.VersionsRoot(dst));
            job.R.LastExpiry = Clock.Now;
            if (n > 0) Log.Write($"{job.Name}: cleared {n} versions past their keep-by date ({Fmt.Size(size)}).");
        }
        catch (Exception ex) { Log.Write("Version clean-up: " + ex.Message); }
    }

    // ------------------------------------------------------------------
    // The clock
    // ------------------------------------------------------------------

    private void TickLoop()
    {
        // WaitOne returns true once the engine stops, ending the loop; between stops it ticks
        // every second.
        while (!_stop.Token.WaitHandle.WaitOne(1000))
            try { Tick(); }
            catch (Exception ex) { Log.Write("Schedule: " + ex.Message); }
    }

    /// <summary>Exposed so the scheduler can be tested without waiting a real second between
    /// ticks. Production runs it from a one-second loop.</summary>
    public void Tick()
    {
        _ticks++;
        // While there is no licence nothing runs; once one returns, every job is reviewed again
        // before it copies.
        if (!Allowed())
        {
            // Without a licence the whole queue is emptied, Compare callers get an error plan, and
            // WasLocked is saved once.
            lock (_gate)
            {
                // Work still waiting in the queue would otherwise start after the licence has gone.
                foreach (var w in _queue.ToList())
                {
                    w.Done?.TrySetResult(new Plan { JobId = w.JobId, Error = "The trial has ended and there is no licence, so jobs do not run." });
                    Status(w.JobId).State = "Idle";
                }
                _queue.Clear();
                if (!Settings.WasLocked) { Settings.WasLocked = true; Data.SaveSettings(Settings); }
            }
            return;
        }
        if (Settings.WasLocked)
        {
            lock (_gate)
            {
                // Every approval is cleared, so each job needs a new Compare before it copies.
                foreach (var j in _jobs) { j.R.ApprovedHash = ""; Data.SaveJob(j); Status(j.Id).ReviewNoted = false; }
                Settings.WasLocked = false;
                Data.SaveSettings(Settings);
            }
            _rev++;
        }
        // On the first tick and every third one after.
        if (_ticks % 3 == 1) Availability();
        // While paused or inside the start delay, availability is still tracked but nothing fires.
        if (Settings.Paused || Environment.TickCount64 - _startedAt < StartDelayMs) return;

        var now = Clock.Now;
        var notes = new List<Note>();
        foreach (var job in Jobs())
        {
            if (!job.Enabled) continue;
            var st = Status(job.Id);
            string? fire = null;
            bool save = false;

            lock (_gate)
            {
                if (Busy(job.Id)) continue;
                var t = job.Trigger;

                // Priority: a pending resume, then a drive arriving, then the schedule; later
                // sources fill fire only while it is still null.
                if (st.Available && job.R.ResumePending) fire = "Resumed";
                else if (st.Available && st.JustConnected)
                {
                    if (t.OnConnect || (st.Missed && t.CatchUp)) fire = t.OnConnect ? "Drive connected" : "Catch-up";
                }
                // Consumed every tick, fired or not, so one arrival acts at most once.
                st.JustConnected = false;

                // A job never scheduled counts from when it was created.
                var due = NextDue(t, job.R.LastSched > 0 ? job.R.LastSched : job.R.Created);
                if (now >= due)
                {
                    // The computer was off or asleep. Run once for however long was missed - never
                    // a catch-up run for every interval that passed.
                    var grace = Math.Max(180_000L, (long)(10_000 * Clock.Speed));
                    var late = now - due > grace;
                    job.R.LastSched = now;
                    save = true;
                    // With a side missing the run is remembered as missed, for a catch-up when the
                    // drive returns.
                    if (!st.Available) { st.Missed = true; }
                    else if (!late) { fire ??= "Schedule"; }
                    else if (t.CatchUp) { fire ??= "Catch-up"; }
                }

                if (fire == null && t.Continuous && st.Dirty && st.Available &&
                    Environment.TickCount64 - st.LastChange >= Math.Max(1, t.SettleSeconds) * 1000L)
                    fire = "Files changed";

                // Files that were in use are tried again a little later.
                if (fire == null && job.R.RetryAt > 0 && now >= job.R.RetryAt && st.Available)
                    fire = "Retry of files that were in use";

                if (fire != null) st.Missed = false;

                // Noted once; a clean run sets OverdueNoted back to zero.
                if (job.OverdueDays > 0 && Settings.NotifyOverdue && job.R.OverdueNoted == 0)
                {
                    var since = job.R.LastOk > 0 ? job.R.LastOk : job.R.Created;
                    if (since > 0 && now - since >= job.OverdueDays * Fmt.Day)
                    {
                        job.R.OverdueNoted = now;
                        save = true;
                        notes.Add(new Note { Kind = "overdue", JobId = job.Id,
                            Title = job.Name + " has not run for " + Fmt.Count((now - since) / Fmt.Day, "day"),
                            Message = job.R.LastOk > 0 ? "Its last successful run was " + Fmt.When(job.R.LastOk) + "." : "It has not completed a run yet." });
                    }
                }

                if (fire != null && job.NeedsReview)
                {
                    st.Attention = "review";
                    if (!st.ReviewNoted)
                    {
                        st.ReviewNoted = true;
                        notes.Add(new Note { Kind = "review", JobId = job.Id,
                            Title = job.Name + " is waiting for a Compare",
                            Message = "A job's first run, and the first after its settings change, always shows you what it will do first. Open Ferry to look." });
                    }
                    // Dirty and the retry time are cleared so the same cause does not re-fire
                    // every tick while review is pending.
                    st.Dirty = false;
                    job.R.RetryAt = 0;
                    fire = null;
                    _rev++;
                }
                else if (fire != null && st.Attention == "approve") fire = null;   // don't keep copying past a held plan

                if (save || fire != null) SaveCurrent(job.Id);
            }
            // Enqueue takes the lock itself.
            if (fire != null) Enqueue(new Work { JobId = job.Id, Trigger = fire });
        }
        foreach (var n in notes) Notify?.Invoke(n);
    }

    public static bool Overdue(Job job)
    {
        if (job.OverdueDays <= 0 || !job.Enabled) return false;
        var since = job.R.LastOk > 0 ? job.R.LastOk : job.R.Created;
        return since > 0 && Clock.Now - since >= job.OverdueDays * Fmt.Day;
    }

    /// When a job that was last scheduled at <paramref name="after"/> next comes due. Pure.
    public static long NextDue(Trigger t, long after)
    {
        var a = Clock.Local(after);
        switch (t.Schedule)
        {
            case ScheduleKind.Minutes:
                // At least one minute. Example: EveryMinutes 0 gives a minute after the last
                // schedule.
                return after + Math.Max(1, t.EveryMinutes) * Fmt.Min;

            case ScheduleKind.Hourly:
            {
                var next = new DateTime(a.Year, a.Month, a.Day, a.Hour, 0, 0)
                    .AddMinutes(Math.Clamp(t.AtTime % 60, 0, 59));
                if (next <= a) next = next.AddHours(1);
                return Clock.FromLocal(next);
            }

            case ScheduleKind.Daily:
            {
                // AtTime counts minutes after local midnight, 0 to 1439. Example: 90 is 01:30.
                var next = a.Date.AddMinutes(Math.Clamp(t.AtTime, 0, 1439));
                if (next <= a) next = next.AddDays(1);
                return Clock.FromLocal(next);
            }

            case ScheduleKind.Weekly:
                // Day 7 is reached when today's slot has passed and today is the only chosen day.
                // The bit per day follows DayOfWeek, Sunday being bit 0.
                for (var d = 0; d <= 7; d++)
                {
                    var date = a.Date.AddDays(d);
                    if ((t.Weekdays & (1 << (int)date.DayOfWeek)) == 0) continue;
                    var when = date.AddMinutes(Math.Clamp(t.AtTime, 0, 1439));
                    if (when > a) return Clock.FromLocal(when);
                }
                // No weekday chosen: never due.
                return long.MaxValue;

            default:
                return long.MaxValue;
        }
    }

    /// <summary>When a job is next due, for the window's prediction. 0 when it never runs itself.</summary>
    public long NextRun(Job job)
    {
        if (!job.Enabled) return 0;
        var due = NextDue(job.Trigger, job.R.LastSched > 0 ? job.R.LastSched : job.R.Created);
        // long.MaxValue means never, shown as 0.
        return due == long.MaxValue ? 0 : due;
    }

    // ------------------------------------------------------------------
    // The drive watcher: local drives are checked every third tick, network places at most once
    // a minute - plus a directory watcher per continuous job
    // ------------------------------------------------------------------

    private void Availability()
    {
        foreach (var job in Jobs())
        {
            var st = Status(job.Id);
            // Network places count as UNC paths or volumes recorded as network; they are rechecked
            // at most once a minute, local ones every call.
            var network = job.Source.StartsWith("\\\\", StringComparison.Ordinal) ||
                job.Dest.StartsWith("\\\\", StringComparison.Ordinal) ||
                job.SourceVol?.Kind == "network" || job.DestVol?.Kind == "network";
            // The first check always happens, whatever the kind.
            if (!network || !st.Known || Environment.TickCount64 - st.LastShareCheck >= Fmt.Min)
            {
                st.LastShareCheck = Environment.TickCount64;
                var why = "";
                var src = Volumes.Resolve(job.Source, job.SourceVol, out _, out var srcWhy);
                if (src == null) why = srcWhy;
                if (Volumes.Resolve(job.Dest, job.DestVol, out _, out var dstWhy) == null)
                {
                    // A missing destination makes the job unavailable even when the source is
                    // there.
                    src = null;
                    if (why == "") why = dstWhy;
                }
                lock (_gate)
                {
                    // Only a move from a known unavailable state counts as a connect, so the first
                    // check after launch does not.
                    if (src != null && !st.Available && st.Known) st.JustConnected = true;
                    if (st.Available != (src != null) || st.Unavailable != why) _rev++;   // something the interface shows
                    st.Available = src != null;
                    st.Unavailable = why;
                    st.Known = true;
                }

                if (src != null && job.Trigger.Continuous && job.Enabled)
                    lock (_gate) { if (!_watchers.ContainsKey(job.Id)) Watch(job); }
            }
        }
    }

    private void Watch()
    {
        lock (_gate)
        {
            foreach (var list in _watchers.Values) foreach (var w in list) w.Dispose();
            _watchers.Clear();
            // No watchers exist before Start.
            if (_worker == null) return;
            foreach (var job in _jobs)
                if (job.Enabled && job.Trigger.Continuous) Watch(job);
        }
    }

    private void Watch(Job job)
    {
        var st = Status(job.Id);
        var list = new List<FileSystemWatcher>();
        void One(string folder, VolumeRef? vol)
        {
            try
            {
                if (Volumes.Resolve(folder, vol, out var dir, out _) == null || !Native.DirExists(dir)) return;
                var w = new FileSystemWatcher(dir)
                {
                    IncludeSubdirectories = true, InternalBufferSize = 65536,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                };
                w.Changed += (_, e) => Dirty(e.Name);
                w.Created += (_, e) => Dirty(e.Name);
                w.Deleted += (_, e) => Dirty(e.Name);
                w.Renamed += (_, e) => Dirty(e.Name);
                // After an error the job counts as changed and its watchers are dropped; a later
                // availability check creates new ones.
                w.Error += (_, _) =>
                {
                    Dirty(null);
                    lock (_gate) if (_watchers.Remove(job.Id, out var l)) foreach (var x in l) x.Dispose();
                };
                w.EnableRaisingEvents = true;
                list.Add(w);
            }
            catch (Exception ex) { Log.Write("Watching " + folder + ": " + ex.Message); }
        }
        One(job.Source, job.SourceVol);
        // The destination is watched only for two-way jobs.
        if (job.Mode == Mode.TwoWay) One(job.Dest, job.DestVol);
        if (list.Count > 0) _watchers[job.Id] = list;

        void Dirty(string? name)
        {
            // Files with temporary names are ignored, so Ferry's own temp files do not retrigger a
            // run.
            if (name != null && Paths.IsTempName(Paths.Leaf(name))) return;
            st.LastChange = Environment.TickCount64;
            if (st.State == "Running") st.DirtyInRun = true;
            else st.Dirty = true;
        }
    }

    // ------------------------------------------------------------------
    // Conflicts
    // ------------------------------------------------------------------

    /// <summary>
    /// "main" keeps the copy at the real name and sets the conflict copy aside. "other" keeps the
    /// conflict copy instead, moving it to take the real name. "remove" sets the copy at the real
    /// name aside. "both" only closes the conflict. Whatever is refused is set aside as a version,
    /// never deleted.
    /// </summary>
    public string? ResolveConflict(ConflictRow c, string keep)
    {
        if (!Allowed()) return "The trial has ended.";
        // "both" changes no files and works even when the job is gone.
        if (keep == "both") { Data.CloseConflict(c.Id); _rev++; return null; }

        var job = Find(c.JobId);
        if (job == null) { Data.CloseConflict(c.Id); return null; }
        if (CurrentJob == job.Id) return "The job is running. Try again when it has finished.";

        try
        {
            var bad = Runner.Locate(job, out var src, out var dst, out _, out _);
            if (bad != null) return bad;
            var vroot = Paths.VersionsRoot(dst);
            var stamp = Versions.Stamp(Clock.Now);
            var control = new CopyControl();

            // The destination's last-sync records, read before anything is set aside, so each
            // shelved copy there is recorded with what it held.
            var state = Data.LoadSync(job.Id);
            long Recorded(string rel, Dictionary<string, SyncRow> rows) => rows.TryGetValue(rel, out var r) ? r.Arrived : 0;

            void Shelve(string rel)
            {
                var was = Recorded(rel, state);
                Versions.Archive(job, Data, Side.Dest, dst, vroot, stamp, rel, "Set aside when a conflict was settled", was, control);
                // The source side has no last-sync record, so it is set aside with 0.
                Versions.Archive(job, Data, Side.Source, src, vroot, stamp, rel, "Set aside when a conflict was settled", 0, control);
                Data.DropSync(job.Id, rel);
            }

            if (keep == "main" && c.OtherRel != "")
            {
                Shelve(c.OtherRel);
            }
            else if (keep == "remove")
            {
                Shelve(c.Rel);
            }
            else if (keep == "other" && c.OtherRel != "")
            {
                // Set the copy at the real name aside on both sides, then move the conflict copy
                // into its place.
                if (Native.Stat(Paths.Join(src, c.OtherRel)) == null || Native.Stat(Paths.Join(dst, c.OtherRel)) == null)
                    return "The conflict copy is no longer there on both sides. Run the job, then try again.";
                Shelve(c.Rel);
                // The real name was set aside just before, so the move has a free name to take.
                Native.Move(Paths.Join(dst, c.OtherRel), Paths.Join(dst, c.Rel));
                Native.Move(Paths.Join(src, c.OtherRel), Paths.Join(src, c.Rel));
                // Shelve already dropped the real name's sync row; the conflict copy's row goes
                // here.
                Data.DropSync(job.Id, c.OtherRel);
            }

            Data.CloseConflict(c.Id);
            (job.R.VersionCount, job.R.VersionBytes) = Data.VersionTotals(job.Id);
            lock (_gate) SaveCurrent(job.Id);
            _rev++;
            return null;
        }
        catch (Exception ex) { return Runner.Plain(ex); }
    }
}
