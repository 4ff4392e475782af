/*
 * Turns key events from a keyboard hook into braille typing, commands and speech for the focused
 * control. HandleKeyDown and HandleKeyUp pass each event through a series of gates: system
 * modifiers, NortaNo's web surface, the enabled state, secure fields, a known focus, and an
 * adapter that can handle it. After those gates, dot keys go to the BrailleInputEngine, and its
 * result is posted to the dispatcher. Apply then executes the result through the focused
 * application's adapter and speaks the outcome. Dot7, Dot8 and Dot9 act on release, and a held
 * Dot7 turns the arrows, Dot2 and Dot3 into reading shortcuts. Shared state is the focused
 * control, the key-down flags, a pending document-read timer and a typed-word tracker, and NVDA is
 * kept informed of who owns input.
 */
using System;
using System.Threading;
using NortaNo.Windows.Accessibility.Nvda;
using NortaNo.Windows.Accessibility.Speech;
using NortaNo.Windows.Adapters;
using NortaNo.Windows.Core;
using NortaNo.Windows.Core.Chords;
using NortaNo.Windows.Core.Commands;
using NortaNo.Windows.Core.Speech;
using NortaNo.Windows.Core.Translation;
using NortaNo.Windows.Diagnostics;
using NortaNo.Windows.Input.Focus;
using NortaNo.Windows.Input.Keyboard;
using NortaNo.Windows.Input.Security;
using NortaNo.Windows.Input.Text;
using NortaNo.Windows.Runtime.Input;

namespace NortaNo.Windows.Runtime.Modes;

public sealed class BrailleInputModeController
{
    private readonly BrailleInputEngine engine;
    private readonly IFocusTracker focusTracker;
    private readonly ISecureFieldDetector secureFieldDetector;
    private readonly IApplicationAdapterResolver adapterResolver;
    private readonly ISpeechCoordinator speechCoordinator;
    private readonly ITextContextReader textContextReader;
    private readonly IInputActionDispatcher dispatcher;
    private readonly INvdaInputModeStatePublisher nvdaInputModeStatePublisher;
    private readonly INvdaBridgeHeartbeatReader nvdaBridgeHeartbeatReader;
    private readonly Func<bool> isNvdaRunning;
    private readonly IDiagnosticLog? log;
    /// <summary>
    /// A heartbeat counts as fresh when it is at most this old. For example, a heartbeat 2.5 s old
    /// passes, while one 3.1 s old triggers the warning.
    /// </summary>
    private static readonly TimeSpan NvdaBridgeHeartbeatMaxAge = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Keeps the stale-bridge warning to one announcement per stale period. It is cleared whenever
    /// a fresh heartbeat is seen or input is not owned.
    /// </summary>
    private bool nvdaBridgeWarned;
    /// <summary>
    /// The last control reported by the focus tracker, replaced in HandleFocusChanged. When it is
    /// null, key events pass through and commands are refused.
    /// </summary>
    private FocusedControlInfo? focusedControl;
    /// <summary>
    /// True between a Dot7 press and its release. While it is set, Dot2, Dot3 and the arrow keys
    /// act as reading and navigation shortcuts.
    /// </summary>
    private bool backspaceKeyDown;
    /// <summary>
    /// Set when a shortcut is used while Dot7 is held, so that releasing Dot7 does not also delete
    /// a character.
    /// </summary>
    private bool backspaceUsedAsModifier;
    /// <summary>
    /// Dot8 and Dot9 fire only on release, and only if their press was seen; these flags record
    /// that press.
    /// </summary>
    private bool enterKeyDown;
    private bool spaceKeyDown;
    /// <summary>
    /// True after Dot7+Dot3 until the upgrade window closes. A Dot2 arriving in that window turns
    /// the document read into word practice.
    /// </summary>
    private bool readingChordDocumentPending;
    /// <summary>
    /// A one-shot timer that fires once ReadingChordUpgradeWindow has passed after Dot3.
    /// </summary>
    private Timer? readingChordUpgradeTimer;
    /// <summary>
    /// Remembers which line-edge announcement was spoken last, so that a second press in the same
    /// direction crosses the line instead of announcing again.
    /// </summary>
    private BrailleCommand navigationPreviewCommand = BrailleCommand.None;
    /// <summary>
    /// The characters typed since the last whitespace or reset. It is used to announce the finished
    /// word when Space or Enter is pressed.
    /// </summary>
    private string currentTypedWord = string.Empty;
    /// <summary>
    /// Windows virtual-key codes for the left, up, right and down arrow keys.
    /// </summary>
    private const int VkLeft = 0x25;
    private const int VkUp = 0x26;
    private const int VkRight = 0x27;
    private const int VkDown = 0x28;
    /// <summary>
    /// The time Dot2 has, after Dot7+Dot3, to turn a document read into practice of the current
    /// word.
    /// </summary>
    private static readonly TimeSpan ReadingChordUpgradeWindow = TimeSpan.FromMilliseconds(220);

    /// <summary>
    /// Every optional dependency falls back to a working default. Text context is read through UI
    /// Automation and a clipboard-based reader combined in FallbackTextContextReader, and actions
    /// run through ImmediateInputActionDispatcher. The NVDA publisher and heartbeat reader are null
    /// objects, and NVDA is treated as not running, so no bridge warning can be raised by default.
    /// </summary>
    public BrailleInputModeController(
        BrailleInputEngine engine,
        IFocusTracker focusTracker,
        ISecureFieldDetector secureFieldDetector,
        IApplicationAdapterResolver adapterResolver,
        ISpeechCoordinator speechCoordinator,
        ITextContextReader? textContextReader = null,
        IInputActionDispatcher? dispatcher = null,
        INvdaInputModeStatePublisher? nvdaInputModeStatePublisher = null,
        INvdaBridgeHeartbeatReader? nvdaBridgeHeartbeatReader = null,
        Func<bool>? isNvdaRunning = null,
        IDiagnosticLog? log = null)
    {
        this.engine = engine;
        this.focusTracker = focusTracker;
        this.secureFieldDetector = secureFieldDetector;
        this.adapterResolver = adapterResolver;
        this.speechCoordinator = speechCoordinator;
        this.textContextReader = textContextReader ?? new FallbackTextContextReader(new ITextContextReader[]
        {
            new UiAutomationTextContextReader(log),
            new KeyboardClipboardTextContextReader(log)
        });
        this.dispatcher = dispatcher ?? new ImmediateInputActionDispatcher();
        this.nvdaInputModeStatePublisher = nvdaInputModeStatePublisher ?? NullNvdaInputModeStatePublisher.Instance;
        this.nvdaBridgeHeartbeatReader = nvdaBridgeHeartbeatReader ?? NullNvdaBridgeHeartbeatReader.Instance;
        this.isNvdaRunning = isNvdaRunning ?? (() => false);
        this.log = log;
        // Takes the current focus before subscribing, so input can be handled before the first
        // focus event arrives.
        focusedControl = focusTracker.Current;
        focusTracker.FocusChanged += HandleFocusChanged;
        // IsEnabled is still false at this point, so NVDA is told that NortaNo does not own input
        // yet.
        PublishNvdaInputModeState();
    }

