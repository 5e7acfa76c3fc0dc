/*
 * Runs the in-game update flow as a small state machine over State. The constructor either shows a
 * result it was given, settles on DevBuild, or starts the check task; Poll, called at the top of
 * both Update and Draw, turns finished check or install tasks into a new state. StartInstall runs
 * the install on the thread pool and has it write progress into _percent, which Draw reads. Update
 * handles keys, MapClick and Hover handle the mouse, and Draw renders whichever state is current.
 */
using GoldBox.Client.Input;
using GoldBox.Client.Play;
using GoldBox.Client.Updates;
using GoldBox.Core.Explore;

namespace GoldBox.Client.Screens;

public sealed class UpdateScreen : IScreen
{
	/// <summary>
	/// Cursor indexes this array: 0 starts the install and 1 closes the screen, and the
	/// MenuUp/MenuDown toggle 1 - Cursor only works because there are exactly two entries.
	/// </summary>
	static readonly string[] Choices = ["UPDATE NOW", "LATER"];

	readonly TextFont _font;
	readonly IScreenHost _host;
	readonly Func<CancellationToken, Task<UpdateCheckResult>> _check;
	readonly Func<UpdateRelease, IProgress<double>, Task> _install;
	readonly Action _restart;
	/// <summary>
	/// Non-null only while a task runs; Poll clears the field before handling the result, so each
	/// outcome is applied once.
	/// </summary>
	Task<UpdateCheckResult>? _checking;
	Task? _installing;
	// -1 until the download starts, and then how far through it is.
	volatile int _percent = -1;
	// The changelog's first shown line: it can be longer than the window, shown NoteLines at a time.
	int _scroll;
	List<string> _notes = [];
	string _error = "";

	public UpdateScreen(TextFont font, IScreenHost host, Func<CancellationToken, Task<UpdateCheckResult>> check, Func<UpdateRelease, IProgress<double>, Task> install, bool isRelease, Action onRestart, UpdateCheckResult? preFound = null)
	{
		_font = font;
		_host = host;
		_check = check;
		_install = install;
		_restart = onRestart;
		// A result found elsewhere skips the network check entirely, and Show picks the state from
		// it.
		if (preFound != null) { Show(preFound); return; }
		if (!isRelease) { Current = State.DevBuild; return; }
		Current = State.Checking;
		// Started with no cancellation, so only Poll ever observes the finished task.
		_checking = _check(CancellationToken.None);
	}

	public enum State { Checking, UpToDate, Available, NoBuild, DevBuild, Installing, Installed, Failed }

	public State Current { get; private set; }
	public UpdateRelease? Release { get; private set; }
	public Version? Latest { get; private set; }
	public int Cursor { get; private set; }

	internal IReadOnlyList<string> NoteText => _notes;
	internal int Scroll => _scroll;

	void Show(UpdateCheckResult result)
	{
		Latest = result.Latest;
		Release = result.Release;
		// Any outcome other than the two named ones is shown as up to date.
		Current = result.Outcome switch
		{
			UpdateCheckOutcome.Available => State.Available,
			UpdateCheckOutcome.NoBuildForPlatform => State.NoBuild,
			_ => State.UpToDate,
		};
		// _scroll is left as it is here; it only ever starts at 0 because Show runs at most once
		// per screen.
		if (Release != null) _notes = Notes(Release.Notes);
	}

	const int Width = 36;
	const int MessageRow = 4;
	const int NotesRow = 6;
	const int NoteLines = 10;
	const int MoreRow = NotesRow + NoteLines;
	const int FirstChoiceRow = 18;
	const int NoteRow = 21;
	const int HelpRow = 23;

