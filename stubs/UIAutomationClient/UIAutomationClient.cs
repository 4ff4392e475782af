// Stand-in for the Windows-only UIAutomationClient assembly (not UI Automation itself). The
// focused element is the stand-in desktop's field, from the folder named by NORTANO_DESKTOP:
//   focus  name=value lines: process, control (Edit, Document, Button...), class, window,
//          password (true/false), id (automation id), url (a document's address)
//   text   the field's text (UTF-8); caret: its caret index
// A process named in focus that is not running is started as a copy of sleep under that name, so
// the element's process id names it.
using System.Diagnostics;
using System.Windows.Automation.Text;

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        private readonly Dictionary<string, string> focus;

        private AutomationElement(Dictionary<string, string> focus)
        {
            this.focus = focus;
        }

        public static AutomationElement FocusedElement
        {
            get
            {
                var text = Desktop.Read("focus");
                return text is null ? null : new AutomationElement(Desktop.ParseFocus(text));
            }
        }

        /// <summary>
        /// These properties never throw ElementNotAvailableException in this stub, unlike UI
        /// Automation, which throws it for an element that has gone away.
        /// </summary>
        public AutomationElementInformation Current => new(this);

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            var controlType = Value("control");
            patternObject = pattern == TextPattern.Pattern && controlType is "Edit" or "Document" ? new TextPattern()
                : pattern == ValuePattern.Pattern && Value("url") is { } url ? new ValuePattern(url)
                : null;
            return patternObject is not null;
        }

        internal string Value(string name) => focus.TryGetValue(name, out var value) ? value : null;

        public struct AutomationElementInformation
        {
            private readonly AutomationElement element;

            internal AutomationElementInformation(AutomationElement element)
            {
                this.element = element;
            }

            public string AutomationId => element.Value("id") ?? string.Empty;

            /// <summary>
            /// A missing class falls back to the control name here, whereas UI Automation gives an
            /// empty string.
            /// </summary>
            public string ClassName => element.Value("class") ?? element.Value("control") ?? string.Empty;

            public ControlType ControlType => ControlType.FromName(element.Value("control"));

            public bool IsPassword => element.Value("password") == "true";

            /// <summary>
            /// A missing window gives handle 1 here, whereas UI Automation gives 0 for an element
            /// without its own window.
            /// </summary>
            public int NativeWindowHandle => int.TryParse(element.Value("window"), out var handle) ? handle : 1;

            /// <summary>
            /// Unlike UI Automation, which only reports the owning process, this property can start
            /// a process and waits until that process appears.
            /// </summary>
            public int ProcessId => Desktop.ProcessId(element.Value("process") ?? "explorer");
        }
    }

    public sealed class AutomationFocusChangedEventArgs : AutomationEventArgs
    {
    }

    public delegate void AutomationFocusChangedEventHandler(object sender, AutomationFocusChangedEventArgs e);

    public static class Automation
    {
        private static readonly List<AutomationFocusChangedEventHandler> Handlers = new();
        private static Thread watcher;
        private static string lastFocus;

        public static void AddAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            lock (Handlers)
            {
                Handlers.Add(eventHandler);
                // A focus change made before the handler was added is not raised to it.
                lastFocus = Desktop.Read("focus");
                if (watcher is null)
                {
                    watcher = new Thread(WatchFocus) { IsBackground = true, Name = "Stand-in focus watcher" };
                    watcher.Start();
                }
            }
        }

        public static void RemoveAutomationFocusChangedEventHandler(AutomationFocusChangedEventHandler eventHandler)
        {
            lock (Handlers)
            {
                Handlers.Remove(eventHandler);
            }
        }

        /// <summary>Raises the focus event each time the desktop's focus file changes.</summary>
        private static void WatchFocus()
        {
            while (true)
            {
                Thread.Sleep(20);
                AutomationFocusChangedEventHandler[] handlers;
                lock (Handlers)
                {
                    var current = Desktop.Read("focus");
                    if (current is null || current == lastFocus)
                    {
                        continue;
                    }

                    lastFocus = current;
                    handlers = Handlers.ToArray();
                }

                foreach (var handler in handlers)
                {
                    // The sender is the focus read again after the change, so a later change can
                    // come through. UI Automation instead passes the element that received focus.
                    handler(AutomationElement.FocusedElement, new AutomationFocusChangedEventArgs());
                }
            }
        }
    }

    public class TextPattern
    {
        public static readonly AutomationPattern Pattern = AutomationPattern.Create("TextPatternIdentifiers.Pattern");

        internal TextPattern()
        {
        }

        public TextPatternRange DocumentRange => new(0, int.MaxValue);

        public TextPatternRange[] GetSelection()
        {
            var caret = int.TryParse(Desktop.Read("caret"), out var value) ? value : int.MaxValue;
            return [new TextPatternRange(caret, caret)];
        }
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = AutomationPattern.Create("ValuePatternIdentifiers.Pattern");

        private readonly string value;

        internal ValuePattern(string value)
        {
            this.value = value;
        }

        public ValuePatternInformation Current => new(value);

        public struct ValuePatternInformation
        {
            internal ValuePatternInformation(string value)
            {
                Value = value;
            }

            public string Value { get; }
        }
    }

    internal static class Desktop
    {
        private static string Folder => Environment.GetEnvironmentVariable("NORTANO_DESKTOP") ?? ".";

        internal static string Read(string name)
        {
            var path = Path.Combine(Folder, name);
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        internal static Dictionary<string, string> ParseFocus(string text) =>
            text.Split('\n')
                .Select(line => line.Split(new[] { '=' }, 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim());

        internal static int ProcessId(string name)
        {
            var running = Process.GetProcessesByName(name);
            if (running.Length > 0)
            {
                return running[0].Id;
            }

            var path = Path.Combine(Path.GetTempPath(), "nortano-stand-in-processes", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (!File.Exists(path))
            {
                Process.Start("cp", $"/bin/sleep \"{path}\"").WaitForExit();
            }

            // Its name is read from the system, which shows it only once the process runs.
            using var started = Process.Start(path, "3600");
            while (Process.GetProcessesByName(name).Length == 0)
            {
                Thread.Sleep(10);
            }

            return started.Id;
        }
    }
}

namespace System.Windows.Automation.Text
{
    /// <summary>A range of the desktop field's text, read when asked.</summary>
    public class TextPatternRange
    {
        private int start;
        private int end;

        internal TextPatternRange(int start, int end)
        {
            this.start = start;
            this.end = end;
        }

        public TextPatternRange Clone() => new(start, end);

        public string GetText(int maxLength)
        {
            var text = Desktop.Read("text") ?? string.Empty;
            var from = Math.Min(start, text.Length);
            var to = Math.Max(from, Math.Min(end, text.Length));
            var length = maxLength < 0 ? to - from : Math.Min(maxLength, to - from);
            return text.Substring(from, length);
        }

        public void MoveEndpointByRange(TextPatternRangeEndpoint endpoint, TextPatternRange targetRange, TextPatternRangeEndpoint targetEndpoint)
        {
            var position = targetEndpoint == TextPatternRangeEndpoint.Start ? targetRange.start : targetRange.end;
            if (endpoint == TextPatternRangeEndpoint.Start)
            {
                start = position;
                end = Math.Max(end, position);
            }
            else
            {
                end = position;
                start = Math.Min(start, position);
            }
        }
    }
}
