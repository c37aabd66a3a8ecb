// Stand-in for the Autodesk Revit API's UI part (RevitAPIUI.dll), attributes and exceptions.
// Dialogs and picks are console prompts: the choices are numbered on stdout and the answer is
// read from stdin; an empty answer cancels, as Esc does in Revit.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string parameter) : base($"The input argument \"{parameter}\" of function is null.") { }
    }

    public class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public sealed class DialogBoxShowingEventArgs : EventArgs
    {
        internal DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }

        public string DialogId { get; }

        internal int Result { get; private set; } = -1;

        public bool OverrideResult(int resultCode)
        {
            Result = resultCode;
            return true;
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004,
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public sealed class ElementSet
    {
        /// <summary>
        /// Revit's ElementSet is its own collection class with methods such as Insert and Contains;
        /// here the elements sit in a plain list property.
        /// </summary>
        public List<Element> Elements { get; } = new List<Element>();
    }

    /// <summary>Handed to a command by the host.</summary>
    public sealed class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }

        public UIApplication Application { get; }
    }

    public sealed class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument? ActiveUIDocument => Application.ActiveDocument is { } doc ? new UIDocument(doc) : null;

        public event EventHandler<Autodesk.Revit.UI.Events.DialogBoxShowingEventArgs> DialogBoxShowing
        {
            add => Application.DialogBoxShowing += value;
            remove => Application.DialogBoxShowing -= value;
        }
    }

    public sealed class UIDocument
    {
        public UIDocument(Document document) { Document = document; }

        public Document Document { get; }
        public View? ActiveView => Document.ActiveView;
        public Autodesk.Revit.UI.Selection.Selection Selection => new Autodesk.Revit.UI.Selection.Selection(Document);
    }

    public sealed class TaskDialog
    {
        private readonly List<(TaskDialogCommandLinkId Id, string Text)> _links = new List<(TaskDialogCommandLinkId, string)>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public bool AllowCancellation { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string text) => _links.Add((id, text));

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        /// <summary>One button and no links: printed, not asked. Otherwise the numbered choice; empty cancels.</summary>
        public TaskDialogResult Show()
        {
            Console.WriteLine($"[{Title}] {MainInstruction}");
            if (!string.IsNullOrEmpty(MainContent)) Console.WriteLine(MainContent);
            var choices = _links.Select(l => ((TaskDialogResult)l.Id, l.Text)).ToList();
            foreach (TaskDialogCommonButtons b in Enum.GetValues(typeof(TaskDialogCommonButtons)))
                if (b != TaskDialogCommonButtons.None && CommonButtons.HasFlag(b))
                    choices.Add(((TaskDialogResult)Enum.Parse(typeof(TaskDialogResult), b.ToString()), b.ToString()));
            var cancel = CommonButtons.HasFlag(TaskDialogCommonButtons.Cancel) || AllowCancellation
                ? TaskDialogResult.Cancel : choices.LastOrDefault().Item1;
            if (choices.Count <= 1)
                return choices.Count == 1 ? choices[0].Item1 : TaskDialogResult.Close;
            var picked = Prompt.Choose(choices.Select(c => c.Item2).ToList());
            return picked < 0 ? cancel : choices[picked].Item1;
        }
    }

    internal static class Prompt
    {
        /// <summary>Index of the chosen line, or -1 for an empty answer or end of input.</summary>
        internal static int Choose(IList<string> options)
        {
            for (var i = 0; i < options.Count; i++) Console.WriteLine($"  {i + 1}. {options[i]}");
            while (true)
            {
                Console.Write("> ");
                var line = Console.ReadLine()?.Trim();
                if (string.IsNullOrEmpty(line)) return -1;
                if (int.TryParse(line, out var n) && n >= 1 && n <= options.Count) return n - 1;
                Console.WriteLine($"Type 1 to {options.Count}, or nothing to cancel.");
            }
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public sealed class Selection
    {
        private readonly Document _doc;

        internal Selection(Document doc) { _doc = doc; }

        /// <summary>Offers what the active view shows and the filter allows; an empty answer cancels.</summary>
        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt)
        {
            var view = _doc.ActiveView ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("No active view.");
            var candidates = new FilteredElementCollector(_doc, view.Id).Where(filter.AllowElement).ToList();
            Console.WriteLine(statusPrompt);
            var picked = Autodesk.Revit.UI.Prompt.Choose(candidates.Select(e => $"{e.Name} [{e.Id}]").ToList());
            if (picked < 0)
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
            return new Reference(candidates[picked]);
        }
    }
}
