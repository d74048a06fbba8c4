// Stand-in for the framework's UIAutomationTypes.dll: the types OsHelper's Scan uses, for Mono.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public class AutomationProperty { }

    public class ControlType
    {
        private ControlType() { }

        private static ControlType New() { return new ControlType(); }

        public static readonly ControlType
            Button = New(), CheckBox = New(), ComboBox = New(), Custom = New(), DataGrid = New(),
            DataItem = New(), Document = New(), Edit = New(), Group = New(), HeaderItem = New(),
            Hyperlink = New(), Image = New(), List = New(), ListItem = New(), Menu = New(), MenuBar = New(),
            MenuItem = New(), Pane = New(), RadioButton = New(), Slider = New(), Spinner = New(),
            SplitButton = New(), StatusBar = New(), Tab = New(), TabItem = New(), Table = New(), Text = New(),
            ToolBar = New(), Tree = New(), TreeItem = New(), Window = New();
    }

    public class ElementNotAvailableException : InvalidOperationException { }
}