    public bool IsEnabled { get; private set; }
    public BrailleCode Code => engine.Code;
    public BrailleGrade Grade => engine.Grade;

    /// <summary>
    /// Only sets the flag and informs NVDA; engine state left over from before is not reset here.
    /// </summary>
    public void Enable()
    {
        IsEnabled = true;
        PublishNvdaInputModeState();
    }

    /// <summary>
    /// Clears every deferred key flag and the typed word, so a later Enable cannot fire a release
    /// or announce a word left over from before.
    /// </summary>
    public void Disable()
    {
        IsEnabled = false;
        backspaceKeyDown = false;
        backspaceUsedAsModifier = false;
        enterKeyDown = false;
        spaceKeyDown = false;
        currentTypedWord = string.Empty;
        CancelPendingDocumentRead();
        // The mode-change reason tells the engine why it is resetting, as distinct from the
        // focus-change resets used elsewhere.
        engine.Reset(ChordResetReason.NortaNoModeChange);
        PublishNvdaInputModeState();
    }

    public void Toggle()
    {
        if (IsEnabled)
        {
            Disable();
            return;
        }

        Enable();
    }

    /// <summary>
    /// Speaks the text as a generic event that interrupts current speech.
    /// </summary>
    public void Speak(string text)
    {
        Publish(text, SpeechEventKind.Generic);
    }

    /// <summary>
    /// Only the grade is announced. BrailleGrade.Grade2 gives "UEB grade 2 selected", and any other
    /// grade gives "UEB grade 1 selected".
    /// </summary>
    public void SetTranslationProfile(BrailleCode code, BrailleGrade grade, string? tableName = null)
    {
        engine.SetTranslationProfile(code, grade, tableName);
        Publish(DescribeGrade(grade) + " selected", SpeechEventKind.Generic);
    }

    /// <summary>
    /// Does nothing while disabled, so a refresh cannot claim input ownership.
    /// </summary>
    public void RefreshNvdaInputModeState()
    {
        if (IsEnabled)
        {
            PublishNvdaInputModeState();
        }
    }

    /// <summary>
    /// A true return means the key is consumed by NortaNo; a false return lets it reach the
    /// application.
    /// </summary>
    public bool HandleKeyDown(KeyboardInputEvent input)
    {
        return HandleInput(input, isKeyDown: true);
    }

    public bool HandleKeyUp(KeyboardInputEvent input)
    {
        return HandleInput(input, isKeyDown: false);
    }

    /// <summary>
    /// The gates run in a fixed order, and each one that fails returns false so the key reaches the
    /// application. System-modifier shortcuts and NortaNo's web surface also drop deferred keys and
    /// engine state. Only keys that pass every gate are consumed.
    /// </summary>
    private bool HandleInput(KeyboardInputEvent input, bool isKeyDown)
    {
        // When Ctrl, Alt or Windows is held, the key belongs to an application shortcut. Clearing
        // deferred state stops a held Dot7, Dot8 or Dot9 from firing on its later release.
        if (input.HasSystemModifier)
        {
            CancelDeferredInputState();
            engine.Reset(ChordResetReason.FocusChanged);
            return false;
        }

        // NortaNo's own web surface handles its input itself, so keys pass through and engine
        // state is cleared so nothing half-typed leaks into it later.
        if (focusedControl?.IsNortaNoWebSurface == true)
        {
            CancelDeferredInputState();
            engine.Reset(ChordResetReason.FocusChanged);
            return false;
        }

        // While enabled, arrow keys still work as reading navigation even though they are not
        // braille keys.
        if (!IsEnabled || input.BrailleKey is null)
        {
            if (IsEnabled && TryResolveReadNavigationShortcut(input, isKeyDown, out var readNavigationCommand))
            {
                return HandleCommand(readNavigationCommand);
            }

            // Any other non-braille key press throws away a half-formed chord, so its dots cannot
            // merge with later ones. Key releases of such keys leave the engine alone.
            if (IsEnabled && isKeyDown && input.BrailleKey is null)
            {
                engine.Reset(ChordResetReason.FocusChanged);
            }

            return false;
        }

        log?.Info($"Input {input.BrailleKey} {(isKeyDown ? "down" : "up")} focused={DescribeFocus(focusedControl)}.");

        // This runs for every braille key event, press and release alike, so both announce that
        // braille input is off.
        if (secureFieldDetector.IsSecure(focusedControl))
        {
            engine.Reset(ChordResetReason.FocusChanged);
            Publish("secure field; Braille input off", SpeechEventKind.Generic);
            return false;
        }

        if (focusedControl is null)
        {
            engine.Reset(ChordResetReason.FocusChanged);
            return false;
        }

        // The adapter is resolved per event, so each key uses whatever adapter the currently
        // focused control maps to.
        var adapter = adapterResolver.Resolve(focusedControl);
        if (!adapter.CanHandle(focusedControl))
        {
            log?.Info($"Not suppressing {input.BrailleKey}; no adapter for {DescribeFocus(focusedControl)}.");
            engine.Reset(ChordResetReason.FocusChanged);
            return false;
        }

        // Dot7 is checked first, so Dot7 itself never reaches the engine directly; it only becomes
        // a backspace when released.
        if (input.BrailleKey == BrailleKey.Dot7)
        {
            return HandleDeferredBackspace(isKeyDown, adapter);
        }

        // While Dot7 is held, Dot2 and Dot3 are diverted to reading shortcuts before they could be
        // read as dots.
        if (backspaceKeyDown &&
            (input.BrailleKey == BrailleKey.Dot2 ||
             input.BrailleKey == BrailleKey.Dot3))
        {
            return HandleReadingShortcutKey(input.BrailleKey!.Value, isKeyDown, input.IsRepeat);
        }

        // Dot8 uses enterKeyDown and Dot9 uses spaceKeyDown; both act only on release.
        if (input.BrailleKey == BrailleKey.Dot8)
        {
            return HandleDeferredAction(isKeyDown, adapter, BrailleKey.Dot8, ref enterKeyDown);
        }

        if (input.BrailleKey == BrailleKey.Dot9)
        {
            return HandleDeferredAction(isKeyDown, adapter, BrailleKey.Dot9, ref spaceKeyDown);
        }

        // Every other braille key goes to the engine with its original timestamp. The key is
        // consumed whether or not the result carries any text or command.
        var result = isKeyDown
            ? engine.KeyDown(input.BrailleKey.Value, input.Timestamp)
            : engine.KeyUp(input.BrailleKey.Value, input.Timestamp);

        DispatchApply(result, adapter);

        return true;
    }

    /// <summary>
    /// The adapter captured here is the one the result is applied through, even if focus changes
    /// before the posted work runs.
    /// </summary>
    private void DispatchApply(BrailleInputResult result, IApplicationAdapter adapter)
    {
        dispatcher.Post(() => { Apply(result, adapter); });
    }

