/*
 * Times a repeatable database question in up to four phases and turns the timings into a
 * plain-language verdict. RunAsync first builds the phase list: one sequential and one concurrent
 * phase against the local database, plus the same pair through the website when a remote question
 * is given. It runs each phase's workers together and returns one BenchResult per phase, in that
 * order. Summarize reads those results by position, so index 0 must be the local single
 * connection, 1 the local burst, and 2 and 3 the website phases. LocalQuestion supplies the usual
 * local question.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace BelteZa;

/// One timed test. All times are in milliseconds.
public sealed record BenchResult(string Name, int Connections, int Requests,
    int Failed, double AvgMs, double P95Ms, double TotalMs)
{
    /// <summary>
    /// Throughput over the whole phase's wall-clock time, counting failed requests too; for
    /// example, 20 requests in 400 ms gives 50 per second, and a zero total gives 0 instead of
    /// dividing by zero.
    /// </summary>
    public double PerSecond => TotalMs <= 0 ? 0 : Requests * 1000.0 / TotalMs;

    /// The plain-English line this result becomes in the details.
    public string Line =>
        $"{Name}: {Requests} request(s) over {Connections} connection(s), {Failed} failed. "
      + $"Average {Fmt(AvgMs)}, slowest 5% {Fmt(P95Ms)}, {PerSecond:0.#} requests/second "
      + $"({Fmt(TotalMs)} in all).";

    /// <summary>
    /// Shows milliseconds below one second and seconds above it, so 12.34 becomes "12.3 ms" and
    /// 1500 becomes "1.5 s".
    /// </summary>
    static string Fmt(double ms) => ms < 1000 ? $"{ms:0.#} ms" : $"{ms / 1000.0:0.0} s";
}

/// <summary>
/// Measures how fast the database is.
/// Every number comes from real queries: a sequential baseline per surface,
/// then the same question fired concurrently, so we can show both the raw speed
/// and what the surface does when many visitors arrive together.
/// </summary>
public static class Benchmark
{
    /// <summary>
    /// Each question returns true on success; a false result or an exception counts as a failure.
    /// With the defaults the local phases ask 20 + 5×20 = 120 questions and the website phases 4 +
    /// 4×2 = 8 more.
    /// </summary>
    public static async Task<List<BenchResult>> RunAsync(
        Func<Task<bool>> local,               // the question asked of the database here
        Func<Task<bool>>? remote,             // same question, but sent through the website
        string? remoteName,
        IProgress<(double, string)> progress,
        CancellationToken ct = default,
        int localSequential = 20,
        int localConnections = 5, int localEach = 20,
        int remoteSequential = 4,
        int remoteConnections = 4, int remoteEach = 2)
    {
        // Each phase: P workers in parallel, each running N timed questions.
        var phases = new List<(string Name, Func<Task<bool>> Do, int P, int N)>
        {
            ("Database on this PC, one connection", local, 1, localSequential),
            ($"Database on this PC, {localConnections} connections at once", local, localConnections, localEach),
        };
        // Without a remote question only the two local phases run, so Summarize sees two results
        // and takes its local-only branch.
        if (remote != null)
        {
            phases.Add(("Through the website (" + remoteName + "), one request at a time",
                        remote, 1, remoteSequential));
            phases.Add(($"Through the website ({remoteName}), {remoteConnections} requests at once",
                        remote, remoteConnections, remoteEach));
        }

        // The sum of every phase's P×N is the denominator for progress, so the reported fraction
        // reaches 1 only after the last question of the last phase.
        int total = phases.Sum(p => p.P * p.N);
        int done = 0;
        var results = new List<BenchResult>();
        progress.Report((0, "Starting..."));

        foreach (var phase in phases)
        {
            ct.ThrowIfCancellationRequested();
            var times = new List<double>();
            int failed = 0;
            // Wall-clock time for the whole phase, covering all workers and failures; it becomes
            // TotalMs.
            var all = Stopwatch.StartNew();

            // `P` workers, each doing its `N` requests, all at once.
            await Task.WhenAll(Enumerable.Range(0, phase.P).Select(_ => Task.Run(async () =>
            {
                for (int i = 0; i < phase.N; i++)
                {
                    // This check sits outside the try below, so cancellation escapes the worker
                    // and Task.WhenAll rethrows it, ending the run without a result for this
                    // phase.
                    ct.ThrowIfCancellationRequested();
                    var one = Stopwatch.StartNew();
                    bool ok;
                    // Any exception thrown by the question is swallowed and scored as a failure,
                    // so one broken request does not stop the phase.
                    try { ok = await phase.Do(); } catch (Exception) { ok = false; }
                    one.Stop();
                    // Workers run on pool threads, so one lock guards both the shared times list
                    // and the failed counter. Only successful questions add a time, so the average
                    // and the 95% figure describe answered questions alone.
                    lock (times)
                        if (ok) times.Add(one.Elapsed.TotalMilliseconds);
                        else failed++;
                    // Called from worker threads; Interlocked keeps the shared count exact when
                    // several workers finish at the same moment.
                    progress.Report(((double)Interlocked.Increment(ref done) / total, phase.Name));
                }
            }, ct)));

            all.Stop();
            // Sorting is what makes the index below a percentile.
            times.Sort();
            // Requests is the planned P×N, not the number of times recorded. With 20 times, the
            // 95% index is ceil(19)-1 = 18, the 19th fastest; with 8 times it is ceil(7.6)-1 = 7,
            // the slowest. With no successes both figures are 0.
            results.Add(new BenchResult(
                phase.Name, phase.P, phase.P * phase.N, failed,
                AvgMs: times.Count == 0 ? 0 : times.Average(),
                P95Ms: times.Count == 0 ? 0 : times[Math.Min(times.Count - 1, (int)Math.Ceiling(times.Count * 0.95) - 1)],
                TotalMs: all.Elapsed.TotalMilliseconds));
        }
        progress.Report((1, "Done"));
        return results;
    }

    /// The question the benchmark asks: the tiny "version" question.
    public static Func<Task<bool>> LocalQuestion(DbSettings s, string? source = null)
        => async () =>
        {
            // Sends the "version" command with a fresh, empty argument object and reports only the
            // result's ok flag.
            return (await LocalDb.RunAsync(s, source, "version", new JsonObject())).ok;
        };

    /// <summary>
    /// For example, 0.4 gives "under a millisecond", 37.6 gives "38 ms", and 2500 gives "2.5
    /// seconds".
    /// </summary>
    static string Time(double ms) => ms switch
    {
        < 1 => "under a millisecond",
        < 1000 => $"{ms:0} ms",
        _ => $"{ms / 1000.0:0.0} seconds"
    };

    /// <summary>
    /// What the numbers *mean*, in a sentence someone who has never run a server can read.
    /// Decides the headline (a traffic light) and gives one concrete thing to do.
    /// </summary>
    public static BenchSummary Summarize(IReadOnlyList<BenchResult> r, string connection,
                                        bool fastConnection, string? remoteError = null)
    {
        string details = string.Join("\n", r.Select(x => x.Line));
        var rows = new List<string>();
        // Requires at least one result; an empty list throws here.
        var first = r[0];                                   // one connection: the raw database
        var burst = r.Count > 1 ? r[1] : null;              // many connections: the raw database
        var request = r.Count > 2 ? r[2] : null;            // one at a time through the website
        var burstWeb = r.Count > 3 ? r[3] : null;             // many at once through the website

        // Counts failures across every phase, including the local burst, and only the "some
        // questions got no answer" branch uses it.
        int questionsFailed = r.Sum(x => x.Failed);

        rows.Add(first.Failed > 0
            ? "Your database: some questions failed. Is MySQL running and the user and password right?"
            : first.AvgMs < 5
                ? $"Your database: answers instantly ({Time(first.AvgMs)})."
                : first.AvgMs < 50
                    ? $"Your database: answers quickly ({Time(first.AvgMs)})."
                    : $"Your database: is slow to answer ({Time(first.AvgMs)} each).");

        if (request != null)
        {
            rows.Add(request.Failed == request.Requests
                ? $"The trip to your website: no answer came back through the {connection}."
                : $"The trip to your website: about {Time(request.AvgMs)} for each answer, using the {connection}.");
            // With only three results there is no website burst, so the single-request website
            // phase stands in for it.
            var crowd = burstWeb ?? request;
            rows.Add(crowd.Failed == 0
                ? $"Many at once: {crowd.Connections} questions at the same time were all answered, in {Time(crowd.TotalMs)} altogether."
                : $"Many at once: {crowd.Failed} of {crowd.Requests} questions at the same time got no answer.");
        }
        else if (burst != null)
        {
            rows.Add(burst.Failed == 0
                ? $"Many at once: {burst.Connections} connections at the same time were all answered, {burst.PerSecond:0} questions a second."
                : $"Many at once: {burst.Failed} of {burst.Requests} failed.");
        }

        // The overall verdict.
        string level, headline;
        string meaning = "";
        string? advice = null;

        if (request == null)
        {
            // Without website results the verdict rests on the local phases: any failure gives
            // bad; otherwise an average under 50 ms gives good, and anything slower gives slow.
            level = first.Failed == 0 && (burst?.Failed ?? 0) == 0
                ? (first.AvgMs < 50 ? "good" : "slow") : "bad";
            headline = level switch
            {
                "good" => "Your database is fast",
                "slow" => "Your database is slow",
                _ => "Your database has a problem"
            };
            meaning = "The website part was not tested: this program is not signed in with the database online yet.";
            if (level == "slow") advice = "Close heavy programs on this PC, or check that MySQL is not busy.";
            if (level == "bad") advice = "Press Set up... and use Test the connection.";
        }
        else if (request.Failed == request.Requests || first.Failed > 0)
        {
            // A local failure is checked together with a total website failure, because the
            // website cannot answer if the database itself fails.
            level = "bad"; headline = "The website cannot get answers right now";
            // The website's own error is added only when the local database answered, since
            // otherwise the database is the more likely cause.
            meaning = "Visitors would get an error." +
                      (remoteError != null && first.Failed == 0 ? $" The website said: {remoteError}" : "");
            advice = first.Failed > 0 ? "Fix the database first: press Set up... and use Test the connection."
                                      : "Is this PC awake and online, and is the database switched on? Open Settings and press Test again.";
        }
        else if (questionsFailed > 0)
        {
            level = "slow"; headline = "Mostly works, but some questions got no answer";
            meaning = $"About {Time(request.AvgMs)} for an answer, but some questions are lost."
                      + (remoteError != null ? $" The website said: {remoteError}" : "");
            advice = "Keep this PC awake and connected while the website needs it.";
        }
        else if (request.AvgMs < 1000)
        {
            // The remaining branches grade the website's average time: under 1 second is good,
            // under 4 seconds is fine, and anything slower is slow. A good verdict gives no
            // advice.
            level = "good"; headline = "Fast";
            meaning = $"A visitor on your website gets an answer in about {Time(request.AvgMs)}.";
        }
        else if (request.AvgMs < 4000)
        {
            level = "fine"; headline = "Normal";
            meaning = $"A visitor on your website waits about {Time(request.AvgMs)} for each answer. That is fine for pages that read data now and then.";
            // The router suggestion is made only when the faster connection is not already in use.
            if (!fastConnection) advice = "For quicker answers open Settings and choose Automatic: it tries a faster connection through your router when your router allows it.";
        }
        else
        {
            level = "slow"; headline = "Slow";
            meaning = $"A visitor waits about {Time(request.AvgMs)} for each answer.";
            advice = fastConnection
                ? "Check your internet connection."
                : "Open Settings and choose Automatic for a faster connection, and check your internet connection.";
        }
        // Level is one of "good", "fine", "slow" or "bad"; Details keeps the raw line for every
        // phase.
        return new BenchSummary(level, headline, rows.ToArray(), meaning, advice, details);
    }
}

/// The readable form of one benchmark run (see Benchmark.Summarize).
public sealed record BenchSummary(string Level, string Headline, string[] Rows, string Meaning, string? Advice, string Details);
