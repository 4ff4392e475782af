/*
 * Turns braille key down and up events into completed chords. Dot keys collect into a pending set
 * while held, and a Character chord is emitted only when the last held dot key is released.
 * Backspace, Enter and Space emit their chord at once on key-down. Pressed keys, pending dots and
 * timestamps persist between calls, so events must arrive in order. Each event first drops all
 * state if keys are still held and the gap since the previous event exceeds the stuck-key timeout.
 */
namespace NortaNo.Windows.Core.Chords;

public sealed class BrailleChordStateMachine : IChordStateMachine
{
    private readonly ChordRecognitionOptions options;
    private readonly HashSet<BrailleKey> pressedKeys = new();
    private readonly HashSet<BrailleDot> pendingDots = new();
    private DateTimeOffset? startedAt;
    private DateTimeOffset? lastEventAt;

    public BrailleChordStateMachine()
        : this(ChordRecognitionOptions.Default)
    {
    }

    public BrailleChordStateMachine(ChordRecognitionOptions options)
    {
        this.options = options;
    }

    public ChordTransitionResult KeyDown(BrailleKey key, DateTimeOffset timestamp)
    {
        // Recovery runs before lastEventAt is updated, so the gap is measured from the previous
        // event.
        RecoverIfStale(timestamp);
        lastEventAt = timestamp;

        if (IsActionKey(key))
        {
            if (pressedKeys.Contains(key))
            {
                return Suppressed("repeat action key ignored");
            }

            pressedKeys.Add(key);
            // Action chords carry no dots and start and finish at the same instant; pending dots
            // are left untouched.
            return new ChordTransitionResult(
                new BrailleChord(ToActionKind(key), new HashSet<BrailleDot>(), timestamp, timestamp),
                options.SuppressBrailleKeys);
        }

        if (!TryGetDot(key, out var dot))
        {
            // Keys that map to neither an action nor a dot, such as Command, pass through
            // unsuppressed.
            return new ChordTransitionResult(null, false);
        }

        if (pressedKeys.Contains(key))
        {
            return Suppressed("repeat dot key ignored");
        }

        startedAt ??= timestamp;
        pressedKeys.Add(key);
        pendingDots.Add(dot);
        return Suppressed();
    }

    public ChordTransitionResult KeyUp(BrailleKey key, DateTimeOffset timestamp)
    {
        RecoverIfStale(timestamp);
        lastEventAt = timestamp;

        if (IsActionKey(key))
        {
            pressedKeys.Remove(key);
            return Suppressed();
        }

        if (!TryGetDot(key, out _))
        {
            return new ChordTransitionResult(null, false);
        }

        pressedKeys.Remove(key);
        // Completion waits until every dot key is up: after pressing 1 and 2, releasing 1 is
        // suppressed and releasing 2 emits {1,2}. Held action keys do not block it.
        if (pendingDots.Count == 0 || HasPressedDotKeys())
        {
            return Suppressed();
        }

        // The dots are copied because ClearPendingChord empties the live set right after.
        var chord = new BrailleChord(
            BrailleChordKind.Character,
            pendingDots.ToHashSet(),
            startedAt ?? timestamp,
            timestamp);
        ClearPendingChord();
        return new ChordTransitionResult(chord, options.SuppressBrailleKeys);
    }

    public void Reset(ChordResetReason reason)
    {
        pressedKeys.Clear();
        ClearPendingChord();
        lastEventAt = null;
    }

    private void RecoverIfStale(DateTimeOffset timestamp)
    {
        if (lastEventAt is null || pressedKeys.Count == 0)
        {
            return;
        }

        // With the default 1500 ms, a gap of exactly 1500 ms keeps state, but 1501 ms resets it
        // and discards pending dots.
        if (timestamp - lastEventAt.Value <= options.StuckKeyTimeout)
        {
            return;
        }

        Reset(ChordResetReason.StuckKeyRecovery);
    }

    private bool HasPressedDotKeys()
    {
        return pressedKeys.Any(key => TryGetDot(key, out _));
    }

    private void ClearPendingChord()
    {
        pendingDots.Clear();
        startedAt = null;
    }

    private ChordTransitionResult Suppressed(string? diagnostic = null)
    {
        return new ChordTransitionResult(null, options.SuppressBrailleKeys, diagnostic);
    }

    private static bool IsActionKey(BrailleKey key)
    {
        return key is BrailleKey.Backspace or BrailleKey.Enter or BrailleKey.Space;
    }

    private static BrailleChordKind ToActionKind(BrailleKey key)
    {
        return key switch
        {
            BrailleKey.Backspace => BrailleChordKind.Backspace,
            BrailleKey.Enter => BrailleChordKind.Enter,
            BrailleKey.Space => BrailleChordKind.Space,
            _ => BrailleChordKind.Command
        };
    }

    private static bool TryGetDot(BrailleKey key, out BrailleDot dot)
    {
        dot = key switch
        {
            BrailleKey.Dot1 => BrailleDot.Dot1,
            BrailleKey.Dot2 => BrailleDot.Dot2,
            BrailleKey.Dot3 => BrailleDot.Dot3,
            BrailleKey.Dot4 => BrailleDot.Dot4,
            BrailleKey.Dot5 => BrailleDot.Dot5,
            BrailleKey.Dot6 => BrailleDot.Dot6,
            _ => default
        };

        // BrailleDot starts at 1, so default (0) marks a non-dot key.
        return dot != default;
    }
}