    /// <summary>
    /// Only one of three branches runs, in priority order: replace previous characters, insert
    /// text, or run a command. The typed-word tracker is updated only when the adapter reports the
    /// action as handled. Speech comes from one source, chosen in this order: the pre-read deleted
    /// character, context fallback, the adapter's speech, and the engine's speech. preActionSpeech
    /// is the word captured before Dot8 or Dot9 was applied.
    /// </summary>
    private void Apply(BrailleInputResult result, IApplicationAdapter adapter, SpeechEvent? preActionSpeech = null)
    {
        AdapterCommandResult? adapterResult = null;
        char? preReadDeletedCharacter = null;

        // For example, a count of 2 with "the" asks the adapter to remove two characters and
        // insert "the". The tracker then drops two characters and appends "the".
        if (result.ReplacePreviousCharacterCount > 0)
        {
            var replacement = result.TextToInsert ?? string.Empty;
            log?.Info($"Replacing {result.ReplacePreviousCharacterCount} character(s) with {LogPrivacy.Text(replacement)} through adapter {adapter.Name}.");
            adapterResult = adapter.ReplacePreviousText(result.ReplacePreviousCharacterCount, replacement);
            if (adapterResult.Handled)
            {
                TrackReplacement(result.ReplacePreviousCharacterCount, replacement);
            }
        }
        else if (!string.IsNullOrEmpty(result.TextToInsert))
        {
            log?.Info($"Inserting {LogPrivacy.Text(result.TextToInsert)} through adapter {adapter.Name}.");
            adapterResult = adapter.InsertText(result.TextToInsert);
            if (adapterResult.Handled)
            {
                TrackInsertedText(result.TextToInsert);
            }
        }
        else if (result.Command != BrailleCommand.None)
        {
            log?.Info($"Executing {result.Command} through adapter {adapter.Name}.");

            // Capture the character before deletion so we don't depend on late UIA reads.
            if (result.Command == BrailleCommand.Backspace && focusedControl is not null)
            {
                // Makes up to the given number of attempts, sleeping 30 ms after each miss. Six
                // misses therefore block the dispatcher for about 180 ms.
                var readCharacterBeforeCaret = (int attempts) =>
                {
                    for (int i = 0; i < attempts; i++)
                    {
                        char? ch = textContextReader.GetCharacterBeforeCaret(focusedControl);
                        if (ch.HasValue)
                        {
                            preReadDeletedCharacter = ch.Value;
                            break;
                        }
                        Thread.Sleep(30);
                    }
                };
                // An exception from the reader ends the attempts and leaves
                // preReadDeletedCharacter null, which sends the code on to the engine copy below.
                try { readCharacterBeforeCaret(6); } catch { }

                // If the live control gave nothing, the engine's own copy of the visible text
                // supplies the character; the index must be in 1..Length, so a caret at 0 yields
                // no character.
                if (preReadDeletedCharacter == null)
                {
                    try
                    {
                        // For example, visible text "cat" with index 3 yields 't'.
                        var (visibleText, visibleIndex) = engine.GetVisibleTextAndIndex();
                        if (visibleIndex > 0 && visibleIndex <= visibleText.Length)
                        {
                            preReadDeletedCharacter = visibleText[visibleIndex - 1];
                        }
                    }
                    catch { }
                }
            }
            
            adapterResult = adapter.ExecuteCommand(result.Command);
            if (adapterResult.Handled)
            {
                TrackCommand(result.Command);
            }

            // If deleting backward, announce the captured deleted char immediately to avoid timeouts
            if (result.Command == BrailleCommand.Backspace)
            {
                if (preReadDeletedCharacter.HasValue)
                {
                    var deleted = preReadDeletedCharacter.Value;
                    log?.Info($"Using pre-read deleted character for speech: {LogPrivacy.Text(deleted)}");
                    speechCoordinator.Publish(new SpeechEvent(NortaNoSpeechFormatter.DescribeDeletedCharacter(deleted), SpeechEventKind.DeletedCharacter, Interrupt: true));
                    return;
                }
                else if (ShouldUseContextSpeech(result.Command, adapterResult?.Speech))
                {
                    // Try a generic fallback if we couldn't pre-read
                    var deletedSpeech = TryCreateFallbackSpeech(result.Command, preReadDeletedCharacter);
                    if (deletedSpeech is not null)
                    {
                        speechCoordinator.Publish(deletedSpeech);
                        return;
                    }
                }
            }
        }

        // Adapter messages flagged for speech are also logged as warnings.
        if (adapterResult?.ShouldSpeakMessage == true)
        {
            var message = adapterResult.Message;
            if (!string.IsNullOrEmpty(message))
            {
                log?.Warning(message);
                Publish(message, SpeechEventKind.Generic);
            }
        }

        // Speech from the adapter outranks speech from the engine.
        var speech = adapterResult?.Speech ?? result.Speech;
        // For Enter, the finished word is spoken first, and "enter" interrupts only when there was
        // no word to speak, so it does not cut the word off.
        if (result.Command == BrailleCommand.Enter)
        {
            var punctuationSpeech = preActionSpeech ?? adapterResult?.Speech ?? CreateCompletedWordWithAttachedPunctuationSpeechFromEngine();
            if (punctuationSpeech is not null)
            {
                speechCoordinator.Publish(punctuationSpeech);
            }

            speech = new SpeechEvent("enter", SpeechEventKind.Enter, Interrupt: punctuationSpeech is null);
        }

        // When a scratch produced no speech, the word before the caret is spoken instead. It is
        // taken from the word captured before the key was applied, or else from the engine's
        // visible text.
        if (speech is null && result.Command == BrailleCommand.ScratchLast)
        {
            speech = preActionSpeech ?? CreateCompletedWordSpeechFromEngine();
        }

        // Generic or symbol-only speech is replaced by context speech for Backspace and for
        // character and word moves. Other commands get null from the fallback and keep their
        // original speech.
        if (speech is not null && ShouldUseContextSpeech(result.Command, speech))
        {
            var fallbackSpeech = TryCreateFallbackSpeech(result.Command, preReadDeletedCharacter);
            if (fallbackSpeech is not null)
            {
                speechCoordinator.Publish(fallbackSpeech);
                return;
            }
        }

        if (speech is not null)
        {
            speechCoordinator.Publish(speech);
        }
    }

    /// <summary>
    /// Both the press and the release are always consumed. A release with no recorded press is
    /// dropped; that happens when the press came before a focus change or a cancel. A release after
    /// Dot7 served as a modifier is dropped too. Otherwise Dot7 is played to the engine as a
    /// press-and-release pair. A repeated press re-arms both flags.
    /// </summary>
    private bool HandleDeferredBackspace(bool isKeyDown, IApplicationAdapter adapter)
    {
        if (isKeyDown)
        {
            backspaceKeyDown = true;
            backspaceUsedAsModifier = false;
            return true;
        }

        if (!backspaceKeyDown)
        {
            return true;
        }

        backspaceKeyDown = false;
        if (backspaceUsedAsModifier)
        {
            backspaceUsedAsModifier = false;
            return true;
        }

        DispatchActionKey(BrailleKey.Dot7, adapter);
        return true;
    }

