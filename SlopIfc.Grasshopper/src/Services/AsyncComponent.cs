/*
 * Runs a derived component's work on a background task and shows the result on a later solution.
 * Each solution calls Solve, which calls Compute with a key. A new key cancels and drops the
 * previous request, starts Complete on the thread pool and returns at once. Complete stores its
 * result under the lock only if its request is still current, then expires the component from the
 * UI thread so the next Compute with the same key publishes the stored value. Stored values go to
 * Release once published and to Discard otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;

namespace SlopIfc.Grasshopper.Services;

public abstract class AsyncComponent<T>(string name, string nickname, string description)
    : GH_Component(name, nickname, description, "SlopIfc", "IFC")
    where T : class
{
    /// <summary>
    /// Guards requestKey, cancellation, result, error, finished and published, which the background
    /// task and the UI thread both touch.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// One slot per component instance, so at most one work delegate of this component runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim workerGate = new(1, 1);
    private object requestKey;
    private CancellationTokenSource cancellation;
    private T result;
    private Exception error;
    private bool finished;
    private bool published;
    private bool solved;

    protected abstract void Solve(IGH_DataAccess data);

    protected virtual void Release(T value) { }

    protected virtual void Discard(T value) => Release(value);

    /// <summary>
    /// Any exception from Solve, including from Single, drops the stored request and shows its
    /// message as an error on the component.
    /// </summary>
    protected sealed override void SolveInstance(IGH_DataAccess data)
    {
        solved = true;
        try
        {
            Solve(data);
        }
        catch (Exception exception)
        {
            Reset();
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, exception.Message);
        }
    }

    protected override void BeforeSolveInstance()
    {
        solved = false;
        base.BeforeSolveInstance();
    }

    /// <summary>
    /// If SolveInstance did not run during this solution, the stored request and its result are
    /// dropped.
    /// </summary>
    protected override void AfterSolveInstance()
    {
        if (!solved)
            Reset();
        base.AfterSolveInstance();
    }

    /// <summary>
    /// The key is compared with Equals, so it needs value equality. An equal key reuses the running
    /// or finished request instead of starting new work.
    /// </summary>
    protected void Compute(object key, Func<CancellationToken, T> work, Action<T> publish)
    {
        CancellationTokenSource source;
        GH_Document document;
        T completed;
        Exception failure;
        bool done;
        lock (gate)
        {
            if (!Equals(requestKey, key))
            {
                ResetLocked();
                requestKey = key;
                cancellation = new CancellationTokenSource();
                source = cancellation;
                document = OnPingDocument();
                // The source is captured locally so Complete can later tell whether its request
                // was superseded.
                _ = Task.Run(() => Complete(work, source, document));
            }
            completed = result;
            failure = error;
            done = finished;
        }
        // Shows "Working…" until the current request has finished, even while an older result is
        // absent.
        Message = done ? string.Empty : "Working…";
        if (failure is not null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, failure.Message);
        else if (completed is not null)
        {
            publish(completed);
            // Marks the result as shown, so a later reset passes it to Release rather than
            // Discard.
            lock (gate) published = true;
        }
    }

    private async Task Complete(
        Func<CancellationToken, T> work,
        CancellationTokenSource source,
        GH_Document document)
    {
        T value = null;
        Exception failure = null;
        bool acquired = false;
        try
        {
            // A cancelled wait throws here, and acquired stays false so the slot is not released
            // twice.
            await workerGate.WaitAsync(source.Token).ConfigureAwait(false);
            acquired = true;
            source.Token.ThrowIfCancellationRequested();
            value = work(source.Token);
        }
        catch (Exception exception)
        {
            failure = exception;
        }
        finally
        {
            if (acquired)
                workerGate.Release();
        }
        lock (gate)
        {
            // A superseded or reset request keeps nothing: its value is discarded and it disposes
            // its own source, because ResetLocked only disposes sources of finished requests.
            if (!ReferenceEquals(source, cancellation))
            {
                if (value is not null)
                    Discard(value);
                source.Dispose();
                return;
            }
            result = value;
            error = failure;
            finished = true;
        }
        // Without a document nothing is rescheduled; the stored result waits for the next
        // solution.
        if (document is null)
            return;
        RhinoApp.InvokeOnUiThread(() =>
        {
            // Expiring is deferred while a solution is processing; the handler reschedules once
            // that solution ends.
            if (document.SolutionState == GH_ProcessStep.Process)
            {
                document.SolutionEnd += Schedule;
                return;
            }
            lock (gate)
            {
                // Skips the refresh if the request was replaced or the component moved to another
                // document meanwhile.
                if (!ReferenceEquals(source, cancellation) || OnPingDocument() != document)
                    return;
            }
            ExpireSolution(false);
            document.ScheduleSolution(1);

            void Schedule(object sender, GH_SolutionEventArgs args)
            {
                document.SolutionEnd -= Schedule;
                lock (gate)
                {
                    if (!ReferenceEquals(source, cancellation) || OnPingDocument() != document)
                        return;
                }
                ExpireSolution(false);
                document.ScheduleSolution(1);
            }
        });
    }

    protected void Reset()
    {
        lock (gate) ResetLocked();
    }

    /// <summary>
    /// Cancels first so a running Complete sees its source is no longer current. A source whose
    /// request has not finished is left for Complete to dispose.
    /// </summary>
    private void ResetLocked()
    {
        cancellation?.Cancel();
        if (finished)
            cancellation?.Dispose();
        cancellation = null;
        requestKey = null;
        if (result is not null)
        {
            if (published)
                Release(result);
            else
                Discard(result);
        }
        result = null;
        error = null;
        finished = false;
        published = false;
        Message = string.Empty;
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        Reset();
        base.RemovedFromDocument(document);
    }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        ExpireSolution(false);
    }

    public override void DocumentContextChanged(
        GH_Document document,
        GH_DocumentContext context)
    {
        // Closing or unloading drops results before the base handles the change; opening or
        // loading expires the component afterwards so it computes again.
        if (context is GH_DocumentContext.Close or GH_DocumentContext.Unloaded)
            Reset();
        base.DocumentContextChanged(document, context);
        if (context is GH_DocumentContext.Open or GH_DocumentContext.Loaded)
            ExpireSolution(false);
    }

    /// <summary>
    /// Reads the whole tree at this index, so the input must hold exactly one item across all
    /// branches; otherwise the thrown message becomes the component's error.
    /// </summary>
    protected static TItem Single<TItem>(IGH_DataAccess data, int index)
        where TItem : IGH_Goo
    {
        if (!data.GetDataTree(index, out GH_Structure<TItem> structure) ||
            structure.DataCount != 1)
            throw new ArgumentException("Provide exactly one value for this input.");
        return structure.AllData(true).Cast<TItem>().Single();
    }

    protected static List<TItem> Items<TItem>(IGH_DataAccess data, int index)
        where TItem : IGH_Goo
    {
        // Missing data gives an empty list instead of an error.
        if (!data.GetDataTree(index, out GH_Structure<TItem> structure))
            return [];
        return structure.AllData(true).Cast<TItem>().ToList();
    }
}
