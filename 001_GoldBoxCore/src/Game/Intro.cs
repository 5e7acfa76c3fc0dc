namespace GoldBox.Core.Game;

// CHARACT.C:1028-1300 — Title_Screen. Step selects which view is shown and
// which timer runs; the title's flash counter and burst state live here too.
public sealed class Intro
{
	public static readonly TimeSpan LogoTime = TimeSpan.FromSeconds(5);
	public static readonly TimeSpan TitleTime = TimeSpan.FromSeconds(5);
	public static readonly TimeSpan CreditsTime = TimeSpan.FromSeconds(10);

	// Each flash of a burst is five background colour changes:
	// 150,100,50,100,150 ms.
	public static readonly IReadOnlyList<(byte Colour, int Milliseconds)> Flash =
	[
		(9, 150),
		(11, 100),
		(15, 50),
		(11, 100),
		(9, 150),
	];

	/// <summary>
	/// One flash lasts 150+100+50+100+150 = 550 ms, so a burst of 2..4 flashes runs 1100..2200 ms.
	/// </summary>
	public static readonly TimeSpan FlashTime =
		TimeSpan.FromMilliseconds(Flash.Sum(s => s.Milliseconds));

	// Every title pass adds a random 0..3 to the counter; above 50000 a burst
	// of 2..4 flashes is due. A key pressed during a burst ends the intro once
	// the burst has finished.
	public const int FlashThreshold = 50000;
	public const byte FlashRegister = 1;     // background; 0 remains text

	public static readonly IReadOnlyList<(int X, int Y, int Width, int Height)> CreditWindows =
	[
		(1, 1, 38, 3),
		(1, 5, 38, 23),
	];

	public static readonly IReadOnlyList<IntroLine> CreditLines =
	[
		new(5, 1, 10, 0), new(26, 1, 14, 1),
		new(15, 2, 10, 2),
		new(2, 3, 10, 3),
		new(1, 5, 10, 4), new(18, 5, 14, 5),
		new(14, 6, 11, 6),
		new(2, 7, 14, 7), new(20, 7, 14, 8),
		new(2, 8, 11, 9), new(20, 8, 14, 7),
		new(2, 9, 11, 10), new(20, 9, 11, 11),
		new(2, 10, 11, 12), new(20, 10, 11, 10),
		new(2, 11, 11, 13),
		new(2, 13, 14, 14), new(20, 13, 14, 15),
		new(2, 14, 11, 16), new(20, 14, 11, 17),
		new(2, 15, 11, 18), new(20, 15, 11, 12),
		new(2, 16, 11, 19), new(20, 16, 11, 20),
		new(2, 17, 11, 21), new(20, 17, 11, 22),
		new(2, 19, 14, 23), new(20, 19, 14, 24),
		new(2, 20, 11, 20), new(20, 20, 11, 25),
		new(2, 22, 14, 26), new(11, 22, 11, 27),
		new(2, 23, 11, 28),
	];

	// Credit texts 0..28.
	public const int CreditTexts = 29;
	public const int PassesPerMillisecond = 40;
	public const int PassesPerMillisecondAt3000Cycles = 6;

