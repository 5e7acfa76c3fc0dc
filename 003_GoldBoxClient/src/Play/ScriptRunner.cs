using System;
using System.Threading;

namespace GoldBox.Client.Play;

/// <summary>
/// Runs a script's player interaction - nothing but the requests the game logic makes and
/// the answers given back to them, kept away from all of the rest so that that logic runs
/// anywhere there is something to listen for the request and give an answer.
///
/// The calling code runs on a thread that is never the program's UI thread: it waits while
/// the request is processed and the render loop keeps running, then continues from where it
/// left off.
/// </summary>
public sealed class ScriptRunner : IDisposable
{
    // The UI thread waits on one of these while <c>_thread</c> waits on the other, so that
    // at most one of the two is ever running.
    private readonly SemaphoreSlim _toWorker = new(0);
    private readonly SemaphoreSlim _toUi = new(0);
    private Thread _thread;
    private object _answer;
    private volatile bool _cancel;
    private volatile AnimationSpeed _animationSpeed = AnimationSpeed.Original;
    internal Action ServiceWhileWaiting { get; set; }

    /// <summary>How the game logic's animated delays are paced.</summary>
    public AnimationSpeed AnimationSpeed { get => _animationSpeed; set => _animationSpeed = value; }

    /// <summary>Called with what was asked once it has been answered, still on the running
    /// script's thread.</summary>
    public Action<PlayerRequest> Answered { get; set; }

    /// <summary>Called with each request on its way to the wait for the player - a request it
    /// returns is asked in its place.</summary>
    public Func<PlayerRequest, PlayerRequest> Asking { get; set; }

    /// <summary>True while a command's logic runs - on its own thread or waiting for input on
    /// the interface's.</summary>
    public bool Busy { get; private set; }

    /// <summary>The request the logic is waiting on the player with, null otherwise.</summary>
    public PlayerRequest Pending { get; private set; }

    /// <summary>The exception a failed command's logic was stopped with.</summary>
    public Exception Fault { get; private set; }

    /// <summary>Runs a command's logic on its own thread - until its first request for the player,
    /// which reaches the interface as <see cref="Pending"/> while the call waits.</summary>
    public void Start(Action work)
    {
        // Both semaphores carry a single handshake, so only one command can run at a time.
        if (Busy) throw new InvalidOperationException("a command is already running");
        Busy = true;
        Fault = null;

        _thread = new Thread(() =>
        {
            // The worker gets past this only once Start hands it a turn, the same way it resumes
            // after each answer.
            _toWorker.Wait();
            try
            {
                // A logic that has not started yet is finished without running - a close
                // that catches the interface between commands has nothing to enter.
                if (!_cancel) work();
            }
            catch (RunnerCancelledException) { }
            catch (Exception ex)
            {
                // This is written before the release below, so the interface sees it as soon as
                // its wait returns.
                Fault = ex;
            }
            finally
            {
                // These are cleared before the release, so the interface never sees a finished
                // command as still busy.
                Pending = null;
                Busy = false;
                _toUi.Release();
            }
        })
        { IsBackground = true, Name = "game logic" };

        _thread.Start();
        _toWorker.Release();
        // This returns once the logic asks something (Pending set) or finishes (Busy false).
        WaitForWorker();
    }

    /// <summary>Answers the request the logic is waiting on, and waits for its next request.</summary>
    public void Answer(object value)
    {
        if (Pending is null) throw new InvalidOperationException("nothing is waiting for an answer");
        // The answer is stored before the release, because Ask reads it only after its wait ends.
        _answer = value;
        Pending = null;
        _toWorker.Release();
        WaitForWorker();
    }

    /// <summary>
    /// Waits for the logic thread to ask something of the player or finish, serving the
    /// window's bookkeeping in between. The window is never waiting on an input event while
    /// the logic runs: an answer arrives when the player has typed it, which a blocking read
    /// would deadlock against.
    /// </summary>
    private void WaitForWorker()
    {
        if (ServiceWhileWaiting is not { } service)
        {
            _toUi.Wait();
            return;
        }

        while (!_toUi.Wait(4)) service();
    }

    /// <summary>The logic thread's side of the handshake - called by the requests.</summary>
    public object Ask(PlayerRequest request)
    {
        if (_cancel) throw new RunnerCancelledException();
        PlayerRequest timed = AnimationTiming.Apply(request, AnimationSpeed);
        // When Apply returns null, nothing is asked and the logic gets null without the interface
        // seeing a request.
        if (timed is null) return null;
        request = Asking?.Invoke(timed) ?? timed;
        Pending = request;
        _toUi.Release();
        _toWorker.Wait();
        // Dispose wakes the worker without an answer, and this check keeps it from returning a
        // stale one.
        if (_cancel) throw new RunnerCancelledException();

        object answer = _answer;
        Answered?.Invoke(request);
        return answer;
    }

    /// <summary>
    /// Stops the thread the logic may still be running on - one still waiting on input, which
    /// no answer will ever come for.
    /// </summary>
    public void Dispose()
    {
        // This is set before the wake, so the woken worker throws instead of carrying on.
        _cancel = true;
        if (Busy && Pending is not null)
        {
            Pending = null;
            _toWorker.Release();
            // The waits are bounded so that closing is not held up by logic that never reaches
            // Ask.
            _toUi.Wait(TimeSpan.FromSeconds(2));
        }
        _thread?.Join(TimeSpan.FromSeconds(2));
    }
}
