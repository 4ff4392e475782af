// Stand-in for the Windows-only UIAutomationTypes assembly (not UI Automation itself): the
// identifiers and event types that the program's UI Automation code names.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UIAutomationClient")]

namespace System.Windows.Automation
{
    public class AutomationIdentifier
    {
        internal AutomationIdentifier(string programmaticName)
        {
            ProgrammaticName = programmaticName;
        }

        public string ProgrammaticName { get; }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(string programmaticName)
            : base(programmaticName)
        {
        }

        internal static AutomationPattern Create(string programmaticName) => new(programmaticName);
    }

    /// <summary>
    /// Only eight control types exist here, while UI Automation defines many more, such as Window
    /// and List.
    /// </summary>
    public class ControlType : AutomationIdentifier
    {
        public static readonly ControlType Button = new("ControlType.Button");
        public static readonly ControlType CheckBox = new("ControlType.CheckBox");
        public static readonly ControlType ComboBox = new("ControlType.ComboBox");
        public static readonly ControlType Document = new("ControlType.Document");
        public static readonly ControlType Edit = new("ControlType.Edit");
        public static readonly ControlType RadioButton = new("ControlType.RadioButton");
        public static readonly ControlType Slider = new("ControlType.Slider");
        public static readonly ControlType Text = new("ControlType.Text");

        private ControlType(string programmaticName)
            : base(programmaticName)
        {
        }

        /// <summary>Finds a control type by its short name, such as "Edit".</summary>
        internal static ControlType FromName(string name) =>
            (ControlType)typeof(ControlType).GetField(name ?? string.Empty)?.GetValue(null) ?? Text;
    }

    /// <summary>
    /// Has no EventId and no event argument here, unlike UI Automation's class.
    /// </summary>
    public class AutomationEventArgs : EventArgs
    {
    }

    public class ElementNotAvailableException : InvalidOperationException
    {
    }
}

namespace System.Windows.Automation.Text
{
    public enum TextPatternRangeEndpoint
    {
        Start = 0,
        End = 1
    }
}
