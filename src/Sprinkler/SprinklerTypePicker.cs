/*
 * Collects sprinkler placement choices from the user through modal dialogs. A hazard class is
 * chosen in a task dialog, and the extra hazard groups are reached through a second, nested
 * dialog. A sprinkler family type is chosen from a Windows Forms list of the types loaded in the
 * document. Each Try method returns false when the user cancels and then sets its out value to a
 * default (Light or null), so callers must test the return value rather than the out value. The
 * methods share no state and may be called in any order.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RvtToCAD.Sprinkler;

internal static class SprinklerTypePicker
{
    internal static bool TryPickHazard(out HazardClassification hazard)
    {
        var dlg = new Autodesk.Revit.UI.TaskDialog("BrariTro - Hazard Classification")
        {
            MainInstruction = "Choose hazard classification for this room",
            MainContent = "NFPA 13 (2019) placement limits will be applied to the selected room.",
            CommonButtons = TaskDialogCommonButtons.Cancel,
            AllowCancellation = true
        };

        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Light Hazard");
        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Ordinary Hazard Group 1");
        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Ordinary Hazard Group 2");
        // The fourth link does not pick a class itself. It opens a second dialog for the two extra
        // hazard groups.
        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink4, "Extra Hazard Groups...");

        var result = dlg.Show();
        if (result == TaskDialogResult.CommandLink1) { hazard = HazardClassification.Light; return true; }
        if (result == TaskDialogResult.CommandLink2) { hazard = HazardClassification.OrdinaryGroup1; return true; }
        if (result == TaskDialogResult.CommandLink3) { hazard = HazardClassification.OrdinaryGroup2; return true; }
        // The nested dialog's result is returned unchanged, so cancelling there cancels the whole
        // hazard pick.
        if (result == TaskDialogResult.CommandLink4) return TryPickExtraHazard(out hazard);

        hazard = HazardClassification.Light;
        return false;
    }

    private static bool TryPickExtraHazard(out HazardClassification hazard)
    {
        var dlg = new Autodesk.Revit.UI.TaskDialog("BrariTro - Extra Hazard")
        {
            MainInstruction = "Choose extra hazard classification",
            CommonButtons = TaskDialogCommonButtons.Cancel,
            AllowCancellation = true
        };

        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Extra Hazard Group 1");
        dlg.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Extra Hazard Group 2");

        var result = dlg.Show();
        if (result == TaskDialogResult.CommandLink1) { hazard = HazardClassification.ExtraGroup1; return true; }
        if (result == TaskDialogResult.CommandLink2) { hazard = HazardClassification.ExtraGroup2; return true; }

        hazard = HazardClassification.Light;
        return false;
    }

    internal static bool TryPickSprinklerType(Document doc, out FamilySymbol? symbol)
    {
        // Gathers every loaded sprinkler type, sorted case-insensitively by family and then by
        // type, so types of one family sit together in the list.
        var symbols = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_Sprinklers)
            .OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>()
            .OrderBy(s => s.FamilyName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing to choose from, the user gets a message and no form is shown.
        if (symbols.Count == 0)
        {
            Autodesk.Revit.UI.TaskDialog.Show("BrariTro", "No sprinkler family types are loaded in this project.");
            symbol = null;
            return false;
        }

        // The using declaration disposes the form, and with it its child controls, once the method
        // returns.
        using var form = new System.Windows.Forms.Form
        {
            Text = "Pick Sprinkler Type",
            Width = 520,
            Height = 420,
            StartPosition = FormStartPosition.CenterScreen,
            MinimizeBox = false,
            MaximizeBox = false
        };

        var list = new ListBox
        {
            Dock = DockStyle.Fill,
            SelectionMode = SelectionMode.One,
            IntegralHeight = false
        };

        foreach (var t in symbols)
            list.Items.Add(new SymbolOption(t));

        // This makes the list show each item's DisplayName property instead of the record's
        // default ToString output.
        list.DisplayMember = nameof(SymbolOption.DisplayName);

        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 90 };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 90 };
        var buttonPanel = new System.Windows.Forms.Panel { Dock = DockStyle.Bottom, Height = 50, Padding = new Padding(8) };
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(okButton);

        // The Fill list is added before the bottom-docked panel, so the list takes only the space
        // the panel leaves.
        form.Controls.Add(list);
        form.Controls.Add(buttonPanel);
        // Enter and Escape close the form as OK and Cancel.
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;

        // The first type is preselected, so pressing OK at once returns it.
        if (list.Items.Count > 0) list.SelectedIndex = 0;

        // Closing the window any other way returns a result other than OK, and the method reports
        // a cancel.
        if (form.ShowDialog() == DialogResult.OK &&
            list.SelectedItem is SymbolOption selected)
        {
            symbol = selected.Symbol;
            return true;
        }

        symbol = null;
        return false;
    }

    /// <summary>
    /// Wraps a symbol so the list holds the Revit object together with its Family : Type display
    /// text.
    /// </summary>
    private sealed record SymbolOption(FamilySymbol Symbol)
    {
        public string DisplayName =>
            $"{Symbol.FamilyName} : {Symbol.Name}";
    }
}