    /// <summary>
    /// Every Dot2 or Dot3 event, including releases and repeats, marks Dot7 as used as a modifier.
    /// Only the first non-repeat press acts. For example, with Dot7 held, Dot3 at 0 ms followed by
    /// Dot2 at 150 ms gives PracticeCurrentWord. If Dot2 comes at 300 ms instead, ReadDocument has
    /// already fired at 220 ms and Dot2 gives ReadPreviousWord.
    /// </summary>
    private bool HandleReadingShortcutKey(BrailleKey key, bool isKeyDown, bool isRepeat)
    {
        backspaceUsedAsModifier = true;

        if (!isKeyDown || isRepeat)
        {
            return true;
        }

        if (key == BrailleKey.Dot2)
        {
            if (readingChordDocumentPending)
            {
                CancelPendingDocumentRead();
                HandleCommand(BrailleCommand.PracticeCurrentWord);
            }
            else
            {
                HandleCommand(BrailleCommand.ReadPreviousWord);
            }
            return true;
        }

        // A second Dot3 while a read is pending does not restart the window.
        if (!readingChordDocumentPending)
        {
            SchedulePendingDocumentRead();
        }

        return true;
    }

    /// <summary>
    /// Any earlier timer is disposed first, so only one document read can be pending. The timer
    /// fires once, because its period is infinite, and its thread-pool callback only posts the
    /// work.
    /// </summary>
    private void SchedulePendingDocumentRead()
    {
        readingChordDocumentPending = true;
        readingChordUpgradeTimer?.Dispose();
        readingChordUpgradeTimer = new Timer(_ =>
        {
            dispatcher.Post(ResolvePendingDocumentRead);
        }, null, ReadingChordUpgradeWindow, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// The timer hands this to the dispatcher rather than running it on a thread-pool thread, so it
    /// takes its turn with the program's other input work; the pending flag lets a cancel that
    /// arrives first turn it into a no-op.
    /// </summary>
    private void ResolvePendingDocumentRead()
    {
        if (!readingChordDocumentPending)
        {
            return;
        }

        // The flag is cleared before the command runs, so a Dot2 that comes afterwards reads the
        // previous word. If HandleCommand refuses, for example on a secure field, the read is
        // simply dropped.
        readingChordDocumentPending = false;
        HandleCommand(BrailleCommand.ReadDocument);
    }

    /// <summary>
    /// This is called on disable, on focus changes, when deferred state is cancelled, and when Dot2
    /// upgrades the chord.
    /// </summary>
    private void CancelPendingDocumentRead()
    {
        readingChordDocumentPending = false;
        readingChordUpgradeTimer?.Dispose();
        readingChordUpgradeTimer = null;
    }

    /// <summary>
    /// The flag is passed by reference so that Dot8 and Dot9 share one routine. Repeated presses
    /// keep it set, and only one action fires, on release.
    /// </summary>
    private bool HandleDeferredAction(bool isKeyDown, IApplicationAdapter adapter, BrailleKey key, ref bool keyDown)
    {
        if (isKeyDown)
        {
            keyDown = true;
            return true;
        }

        if (!keyDown)
        {
            return true;
        }

        keyDown = false;
        DispatchActionKey(key, adapter);
        return true;
    }

    /// <summary>
    /// On the dispatcher, Dot8 and Dot9 first capture the finished word, because applying Space or
    /// Enter clears the tracker. The key is then replayed as a press stamped with the current time
    /// and a release 1 ms later. Only the press result is applied; the release result is discarded.
    /// </summary>
    private void DispatchActionKey(BrailleKey key, IApplicationAdapter adapter)
    {
        dispatcher.Post(() =>
        {
            var timestamp = DateTimeOffset.UtcNow;
            SpeechEvent? punctuationSpeech = key is BrailleKey.Dot8 or BrailleKey.Dot9
                ? CreateCompletedWordWithAttachedPunctuationSpeech()
                : null;
            Apply(engine.KeyDown(key, timestamp), adapter, punctuationSpeech);
            engine.KeyUp(key, timestamp.AddMilliseconds(1));
        });
    }

    /// <summary>
    /// Acts only on key presses, and auto-repeat is allowed, so a held arrow keeps moving. With
    /// Dot7 held, left and right move by word and up and down practise a word; without Dot7 they
    /// move by character or line. Using a Dot7 combination marks Dot7 as a modifier, so releasing
    /// it does not delete. Keys that are not arrows return false.
    /// </summary>
    private bool TryResolveReadNavigationShortcut(KeyboardInputEvent input, bool isKeyDown, out BrailleCommand command)
    {
        command = BrailleCommand.None;
        if (!isKeyDown)
        {
            return false;
        }

        command = input.VirtualKey switch
        {
            VkLeft => backspaceKeyDown ? BrailleCommand.MovePreviousWord : BrailleCommand.MovePreviousCharacter,
            VkRight => backspaceKeyDown ? BrailleCommand.MoveNextWord : BrailleCommand.MoveNextCharacter,
            VkUp => backspaceKeyDown ? BrailleCommand.PracticeCurrentOrPreviousWord : BrailleCommand.MovePreviousLine,
            VkDown => backspaceKeyDown ? BrailleCommand.PracticeCurrentOrNextWord : BrailleCommand.MoveNextLine,
            _ => BrailleCommand.None
        };

        if (command == BrailleCommand.None)
        {
            return false;
        }

        if (backspaceKeyDown)
        {
            backspaceUsedAsModifier = true;
        }

        return true;
    }

    /// <summary>
    /// Uses the same secure, focus and adapter gates as key input, and returns false when any of
    /// them fails.
    /// </summary>
    private bool HandleCommand(BrailleCommand command)
    {
        if (secureFieldDetector.IsSecure(focusedControl) || focusedControl is null)
        {
            return false;
        }

        var adapter = adapterResolver.Resolve(focusedControl);
        if (!adapter.CanHandle(focusedControl))
        {
            return false;
        }

        // If user changed caret due to a movement command, cancel any pending delayed input so
        // pending braille-derived text doesn't race the movement and put text in the wrong place.
        if (IsCaretMovingCommand(command))
        {
            engine.CancelPendingInput(ChordResetReason.FocusChanged);
        }

        DispatchCommand(command, adapter);
        return true;
    }

    /// <summary>
    /// Finds the caret's line by '\n'. For example, in "ab\ncd" with the caret at 2,
    /// MoveNextCharacter is at the line end: the first press says "End of line.", and the second
    /// moves the braille cursor to 3, runs the move and says "Next line.". The preview state is
    /// cleared only by that second press. Blank lines and moves that are not at an edge return
    /// false.
    /// </summary>
    private bool TrySpeakLineEdgeArrival(string text, int caret, BrailleCommand cmd, IApplicationAdapter adapter)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var idx = Math.Clamp(caret, 0, text.Length);
        // LastIndexOf searches backward from idx - 1. A caret just after a newline therefore gets
        // lineStart equal to the caret.
        var previousNewline = text.LastIndexOf('\n', Math.Max(0, idx - 1));
        var lineStart = previousNewline < 0 ? 0 : previousNewline + 1;
        var nextNewline = text.IndexOf('\n', idx);
        var lineEnd = nextNewline < 0 ? text.Length : nextNewline;

        // Consider blank if there are no non-whitespace characters between lineStart and lineEnd.
        var lineSlice = text.Substring(lineStart, lineEnd - lineStart);
        if (string.IsNullOrWhiteSpace(lineSlice))
        {
            return false;
        }

        // Moving right at the end of a line: the first press only announces the edge,
        // a second consecutive press moves on to the next line.
        if (cmd == BrailleCommand.MoveNextCharacter && idx == lineEnd && idx < text.Length)
        {
            if (navigationPreviewCommand != BrailleCommand.MoveNextCharacter)
            {
                navigationPreviewCommand = BrailleCommand.MoveNextCharacter;
                speechCoordinator.Publish(new SpeechEvent("End of line.", SpeechEventKind.Enter, Interrupt: true));
                return true;
            }

            navigationPreviewCommand = BrailleCommand.None;
            engine.SetBrailleCursorFromVisibleIndex(Math.Min(text.Length, lineEnd + 1));
            DispatchCommand(cmd, adapter);
            speechCoordinator.Publish(new SpeechEvent("Next line.", SpeechEventKind.Enter, Interrupt: true));
            return true;
        }

        // Moving left at the start of a line: the first press only announces the edge,
        // a second consecutive press moves on to the previous line.
        if (cmd == BrailleCommand.MovePreviousCharacter && idx == lineStart && idx > 0)
        {
            if (navigationPreviewCommand != BrailleCommand.MovePreviousCharacter)
            {
                navigationPreviewCommand = BrailleCommand.MovePreviousCharacter;
                speechCoordinator.Publish(new SpeechEvent("Start of line.", SpeechEventKind.Enter, Interrupt: true));
                return true;
            }

            navigationPreviewCommand = BrailleCommand.None;
            engine.SetBrailleCursorFromVisibleIndex(Math.Max(0, lineStart - 1));
            DispatchCommand(cmd, adapter);
            speechCoordinator.Publish(new SpeechEvent("Previous line.", SpeechEventKind.Enter, Interrupt: true));
            return true;
        }

        return false;
    }

    /// <summary>
    /// A backward move checks the character before the caret, and a forward move checks the
    /// character at the caret; whitespace in that position is announced as "blank".
    /// </summary>
    private static bool TrySpeakWhitespaceBoundary(string text, int caret, bool isBackward, out string speech)
    {
        speech = string.Empty;
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var idx = Math.Clamp(caret, 0, text.Length);
        if (isBackward)
        {
            // previous character
            if (idx > 0 && char.IsWhiteSpace(text[idx - 1]))
            {
                speech = "blank";
                return true;
            }
        }
        else
        {
            if (idx < text.Length && char.IsWhiteSpace(text[idx]))
            {
                speech = "blank";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Apostrophes and hyphens count as word characters, so "don't" and "e-mail" read as single
    /// words.
    /// </summary>
    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '\'' || c == '-';

    /// <summary>
    /// Reads the word that ends before the caret, after skipping whitespace and then any
    /// punctuation run. For example, "hello, world" with the caret at 12 gives "world", and "hello,
    /// " with the caret at 7 skips the space and the comma and gives "hello".
    /// </summary>
    private static string ReadPreviousWord(string text, int caret)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var idx = Math.Clamp(caret - 1, 0, text.Length - 1);
        // If the character before caret is whitespace, first move left past whitespace
        while (idx >= 0 && char.IsWhiteSpace(text[idx])) idx--;
        if (idx < 0) return string.Empty;

        // If we're on punctuation (non-letter/digit, non-whitespace), skip the punctuation run and read the word before it
        if (!IsWordChar(text[idx]) && !char.IsWhiteSpace(text[idx]))
        {
            while (idx >= 0 && !IsWordChar(text[idx]) && !char.IsWhiteSpace(text[idx])) idx--;
            var end = idx;
            // move left to start of word
            while (idx >= 0 && IsWordChar(text[idx])) idx--;
            var start = idx + 1;
            if (start <= end && end >= 0) return text.Substring(start, end - start + 1);
            return string.Empty;
        }

        // Otherwise move left through word chars
        var wordEnd = idx;
        while (idx >= 0 && IsWordChar(text[idx])) idx--;
        var wordStart = idx + 1;
        if (wordStart <= wordEnd && wordEnd >= 0) return text.Substring(wordStart, wordEnd - wordStart + 1);
        return string.Empty;
    }

    /// <summary>
    /// Returns where a backward word move would land. For example, in "foo bar" a caret at 7 gives
    /// 4, the start of "bar", while a caret at 4, just after the space, gives 3, the space itself.
    /// </summary>
    private static int ComputePreviousWordBoundary(string text, int caret)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var len = text.Length;
        var idx = Math.Clamp(caret - 1, 0, len - 1);
        // If previous char is whitespace, boundary is at that whitespace character
        if (idx >= 0 && char.IsWhiteSpace(text[idx])) return Math.Max(0, idx);

        // If previous char is punctuation, boundary is at previous char
        if (idx >= 0 && !IsWordChar(text[idx])) return Math.Max(0, idx);

        // Else, find start of this word
        while (idx >= 0 && IsWordChar(text[idx])) idx--;
        return Math.Max(0, idx + 1);
    }

    /// <summary>
    /// Returns where a forward word move would land. For example, in "foo bar" a caret at 0 gives
    /// 3, the end of "foo", and a caret at 3 steps one past the space to 4.
    /// </summary>
    private static int ComputeNextWordEnd(string text, int caret)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        var len = text.Length;
        var idx = Math.Clamp(caret, 0, len);
        // If at whitespace, move just past it so the next forward read selects the following word
        if (idx < len && char.IsWhiteSpace(text[idx]))
        {
            return Math.Min(len, idx + 1);
        }

        // If at a word char, move to just after this word
        if (idx < len && IsWordChar(text[idx]))
        {
            while (idx < len && IsWordChar(text[idx])) idx++;
            return Math.Min(len, idx);
        }

        // If punctuation or other non-word char, move past it so the next read selects the following item
        if (idx < len)
        {
            return Math.Min(len, idx + 1);
        }

        return len;
    }

    /// <summary>
    /// When the character before the caret belongs to a word, the method returns that word from its
    /// start up to the caret; "hello" with the caret at 3 gives "hel". Otherwise it skips
    /// whitespace and returns the next word, or an empty string when punctuation comes first.
    /// </summary>
    private static string ReadCurrentOrWordAt(string text, int caret)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var idx = Math.Clamp(caret, 0, text.Length);

        // If caret is inside a word, expand around caret
        if (idx > 0 && IsWordChar(text[idx - 1]))
        {
            var start = idx - 1;
            while (start >= 0 && IsWordChar(text[start])) start--;
            var wordStart = start + 1;
            var wordEnd = idx - 1;
            return text.Substring(wordStart, wordEnd - wordStart + 1);
        }

        // Else find next word from idx
        var i = idx;
        while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        var nextWordStart = i;
        while (i < text.Length && IsWordChar(text[i])) i++;
        if (nextWordStart < i) return text.Substring(nextWordStart, i - nextWordStart);
        return string.Empty;
    }