	// Release notes in markdown, flattened to plain wrapped lines: headings, bold, code marks and links stripped,
	// bullets made dashes, runs of blank lines collapsed and the "Full Changelog" line dropped.
	public static List<string> Notes(string markdown, int width = Width)
	{
		var lines = new List<string>();
		foreach (var raw in markdown.Replace("\r", "").Split('\n'))
		{
			// Trace for "## **New** `x`": TrimStart('#') gives " **New** `x`", Trim gives "**New**
			// `x`", and removing the marks gives "New x".
			var line = raw.TrimEnd().TrimStart('#').Trim().Replace("**", "").Replace("`", "");
			// A markdown link keeps only its text, so "[notes](url)" becomes "notes".
			line = System.Text.RegularExpressions.Regex.Replace(line, @"\[([^\]]*)\]\([^)]*\)", "$1");
			if (line.Contains("Full Changelog", StringComparison.OrdinalIgnoreCase)) continue;
			if (line.StartsWith("* ") || line.StartsWith("- ")) line = "- " + line[2..];
			// A blank line is kept only after a non-blank one, which collapses runs of blanks and
			// drops blanks at the start.
			if (line.Length == 0) { if (lines.Count > 0 && lines[^1].Length > 0) lines.Add(""); continue; }
			lines.AddRange(SetupScreen.Wrap(line, width));
		}
		while (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
		return lines;
	}

	public void Poll()
	{
		if (_checking is { IsCompleted: true } check)
		{
			_checking = null;
			// A faulted or cancelled check fails with the innermost exception's message, or "?"
			// when the task holds no exception.
			if (check.IsCompletedSuccessfully) Show(check.Result);
			else Fail(check.Exception?.GetBaseException().Message ?? "?");
		}
		if (_installing is { IsCompleted: true } install)
		{
			_installing = null;
			if (install.IsCompletedSuccessfully) { Current = State.Installed; return; }
			Fail(install.Exception?.GetBaseException().Message ?? "?");
		}
	}

	void Fail(string message)
	{
		_error = message;
		Current = State.Failed;
	}

	void StartInstall()
	{
		if (Release is not { } release) return;
		Current = State.Installing;
		// Set to 0 before the task starts, so Draw never shows the -1 start value once installing.
		_percent = 0;
		// The install reports a fraction, so 0.5 is stored as 50. Unlike Progress<T>, SyncProgress
		// calls back directly on the reporting thread, which is why _percent is volatile.
		var progress = new SyncProgress(f => _percent = (int)(f * 100));
		_installing = Task.Run(() => _install(release, progress));
	}

	bool Busy => Current is State.Checking or State.Installing;
	int MaxScroll => Math.Max(0, _notes.Count - NoteLines);
	void Page(bool down) => _scroll = Math.Clamp(_scroll + (down ? NoteLines : -NoteLines), 0, MaxScroll);

	public GameAction? MapClick(ScreenClick click)
	{
		if (click.Right) return GameAction.Cancel;
		int row = click.Y / 8;
		if (Current == State.Available)
		{
			if (row == MoreRow && _notes.Count > NoteLines)
			{
				// A click on "More" turns the page, and from the last page goes back to the first.
				_scroll = _scroll >= MaxScroll ? 0 : Math.Min(MaxScroll, _scroll + NoteLines);
				return null;
			}
			int i = row - FirstChoiceRow;
			if (i >= 0 && i < Choices.Length) { Cursor = i; return GameAction.Confirm; }
			return null;
		}
		// In every other state any left click confirms, and Update then closes the screen or
		// restarts.
		return GameAction.Confirm;
	}

	public void Hover(int x, int y)
	{
		int i = y / 8 - FirstChoiceRow;
		if (Current == State.Available && i >= 0 && i < Choices.Length) Cursor = i;
	}

	public void Update(ActionInput input)
	{
		Poll();
		// While checking or installing, all input is ignored, including closing the screen.
		if (Busy) return;
		var close = input.Pressed(GameAction.Cancel) || input.Pressed(GameAction.Controls);
		switch (Current)
		{
			case State.Available:
				if (close) { _host.Pop(); return; }
				if (input.Pressed(GameAction.MenuUp) || input.Pressed(GameAction.MenuDown)) Cursor = 1 - Cursor;
				if (input.Pressed(GameAction.PreviousMember) || input.Pressed(GameAction.StepUpRight)) Page(false);
				if (input.Pressed(GameAction.NextMember) || input.Pressed(GameAction.StepDownRight)) Page(true);
				// Three lines per wheel step; a positive step lowers _scroll, so it scrolls toward
				// the top.
				if (input.WheelSteps != 0) _scroll = Math.Clamp(_scroll - input.WheelSteps * 3, 0, MaxScroll);
				if (input.Pressed(GameAction.Confirm))
				{
					if (Cursor == 0) StartInstall(); else _host.Pop();
				}
				return;
			case State.Installed:
				// Either button takes it: the game restarts straight away.
				if (input.Pressed(GameAction.Confirm) || close) { _restart(); _host.Quit(); }
				return;
			default:
				if (close || input.Pressed(GameAction.Confirm)) _host.Pop();
				return;
		}
	}

	int Message(IndexedFrame f, int row, string text, byte colour, int maxLines = 12)
	{
		// Wraps to Width, draws at most maxLines lines from column 2, and returns the next free
		// row so callers can stack text.
		foreach (var line in SetupScreen.Wrap(text, Width).Take(maxLines)) Chrome.Text(f, _font, 2, row++, line, colour);
		return row;
	}

	public void Draw(IndexedFrame f, ActionInput input)
	{
		Poll();
		f.Clear(0);
		Chrome.Box(f, 0, 0, 39, 24);
		Chrome.Text(f, _font, 2, 1, "UPDATES", 15);
		Chrome.Text(f, _font, 2, 2, $"THIS VERSION: {AppVersion.Text.ToUpperInvariant()}", 7);
		switch (Current)
		{
			case State.Checking:
				Message(f, MessageRow, "Asking GitHub for the latest release...", NoteLines);
				break;
			case State.DevBuild:
				Message(f, MessageRow, $"This is a build of your own: it does not update itself. Releases: {AppVersion.ReleasesPage}", NoteLines);
				break;
			case State.UpToDate:
				Message(f, MessageRow, "You have the latest version.", NoteLines);
				break;
			case State.NoBuild:
				Message(f, MessageRow, $"Version {Latest?.ToString(3) ?? "?"} is out, but not for this system. " +
					$"Download it from {AppVersion.ReleasesPage}", NoteLines);
				break;
			case State.Available:
				Message(f, MessageRow, $"Version {Release.Version.ToString(3)} is out:", 15, 1);
				for (int i = 0; i < NoteLines && _scroll + i < _notes.Count; i++)
					Chrome.Text(f, _font, 2, NotesRow + i, _notes[_scroll + i], 11);
				if (_notes.Count > NoteLines)
					Chrome.Text(f, _font, 2, MoreRow, $"MORE ({_scroll + 1}-{Math.Min(_scroll + NoteLines, _notes.Count)} OF {_notes.Count})", 7);
				for (int i = 0; i < Choices.Length; i++)
				{
					Chrome.Text(f, _font, 3, FirstChoiceRow + i, Choices[i], i == Cursor ? (byte)15 : (byte)NoteLines);
					if (i == Cursor) Chrome.Text(f, _font, 1, FirstChoiceRow + i, ">", 14);
				}
				Message(f, NoteRow, "The game restarts after the update: save first if you are playing.", 14, 2);
				break;
			case State.Installing:
				// A report of 1.0 makes _percent 100, so the text switches from download progress
				// to placing the files; Math.Max hides the -1 start value.
				Message(f, MessageRow, _percent >= 100
					? "Putting the new version in place..."
					: $"Downloading version {Release?.Version.ToString(3) ?? "?"}: {Math.Max(0, _percent)}%", NoteLines);
				break;
			case State.Installed:
				Message(f, MessageRow, $"Version {Release?.Version.ToString(3) ?? "?"} is in place.", 15);
				break;
			case State.Failed:
				Message(f, MessageRow, "The update failed: " + _error + ". Nothing was changed. You can download it from " + AppVersion.ReleasesPage, 12);
				break;
		}
		// No help line while busy, because Update ignores input then.
		if (Busy) return;
		var bindings = input.Bindings;
		// Key labels come from the gamepad bindings only when it was the last device used, and
		// from the keyboard otherwise; a mouse user sees "CLICK".
		var device = input.LastDevice == InputDevice.Gamepad ? InputDevice.Gamepad : InputDevice.Keyboard;
		var confirm = input.LastDevice == InputDevice.Mouse ? "CLICK" : PromptLabels.For(bindings, GameAction.Confirm, device);
		var back = $"{PromptLabels.For(bindings, GameAction.Cancel, device)} BACK";
		var hint = Current == State.Installed
			? $"{confirm}: START THE NEW VERSION"
			: input.LastDevice == InputDevice.Mouse ? "CLICK TO CHOOSE  RIGHT CLICK: BACK" : $"{confirm} CHOOSE  {back}";
		// Cut to 37 characters so the hint stays inside the box drawn from column 0 to 39.
		Chrome.Text(f, _font, 2, HelpRow, hint.Length > 37 ? hint[..37] : hint, 7);
	}

	sealed class SyncProgress(Action<double> report) : IProgress<double>
	{
		public void Report(double value) => report(value);
	}
}