	public Intro(bool logo, bool title, bool flashes, bool credits, Func<int, int> random,
		int passesPerMillisecond = PassesPerMillisecond)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(passesPerMillisecond, 1);
		// TicksPerMillisecond is 10000, so 40 passes give 250 ticks per pass and 6 give 1666, with
		// the remainder dropped. The guard above keeps the divisor non-zero.
		_passTicks = TimeSpan.TicksPerMillisecond / passesPerMillisecond;
		_logo = logo;
		_title = title;
		_flashes = flashes;
		_credits = credits;
		_random = random;
		Step = IntroStep.Logo;
		// Unrequested views are skipped at once; with none requested, Step is already Done.
		Skip();
	}

	public IntroStep Step { get; private set; }
	public int FlashesShown { get; private set; }

	// The background colour while a title flash burst is running, otherwise null.
	public byte? FlashColour(TimeSpan now)
	{
		if (Step != IntroStep.Title || _burstStart is not { } start || now < start)
			return null;
		var elapsed = now - start;
		if (elapsed >= FlashTime * _burstFlashes)
			return null;
		// The offset inside the current flash, e.g. 700 ms elapsed gives 150, which falls past the
		// first 150 ms step into colour 11.
		var offset = (long)elapsed.TotalMilliseconds % (long)FlashTime.TotalMilliseconds;
		foreach (var (colour, ms) in Flash)
		{
			if (offset < ms)
				return colour;
			offset -= ms;
		}
		return null;
	}

	// CHARACT.C:1245-1264.
	public void Key(TimeSpan now)
	{
		Advance(now);
		if (Step == IntroStep.Done)
			return;
		if (Step == IntroStep.Title && _burstStart is not null)
		{
			// The key is held until the burst has been drawn.
			_keyPending = true;
			return;
		}
		Step = IntroStep.Done;
	}

	// The title runs in passes of 1/passesPerMillisecond ms; logo and credits
	// run on their own timers.
	public void Advance(TimeSpan now)
	{
		while (Step != IntroStep.Done)
		{
			// A step entered without a time starts at the first Advance after it. Next passes the
			// exact end of the previous step, so timing does not depend on how often Advance is
			// called.
			var start = _stepStart ??= now;
			if (Step == IntroStep.Title)
			{
				if (!RunTitle(start, now))
					return;
				continue;
			}
			var window = Step == IntroStep.Logo ? LogoTime : CreditsTime;
			if (now - start < window)
				return;
			// Chaining from start + window lets one late call run through several steps.
			Next(start + window);
		}
	}

	private bool RunTitle(TimeSpan start, TimeSpan now)
	{
		if (_passTime < start)
			_passTime = start; // Passes start at the title's start.
		var end = start + TitleTime;
		while (true)
		{
			if (_burstStart is { } burst)
			{
				// A key pressed during a burst ends the intro only after the
				// burst has been drawn.
				var flashEnd = burst + FlashTime * _burstFlashes;
				if (now < flashEnd)
					return false;
				_burstStart = null;
				// Passes resume at the burst's end, so burst time counts against the title's 5 s.
				_passTime = flashEnd;
				if (_keyPending)
				{
					Step = IntroStep.Done;
					return true;
				}
				if (_passTime >= end)
				{
					Next(_passTime);
					return true;
				}
			}
			var pass = TimeSpan.FromTicks(_passTicks);
			if (_passTime < end && _passTime + pass > end)
				pass = end - _passTime; // Don't overshoot the title's end.
			// A pass never runs ahead of the current time.
			if (_passTime + pass > now)
				return false;
			_passTime += pass;
			if (_flashes)
			{
				_counter += _random(4);
				if (_counter > FlashThreshold)
				{
					_counter = 0;
					// 2..4 flashes per burst.
					_burstFlashes = _random(3) + 2;
					FlashesShown += _burstFlashes;
					_burstStart = _passTime;
					// A burst started on the last pass still plays in full before the title ends.
					continue;
				}
			}
			if (_passTime >= end)
				break;
		}
		Next(_passTime);
		return true;
	}

	// CHARACT.C:1127-1152; only requested views consume time or draw.
	private void Next(TimeSpan? at = null)
	{
		Step++;
		_stepStart = at;
		// Burst and pending key belong to the title only and never carry into the next step.
		_burstStart = null;
		_keyPending = false;
		Skip();
	}

	private void Skip()
	{
		// Step++ follows IntroStep's declared order; Done ends the loop.
		while (Step switch { IntroStep.Logo => !_logo, IntroStep.Title => !_title, IntroStep.Credits => !_credits, _ => false })
			Step++;
	}

	private readonly bool _logo;
	private readonly bool _title;
	private readonly bool _flashes;
	private readonly bool _credits;
	private readonly Func<int, int> _random;
	private readonly long _passTicks;

	private TimeSpan? _stepStart;
	private TimeSpan _passTime;
	private int _counter;
	private TimeSpan? _burstStart;
	private int _burstFlashes;
	private bool _keyPending;
}