    /// <summary>
    /// Returns the line around the caret without its '\n'. For example, "ab\ncd" with the caret at
    /// 4 gives "cd".
    /// </summary>
    private static string ReadLineAt(string text, int caret)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var idx = Math.Clamp(caret, 0, text.Length);
        var previousNewline = text.LastIndexOf('\n', Math.Max(0, idx - 1));
        var lineStart = previousNewline < 0 ? 0 : previousNewline + 1;
        var nextNewline = text.IndexOf('\n', idx);
        var lineEnd = nextNewline < 0 ? text.Length : nextNewline;
        var lineLength = lineEnd - lineStart;
        return text.Substring(lineStart, lineLength);
    }

    private void DispatchCommand(BrailleCommand command, IApplicationAdapter adapter)
    {
        dispatcher.Post(() =>
        {
            ApplyCommand(command, adapter);
        });
    }

    /// <summary>
    /// The command path used by shortcuts: adapter messages are spoken and logged, then generic
    /// speech is replaced by context speech where that is available.
    /// </summary>
    private void ApplyCommand(BrailleCommand command, IApplicationAdapter adapter)
    {
        log?.Info($"Executing {command} through adapter {adapter.Name}.");
        var result = adapter.ExecuteCommand(command);
        if (result.ShouldSpeakMessage)
        {
            var message = result.Message;
            if (!string.IsNullOrEmpty(message))
            {
                log?.Warning(message);
                Publish(message, SpeechEventKind.Generic);
            }
        }

        var speech = result.Speech;
        var fallbackSpeech = ShouldUseContextSpeech(command, speech)
            ? TryCreateFallbackSpeech(command)
            : null;
        if (fallbackSpeech is not null)
        {
            speechCoordinator.Publish(fallbackSpeech);
            return;
        }

        if (speech is not null)
        {
            speechCoordinator.Publish(speech);
        }
    }

    /// <summary>
    /// Decides whether the adapter's speech is too generic to keep. Missing or blank speech counts
    /// as generic. So do delete wording for Backspace, and "no word" or end-of-document wording for
    /// word moves, compared after trimming and ignoring case. Any text of at most four characters
    /// that starts with a symbol, such as "." or "--", also counts; "cat" does not.
    /// </summary>
    private static bool ShouldUseContextSpeech(BrailleCommand command, SpeechEvent? speech)
    {
        if (speech is null)
        {
            return true;
        }

        var text = (speech.Text ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return true;
        }

        string[] genericDeleteMessages = ["backspace", "deleted", "delete", "deleted character"];
        string[] genericNavigationMessages =
        [
            "no previous word.",
            "no next word.",
            "no word.",
            "no next word",
            "no previous word"
        ];
        string[] boundaryMessages = ["end of document.", "end of document"];

        if (command == BrailleCommand.Backspace &&
            genericDeleteMessages.Contains(text, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        if ((command == BrailleCommand.MovePreviousWord || command == BrailleCommand.MoveNextWord) &&
            (genericNavigationMessages.Contains(text, StringComparer.OrdinalIgnoreCase) ||
             boundaryMessages.Contains(text, StringComparer.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (text.Length <= 4 && !char.IsLetterOrDigit(text[0]))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null without a focused control, for commands that have no context reading, and when
    /// a reader throws.
    /// </summary>
    private SpeechEvent? TryCreateFallbackSpeech(BrailleCommand command, char? preDeletedCharacter = null)
    {
        if (focusedControl is null)
        {
            return null;
        }

        try
        {
            return command switch
            {
                BrailleCommand.Backspace => CreateDeletedCharacterSpeech(preDeletedCharacter),
                BrailleCommand.MovePreviousWord or BrailleCommand.MoveNextWord => CreateWordSpeech(command),
                BrailleCommand.MovePreviousCharacter or BrailleCommand.MoveNextCharacter => CreateCharacterSpeech(command),
                _ => null
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Never returns null. It tries the pre-read character, then three reads 20 ms apart, and
    /// finally falls back to the word "deleted".
    /// </summary>
    private SpeechEvent CreateDeletedCharacterSpeech(char? preDeletedCharacter = null)
    {
        // Prefer the character we captured before the adapter executed the delete
        if (preDeletedCharacter.HasValue)
        {
            var preDeleted = preDeletedCharacter.Value;
            log?.Info("Using pre-read deleted character: " + LogPrivacy.Text(preDeleted));
            return new SpeechEvent(NortaNoSpeechFormatter.DescribeDeletedCharacter(preDeleted), SpeechEventKind.DeletedCharacter, Interrupt: true);
        }

        for (var attempt = 0; attempt < 3; attempt++)
        {
            var removedCharacter = textContextReader.GetCharacterBeforeCaret(focusedControl!);
            if (removedCharacter.HasValue)
            {
                var actual = removedCharacter.Value;
                log?.Info($"Context deletion read succeeded: {LogPrivacy.Text(actual)}. attempt={attempt}");
                return new SpeechEvent(NortaNoSpeechFormatter.DescribeDeletedCharacter(actual), SpeechEventKind.DeletedCharacter, Interrupt: true);
            }

            Thread.Sleep(20);
        }

        log?.Info("Context deletion read failed; falling back to generic deletion speech.");
        return new SpeechEvent("deleted", SpeechEventKind.DeletedCharacter, Interrupt: true);
    }

    /// <summary>
    /// A previous-word move asks for the current word first, and a next-word move asks for the word
    /// at the caret first. Each attempt tries the other call as a backup, with three attempts 20 ms
    /// apart. If normalization returns null, the raw word is used.
    /// </summary>
    private SpeechEvent? CreateWordSpeech(BrailleCommand command)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var raw = command == BrailleCommand.MovePreviousWord
                ? (textContextReader.GetCurrentWord(focusedControl!) ?? textContextReader.GetWordAtCaret(focusedControl!))
                : (textContextReader.GetWordAtCaret(focusedControl!) ?? textContextReader.GetCurrentWord(focusedControl!));

            if (!string.IsNullOrWhiteSpace(raw))
            {
                var word = NortaNoSpeechFormatter.NormalizeWord(raw) ?? raw;
                log?.Info($"Context word read succeeded: {LogPrivacy.Text(word)}. attempt={attempt}");
                return new SpeechEvent(word, SpeechEventKind.Word, Interrupt: true);
            }

            Thread.Sleep(20);
        }

        log?.Info("Context word read failed; no word available.");
        return null;
    }

    /// <summary>
    /// Reads the word before the caret, with its trailing punctuation, from the engine's visible
    /// text; any failure gives null.
    /// </summary>
    private SpeechEvent? CreateCompletedWordSpeechFromEngine()
    {
        try
        {
            var (text, caret) = engine.GetVisibleTextAndIndex();
            var raw = ReadWordWithAttachedPunctuationBeforeCaret(text ?? string.Empty, caret);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return new SpeechEvent(raw, SpeechEventKind.Word, Interrupt: true);
        }
        catch
        {
            return null;
        }
    }

    private SpeechEvent? CreateCompletedWordWithAttachedPunctuationSpeechFromEngine()
    {
        try
        {
            var (text, caret) = engine.GetVisibleTextAndIndex();
            var raw = ReadWordWithAttachedPunctuationBeforeCaret(text ?? string.Empty, caret);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return new SpeechEvent(raw, SpeechEventKind.Word, Interrupt: true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The finished word is taken from the first source that yields text, in this order: the
    /// typed-word tracker, a snapshot of the focused control, then the engine's visible text.
    /// </summary>
    private SpeechEvent? CreateCompletedWordWithAttachedPunctuationSpeech()
    {
        var tracked = NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(currentTypedWord);
        if (!string.IsNullOrWhiteSpace(tracked))
        {
            log?.Info("Completed word from controller tracker: " + LogPrivacy.Text(tracked) + ".");
            return new SpeechEvent(tracked, SpeechEventKind.Word, Interrupt: true);
        }

        var snapshotSpeech = TryCreateCompletedWordSpeechFromFocusedSnapshot();
        if (snapshotSpeech is not null)
        {
            return snapshotSpeech;
        }

        return CreateCompletedWordWithAttachedPunctuationSpeechFromEngine();
    }

    /// <summary>
    /// Returns null when there is no focus, no snapshot, no word before the snapshot's caret, or
    /// when a reader throws.
    /// </summary>
    private SpeechEvent? TryCreateCompletedWordSpeechFromFocusedSnapshot()
    {
        if (focusedControl is null)
        {
            return null;
        }

        try
        {
            var snapshot = textContextReader.GetSnapshot(focusedControl);
            if (snapshot is null)
            {
                return null;
            }

            var word = ReadWordWithAttachedPunctuationBeforeCaret(snapshot.Text, snapshot.CaretIndex);
            if (string.IsNullOrWhiteSpace(word))
            {
                return null;
            }

            log?.Info("Completed word from focused snapshot: " + LogPrivacy.Text(word) + ".");
            return new SpeechEvent(word, SpeechEventKind.Word, Interrupt: true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A left move announces the character now before the caret, which is the one just passed over.
    /// A right move announces the character at the caret. Three attempts are made, 20 ms apart.
    /// </summary>
    private SpeechEvent? CreateCharacterSpeech(BrailleCommand command)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // When moving left, announce the character before the caret
            var character = command == BrailleCommand.MovePreviousCharacter
                ? textContextReader.GetCharacterBeforeCaret(focusedControl!)
                : textContextReader.GetCharacterAtCaret(focusedControl!);
            if (character.HasValue)
            {
                var actual = character.Value;
                log?.Info($"Context character read succeeded: {LogPrivacy.Text(actual)}. attempt={attempt}");
                return new SpeechEvent(NortaNoSpeechFormatter.DescribeCharacter(actual, true), SpeechEventKind.Character, Interrupt: true);
            }

            Thread.Sleep(20);
        }

        log?.Info("Context character read failed; no character available.");
        return null;
    }

    /// <summary>
    /// Deferred keys and any pending document read are always cleared. The engine and the typed
    /// word are reset only when the new focus is a different text surface, so a repeated focus
    /// event for the same edit box keeps a half-typed chord.
    /// </summary>
    private void HandleFocusChanged(object? sender, FocusedControlInfo nextFocus)
    {
        var previousFocus = focusedControl;
        focusedControl = nextFocus;
        backspaceKeyDown = false;
        backspaceUsedAsModifier = false;
        enterKeyDown = false;
        spaceKeyDown = false;
        CancelPendingDocumentRead();
        log?.Info("Focus changed: " + DescribeFocus(nextFocus) + ".");
        if (!IsSameEditableTextSurface(previousFocus, nextFocus))
        {
            engine.Reset(ChordResetReason.FocusChanged);
            currentTypedWord = string.Empty;
        }
        if (IsEnabled)
        {
            PublishNvdaInputModeState();
        }
    }

    /// <summary>
    /// Every message sent this way interrupts speech already in progress.
    /// </summary>
    private void Publish(string text, SpeechEventKind kind)
    {
        speechCoordinator.Publish(new SpeechEvent(text, kind, Interrupt: true));
    }

    private void CancelDeferredInputState()
    {
        backspaceKeyDown = false;
        backspaceUsedAsModifier = false;
        enterKeyDown = false;
        spaceKeyDown = false;
        CancelPendingDocumentRead();
    }

    /// <summary>
    /// NVDA is told to treat the focus as editable when the control reports itself editable or the
    /// adapter accepts input. Resolver exceptions count as not accepting. A secure control is never
    /// given to the adapter. The secure flag sent comes from the control itself.
    /// </summary>
    private void PublishNvdaInputModeState()
    {
        var focusAdapterAcceptsInput = false;
        if (focusedControl is not null && !secureFieldDetector.IsSecure(focusedControl))
        {
            try
            {
                focusAdapterAcceptsInput = adapterResolver.Resolve(focusedControl).CanHandle(focusedControl);
            }
            catch
            {
                focusAdapterAcceptsInput = false;
            }
        }

        var suppressNvdaKeyboardOutput = focusedControl?.IsEditable == true || focusAdapterAcceptsInput;
        var secureFocus = focusedControl?.IsSecure == true;
        nvdaInputModeStatePublisher.Publish(new NvdaInputModeState(
            NortaNoOwnsInput: IsEnabled,
            ProcessId: Environment.ProcessId,
            TimestampUtc: DateTimeOffset.UtcNow,
            FocusProcessName: focusedControl?.ProcessName,
            FocusControlType: focusedControl?.ControlType,
            FocusIsEditable: suppressNvdaKeyboardOutput,
            FocusIsSecure: focusedControl?.IsSecure));

        // Bridge health matters only while NortaNo really owns input outside a secure field.
        EvaluateNvdaBridgeHealth(IsEnabled && suppressNvdaKeyboardOutput && !secureFocus);
    }

    /// <summary>
    /// For example, with a heartbeat 5 s old, the first check warns and later checks stay silent.
    /// They stay silent until a fresh heartbeat arrives or input stops being owned, and either of
    /// those re-arms the warning.
    /// </summary>
    private void EvaluateNvdaBridgeHealth(bool owningInput)
    {
        if (!owningInput || !isNvdaRunning())
        {
            nvdaBridgeWarned = false;
            return;
        }

        var heartbeat = nvdaBridgeHeartbeatReader.Read();
        if (heartbeat is not null && DateTimeOffset.UtcNow - heartbeat.TimestampUtc <= NvdaBridgeHeartbeatMaxAge)
        {
            nvdaBridgeWarned = false;
            return;
        }

        if (nvdaBridgeWarned)
        {
            return;
        }

        nvdaBridgeWarned = true;
        log?.Warning("NVDA is running but the NortaNo bridge add-on heartbeat is missing or stale.");
        Publish("NVDA add-on is not active. Restart NVDA so it stops reading over NortaNo input.", SpeechEventKind.Alert);
    }

    /// <summary>
    /// The automation id and the document URL pass through LogPrivacy. The UIA type, not-text-input
    /// and web-surface segments appear only when they apply.
    /// </summary>
    private static string DescribeFocus(FocusedControlInfo? focus)
    {
        return focus is null
            ? "none"
            : $"{focus.ProcessName}/{focus.ControlType}/editable={focus.IsEditable}/secure={focus.IsSecure}/id={LogPrivacy.Title(focus.AutomationId)}" +
              $"{(focus.UiaControlType is null ? string.Empty : "/uia=" + focus.UiaControlType)}" +
              $"{(focus.IsKnownNonTextInput ? "/notTextInput" : string.Empty)}" +
              $"{(focus.IsNortaNoWebSurface ? "/nortaNoWeb=" + LogPrivacy.Url(focus.DocumentUrl) : string.Empty)}";
    }

    private static string DescribeGrade(BrailleGrade grade)
    {
        return grade == BrailleGrade.Grade2 ? "UEB grade 2" : "UEB grade 1";
    }

    /// <summary>
    /// These eight commands cancel the engine's pending input before they are dispatched.
    /// </summary>
    private static bool IsCaretMovingCommand(BrailleCommand command)
    {
        return command is BrailleCommand.MovePreviousCharacter or BrailleCommand.MoveNextCharacter or BrailleCommand.MovePreviousWord or BrailleCommand.MoveNextWord or BrailleCommand.MovePreviousLine or BrailleCommand.MoveNextLine or BrailleCommand.PracticeCurrentOrPreviousWord or BrailleCommand.PracticeCurrentOrNextWord;
    }

    /// <summary>
    /// Two focuses count as the same surface only when both are non-null and share the window
    /// handle, process, control type (ignoring case), editable flag and secure flag.
    /// </summary>
    private static bool IsSameEditableTextSurface(FocusedControlInfo? previous, FocusedControlInfo? next)
    {
        return previous is not null &&
               next is not null &&
               previous.WindowHandle == next.WindowHandle &&
               string.Equals(previous.ProcessName, next.ProcessName, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(previous.ControlType, next.ControlType, StringComparison.OrdinalIgnoreCase) &&
               previous.IsEditable == next.IsEditable &&
               previous.IsSecure == next.IsSecure;
    }

    /// <summary>
    /// Whitespace skipping stops at '\n', so a word on the previous line is not read. For example,
    /// "cat  " with the caret at 5 gives "cat", while "cat\n" with the caret at 4 gives null.
    /// </summary>
    private static string? ReadWordBeforeCaret(string text, int caret)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var end = Math.Clamp(caret, 0, text.Length) - 1;
        while (end >= 0 && text[end] != '\n' && char.IsWhiteSpace(text[end]))
        {
            end--;
        }

        if (end < 0 || !IsWordCharacter(text[end]))
        {
            return null;
        }

        var wordEnd = end + 1;
        while (end >= 0 && IsWordCharacter(text[end]))
        {
            end--;
        }

        return NortaNoSpeechFormatter.NormalizeWord(text[(end + 1)..wordEnd]);
    }

    /// <summary>
    /// Skips whitespace, newlines included, then trailing punctuation, then the word, and returns
    /// the word with its punctuation. For example, "Hello, world!" with the caret at 13 gives
    /// "world!". Text such as "..." with no word in front gives null.
    /// </summary>
    private static string? ReadWordWithAttachedPunctuationBeforeCaret(string text, int caret)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var index = Math.Clamp(caret, 0, text.Length) - 1;
        while (index >= 0 && char.IsWhiteSpace(text[index]))
        {
            index--;
        }

        if (index < 0)
        {
            return null;
        }

        var tokenEnd = index + 1;
        while (index >= 0 && IsAttachedTrailingPunctuation(text[index]))
        {
            index--;
        }

        if (index < 0 || !IsWordCharacter(text[index]))
        {
            return null;
        }

        while (index >= 0 && IsWordCharacter(text[index]))
        {
            index--;
        }

        return NortaNoSpeechFormatter.NormalizeWordWithAttachedPunctuation(text[(index + 1)..tokenEnd]);
    }

    private static bool IsWordCharacter(char value)
    {
        return char.IsLetterOrDigit(value) || value is '\'' or '-';
    }

    /// <summary>
    /// Any character that is neither a letter, a digit nor whitespace counts as punctuation
    /// attached to the end of a word.
    /// </summary>
    private static bool IsAttachedTrailingPunctuation(char value)
    {
        return !char.IsLetterOrDigit(value) && !char.IsWhiteSpace(value) && value is not '\r' and not '\n';
    }

    /// <summary>
    /// Trims up to the given count but never below empty. For example, tracker "th" with 3
    /// characters replaced by "the" empties the tracker and then appends "the".
    /// </summary>
    private void TrackReplacement(int previousCharacterCount, string replacementText)
    {
        for (var count = 0; count < previousCharacterCount; count++)
        {
            if (currentTypedWord.Length > 0)
            {
                currentTypedWord = currentTypedWord[..^1];
            }
        }

        TrackInsertedText(replacementText);
    }

    /// <summary>
    /// Whitespace empties the tracker, so only the text after the last whitespace remains. For
    /// example, inserting "a b" leaves "b".
    /// </summary>
    private void TrackInsertedText(string text)
    {
        foreach (var value in text)
        {
            if (value is '\n' or '\r' || char.IsWhiteSpace(value))
            {
                currentTypedWord = string.Empty;
                continue;
            }

            currentTypedWord += value;
        }
    }

    /// <summary>
    /// Backspace trims one character; caret moves, space, newline and scratch clear the word
    /// because the caret may no longer follow it.
    /// </summary>
    private void TrackCommand(BrailleCommand command)
    {
        switch (command)
        {
            // A Backspace with an empty tracker matches no case and leaves it empty.
            case BrailleCommand.Backspace when currentTypedWord.Length > 0:
                currentTypedWord = currentTypedWord[..^1];
                break;
            case BrailleCommand.Space:
            case BrailleCommand.Enter:
            case BrailleCommand.ScratchLast:
            case BrailleCommand.MovePreviousCharacter:
            case BrailleCommand.MoveNextCharacter:
            case BrailleCommand.MovePreviousWord:
            case BrailleCommand.MoveNextWord:
            case BrailleCommand.MovePreviousLine:
            case BrailleCommand.MoveNextLine:
            case BrailleCommand.PracticeCurrentOrPreviousWord:
            case BrailleCommand.PracticeCurrentOrNextWord:
                currentTypedWord = string.Empty;
                break;
        }
    }
}
