// Stand-in for FlaUI (FlaUI.Core and FlaUI.UIA3), which is not served here. There is no UI
// Automation host on this machine, so the automation finds nothing: FocusedElement() and
// FromPoint() give null, FromHandle() and GetDesktop() give an element with no properties and
// no descendants. Only the members ExplorerHook calls.
using System;
using System.Drawing;

namespace FlaUI.Core.Definitions
{
    public enum ControlType { Unknown, Button, ComboBox, DataItem, Document, Edit, List, ListItem, MenuItem, SplitButton, Tree, TreeItem, Window }
}

namespace FlaUI.Core.Conditions
{
    using FlaUI.Core.Definitions;

    public class ConditionBase
    {
        public ConditionBase Or(ConditionBase other) => this;
        public ConditionBase And(ConditionBase other) => this;
    }

    public class ConditionFactory
    {
        public ConditionBase ByControlType(ControlType type) => new();
        public ConditionBase ByClassName(string className) => new();
    }
}

namespace FlaUI.Core.AutomationElements
{
    using FlaUI.Core.Conditions;
    using FlaUI.Core.Definitions;

    public class AutomationProperty<T>
    {
        public T ValueOrDefault => default!;
        public T Value => default!;
    }

    public class PropertySet
    {
        public AutomationProperty<ControlType> ControlType { get; } = new();
        public AutomationProperty<string?> ClassName { get; } = new();
        public AutomationProperty<string?> Name { get; } = new();
        public AutomationProperty<string?> AutomationId { get; } = new();
        public AutomationProperty<Rectangle> BoundingRectangle { get; } = new();
    }

    public class SelectionPattern
    {
        public AutomationProperty<AutomationElement[]> Selection { get; } = new();
    }

    public class PatternHolder<T>
    {
        public T Pattern => throw new NotSupportedException("no UI Automation host");
    }

    public class PatternSet
    {
        public PatternHolder<SelectionPattern> Selection { get; } = new();
    }

    public class AutomationElement
    {
        public AutomationElement? Parent => null;
        public string Name => "";
        public PropertySet Properties { get; } = new();
        public PatternSet Patterns { get; } = new();
        public AutomationElement[] FindAllDescendants(Func<ConditionFactory, ConditionBase> condition) => Array.Empty<AutomationElement>();
        public AutomationElement? FindFirstDescendant(Func<ConditionFactory, ConditionBase> condition) => null;
    }
}

namespace FlaUI.UIA3
{
    using FlaUI.Core.AutomationElements;

    public class UIA3Automation : IDisposable
    {
        public AutomationElement? FocusedElement() => null;
        public AutomationElement? FromPoint(Point point) => null;
        public AutomationElement FromHandle(IntPtr hwnd) => new();
        public AutomationElement GetDesktop() => new();
        public void Dispose() { }
    }
}
