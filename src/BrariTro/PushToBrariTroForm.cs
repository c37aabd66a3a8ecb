using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RvtToCAD.BrariTro;

/// <summary>
/// The Push panel: pick project → floor → shop/construction, name the file, send.
/// </summary>
internal sealed class PushToBrariTroForm : Form
{
    private readonly BrariTroClient _client;
    private readonly PushPreferences.ModelPreference? _remembered;
    private readonly string _levelName;

    private readonly Label _account;
    private readonly LinkLabel _signOut;
    private readonly TextBox _search;
    private readonly ListView _projects;
    private readonly Label _projectsNote;
    private readonly ComboBox _floors;
    private readonly Label _floorsNote;
    private readonly TextBox _fileName;
    private readonly TextBox _notes;
    private readonly Label _status;
    private readonly Button _push;

    private int _floorLoadVersion;
    private bool _keepingProject;

    private IReadOnlyList<BrariTroProject> _allProjects = Array.Empty<BrariTroProject>();
    private readonly List<RadioButton> _destinations = [];

    internal PushToBrariTroForm(
        BrariTroClient client,
        PushPreferences.ModelPreference? remembered,
        string levelName,
        string defaultFileName)
    {
        _client = client;
        _remembered = remembered;
        _levelName = levelName;

        Text = "Push to BrariTro";
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9f);
        StartPosition = FormStartPosition.CenterScreen;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(620, 600);
        MinimumSize = new Size(560, 560);
        Padding = new Padding(14);

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // signed in as
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // project header
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // search
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // project list
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // project note
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // floor + destination
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // file name + notes
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // status
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // buttons

        var accountRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 8),
        };
        _account = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 3, 6, 0),
        };
        _signOut = new LinkLabel
        {
            Text = "Sign out",
            AutoSize = true,
            Visible = false,
            Margin = new Padding(0, 3, 0, 0),
        };
        _signOut.LinkClicked += async (_, _) => await SignOutAsync();
        accountRow.Controls.Add(_account);
        accountRow.Controls.Add(_signOut);
        table.Controls.Add(accountRow);

        table.Controls.Add(SectionLabel("Project"));
        _search = new TextBox
        {
            Dock = DockStyle.Fill,
#if !NETFRAMEWORK
            PlaceholderText = "Search projects",
#endif
            Margin = new Padding(0, 0, 0, 4),
        };
        _search.TextChanged += (_, _) => FillProjectList();
        table.Controls.Add(_search);

        _projects = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        _projects.Columns.Add("Project", 300);
        _projects.Columns.Add("Company", 160);
        _projects.Columns.Add("Status", 90);
        _projects.SelectedIndexChanged += async (_, _) => await OnProjectChangedAsync();
        table.Controls.Add(_projects);

        _projectsNote = new Label
        {
            AutoSize = true,
            ForeColor = Color.DimGray,
            Margin = new Padding(0, 2, 0, 8),
        };
        table.Controls.Add(_projectsNote);

        // Floor on the left, destination on the right — one compact row instead of
        // two tall sections the list can't share space with.
        var pairRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
            Margin = new Padding(0, 0, 0, 8),
        };
        pairRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        pairRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

        var floorPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = false,
        };
        floorPanel.Controls.Add(SectionLabel("Floor"));
        _floors = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 260,
            Enabled = false,
        };
        _floors.SelectedIndexChanged += (_, _) => UpdatePushEnabled();
        floorPanel.Controls.Add(_floors);
        _floorsNote = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(270, 0),
            ForeColor = Color.DimGray,
        };
        floorPanel.Controls.Add(_floorsNote);
        pairRow.Controls.Add(floorPanel, 0, 0);

        var destinationPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Dock = DockStyle.Fill,
            WrapContents = false,
        };
        destinationPanel.Controls.Add(SectionLabel("Upload to tab"));
        var selected = BrariTroDestination.FromKey(remembered?.TabKey);
        foreach (var destination in BrariTroDestination.All)
        {
            var radio = new RadioButton
            {
                Text = destination.Label,
                Tag = destination,
                AutoSize = true,
                Checked = ReferenceEquals(destination, selected),
                Margin = new Padding(3, 2, 3, 0),
            };
            _destinations.Add(radio);
            destinationPanel.Controls.Add(radio);
            destinationPanel.Controls.Add(new Label
            {
                Text = destination.Description,
                AutoSize = true,
                ForeColor = Color.DimGray,
                Margin = new Padding(20, 0, 3, 4),
            });
        }
        pairRow.Controls.Add(destinationPanel, 1, 0);
        table.Controls.Add(pairRow);

        var nameRow = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            ColumnCount = 2,
        };
        nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        nameRow.Controls.Add(new Label
        {
            Text = "File name",
            AutoSize = true,
            Margin = new Padding(0, 6, 8, 0),
        }, 0, 0);
        _fileName = new TextBox { Dock = DockStyle.Fill, Text = defaultFileName };
        nameRow.Controls.Add(_fileName, 1, 0);
        nameRow.Controls.Add(new Label
        {
            Text = "Notes",
            AutoSize = true,
            Margin = new Padding(0, 6, 8, 0),
        }, 0, 1);
        _notes = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            Height = 54,
#if !NETFRAMEWORK
            PlaceholderText = "Optional — shown with this revision in BrariTro",
#endif
        };
        nameRow.Controls.Add(_notes, 1, 1);
        table.Controls.Add(nameRow);

        _status = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(580, 0),
            Margin = new Padding(0, 8, 0, 0),
        };
        table.Controls.Add(_status);

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 8, 0, 0),
        };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        _push = new Button { Text = "Push", AutoSize = true, Enabled = false };
        _push.Click += (_, _) => Confirm();
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_push);
        table.Controls.Add(buttons);

        Controls.Add(table);
        AcceptButton = _push;
        CancelButton = cancel;
        // Sign-in and loading start on Shown rather than in the constructor, so the sign-in dialog
        // can use this form as its owner and status text is visible.
        Shown += async (_, _) => await StartAsync();
    }

    /// <summary>The chosen project; valid only when the dialog result is OK.</summary>
    internal BrariTroProject? SelectedProject { get; private set; }

    /// <summary>The chosen floor; valid only when the dialog result is OK.</summary>
    internal BrariTroFloor? SelectedFloor { get; private set; }

    /// <summary>The chosen tab; valid only when the dialog result is OK.</summary>
    internal BrariTroDestination SelectedDestination { get; private set; } = BrariTroDestination.ShopCad;

    /// <summary>The chosen .dwg name, cleaned and guaranteed to carry the extension.</summary>
    internal string SelectedFileName { get; private set; } = "";

    /// <summary>Optional revision notes; empty when blank.</summary>
    internal string Notes { get; private set; } = "";

    private async Task StartAsync()
    {
        // If sign-in fails or is cancelled, the whole dialog closes with Cancel, so callers never
        // see an OK result without a session. A connection error stays open in the status line
        // until the user cancels.
        if (!await EnsureSignedInAsync())
        {
            if (_status.Text.Length > 0) return;
            DialogResult = DialogResult.Cancel;
            Close();
            return;
        }
        await LoadProjectsAsync();
    }

    /// <summary>True once there's a valid session; handles the sign-in dialog on failure.</summary>
    private async Task<bool> EnsureSignedInAsync()
    {
        SetStatus("Connecting to BrariTro…");
        bool signedIn;
        try
        {
            signedIn = await _client.EnsureSignedInAsync();
        }
        catch (Exception ex)
        {
            SetStatus("Couldn't reach BrariTro. Check your internet connection.\n" + ex.Message, isError: true);
            return false;
        }

        // This is false when there is no valid session without an error. The sign-in dialog then
        // gets one chance; closing it returns false.
        if (!signedIn)
        {
            SetStatus("");
            using var form = new SignInForm(_client);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }
        }

        _account.Text = "Signed in as " + _client.Session.Email;
        _signOut.Visible = true;
        return true;
    }

    private async Task SignOutAsync()
    {
        // Projects and floors are cleared before signing in again, so nothing from the previous
        // account stays selectable while the new sign-in is pending.
        _client.Session.Clear();
        _signOut.Visible = false;
        _account.Text = "";
        _allProjects = Array.Empty<BrariTroProject>();
        _projects.Items.Clear();
        _floors.Items.Clear();
        UpdatePushEnabled();
        await StartAsync();
    }

    private async Task LoadProjectsAsync()
    {
        SetStatus("Loading projects…");
        // The list is disabled while loading and re-enabled in finally, so a failed load doesn't
        // leave it unusable.
        _projects.Enabled = false;
        try
        {
            _allProjects = await _client.GetProjectsAsync();
            SetStatus("");
        }
        catch (Exception ex)
        {
            SetStatus("Couldn't load projects: " + ex.Message, isError: true);
            // On failure the list keeps its previous contents and column widths, and no refill
            // happens.
            return;
        }
        finally
        {
            _projects.Enabled = true;
        }

        // The company column only earns its width when the projects span several
        // organisations.
        var companies = _allProjects.Select(p => p.OrgId).Distinct().Count();
        // A width of 0 hides the column without removing it, so the item's sub-item order still
        // lines up with the columns.
        _projects.Columns[1].Width = companies > 1 ? 160 : 0;

        FillProjectList(preferId: _remembered?.ProjectId);
        _search.Focus();
    }

    private void FillProjectList(string? preferId = null)
    {
        // When no id is passed, the current selection is kept across refills, so typing in the
        // search box doesn't drop a project that still matches.
        var keeping = preferId == null;
        preferId ??= _projects.SelectedItems.Count > 0
            ? (_projects.SelectedItems[0].Tag as BrariTroProject)?.Id
            : null;

        var query = _search.Text.Trim();
        // Only the roles that may upload at all; the count of hidden ones is shown
        // so a viewer isn't left wondering why the list looks short.
        var uploadable = _allProjects.Where(p => p.CanUpload).ToList();
        var shown = uploadable
            .Where(p => query.Length == 0
                        || p.DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
                        || p.CompanyName.Contains(query, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Status == "active" ? 0 : 1)
            .ThenBy(p => p.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        _projects.BeginUpdate();
        _projects.Items.Clear();
        ListViewItem? preferred = null;
        foreach (var project in shown)
        {
            var item = new ListViewItem(new[] { project.DisplayName, project.CompanyName, project.StatusLabel })
            {
                Tag = project,
            };
            if (project.Status != "active")
            {
                item.ForeColor = Color.Gray;
            }
            _projects.Items.Add(item);
            if (project.Id == preferId)
            {
                preferred = item;
            }
        }
        _projects.EndUpdate();

        // Hidden counts only the projects filtered out by role, not those filtered out by the
        // search, so the note stays the same while the user types.
        var hidden = _allProjects.Count - uploadable.Count;
        // Checked in this order: some projects but none uploadable, then some hidden, then none at
        // all. With an empty list the first case is false and the third message shows.
        _projectsNote.Text = uploadable.Count == 0 && _allProjects.Count > 0
            ? "Your role can't upload drawings to any of your projects. "
              + "Ask an admin to make you a designer or project manager."
            : hidden > 0
                ? $"{hidden} view-only project(s) hidden — uploading needs the admin, project manager or designer role."
                : _allProjects.Count == 0
                    ? "No projects yet. Create one in BrariTro first."
                    : "";

        // A remembered or still-matching project is reselected. A list with one entry is selected
        // for the user. Either raises SelectedIndexChanged, which loads that project's floors,
        // except for a still-matching project, which keeps its floors and the floor chosen.
        if (preferred != null)
        {
            _keepingProject = keeping;
            preferred.Selected = true;
            _keepingProject = false;
            preferred.EnsureVisible();
        }
        else if (_projects.Items.Count == 1)
        {
            _projects.Items[0].Selected = true;
        }
        else if (_projects.SelectedItems.Count == 0)
        {
            _floors.Items.Clear();
            _floors.Enabled = false;
            _floorsNote.Text = "";
            UpdatePushEnabled();
        }
    }

    private async Task OnProjectChangedAsync()
    {
        // SelectedIndexChanged also fires when the selection is cleared. Without a selected
        // project there is nothing to load, and the floor list keeps whatever the other paths left
        // in it.
        if (_keepingProject
            || _projects.SelectedItems.Count == 0
            || _projects.SelectedItems[0].Tag is not BrariTroProject project)
        {
            return;
        }

        // Each project change bumps this counter. A floor load whose version no longer matches
        // finished after the user picked another project, so its result or error is dropped
        // instead of overwriting the newer list.
        var version = ++_floorLoadVersion;
        _floors.Items.Clear();
        _floors.Enabled = false;
        _floorsNote.Text = "Loading floors…";
        UpdatePushEnabled();

        IReadOnlyList<BrariTroFloor> floors;
        try
        {
            floors = await _client.GetFloorsAsync(project.Id);
        }
        catch (Exception ex)
        {
            // Only the latest request may report its failure; an older request failing late must
            // not replace the note of the project now shown.
            if (version == _floorLoadVersion)
            {
                _floorsNote.Text = "Couldn't load floors: " + ex.Message;
            }
            return;
        }

        // The user may have switched projects while we were waiting.
        if (version != _floorLoadVersion)
        {
            return;
        }

        foreach (var floor in floors)
        {
            _floors.Items.Add(floor);
        }

        // Floors stay disabled and Push stays off when the project has none, because
        // UpdatePushEnabled needs a selected floor.
        if (floors.Count == 0)
        {
            _floorsNote.Text = "This project has no floors yet. Add floors in BrariTro first.";
            return;
        }

        _floors.Enabled = true;
        var preferred = PreferredFloor(project, floors);
        _floors.SelectedItem = preferred;
        // SelectedItem is set before the note and the Push update, so the index-changed handler
        // has already run. The final UpdatePushEnabled also covers the case where that event
        // doesn't fire.
        _floorsNote.Text = !string.IsNullOrEmpty(_levelName) ? "Revit level: " + _levelName : "";
        UpdatePushEnabled();
    }

    /// <summary>Last floor used for this project + level, else a name match, else the first.</summary>
    private BrariTroFloor PreferredFloor(BrariTroProject project, IReadOnlyList<BrariTroFloor> floors)
    {
        // The remembered mapping applies only to the project it was saved for, and only when the
        // saved floor id still exists in the fresh list.
        if (_remembered != null
            && _remembered.ProjectId == project.Id
            && _remembered.FloorByLevel.TryGetValue(_levelName, out var floorId))
        {
            var remembered = floors.FirstOrDefault(f => f.Id == floorId);
            if (remembered != null)
            {
                return remembered;
            }
        }

        // Revit level names ("Level 2") and floor names ("Floor 2") are compared on
        // their normalised letters and digits.
        static string Normalize(string name) =>
            new(name.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

        // For example, "Level 2" becomes "level2", and a floor named "Level-2" also becomes
        // "level2", which is an exact match. "Floor 2" becomes "floor2", which neither contains
        // nor is contained in "level2", so it falls through to the first floor.
        var level = Normalize(_levelName);
        if (level.Length > 0)
        {
            var exact = floors.FirstOrDefault(f => Normalize(f.Name) == level);
            if (exact != null)
            {
                return exact;
            }
            // Floors whose names normalise to empty are skipped; an empty string is contained in
            // every level name and would always match.
            var loose = floors.FirstOrDefault(f =>
                Normalize(f.Name) is { Length: > 0 } n && (level.Contains(n) || n.Contains(level)));
            if (loose != null)
            {
                return loose;
            }
        }
        // This path is reached only with a non-empty list, because the caller returns early when
        // there are no floors.
        return floors[0];
    }

    private void Confirm()
    {
        // Enter calls this through AcceptButton even when Push is disabled, so the selection is
        // checked again here instead of relying on the button's state.
        if (_projects.SelectedItems.Count == 0
            || _projects.SelectedItems[0].Tag is not BrariTroProject project
            || _floors.SelectedItem is not BrariTroFloor floor)
        {
            return;
        }

        var fileName = CleanFileName(_fileName.Text);
        if (fileName == null)
        {
            SetStatus("Enter a file name (up to 200 characters).", isError: true);
            _fileName.Focus();
            return;
        }

        SelectedProject = project;
        SelectedFloor = floor;
        // This falls back to ShopCad if no radio button is checked, which happens when the
        // remembered tab key matches no destination.
        SelectedDestination = (_destinations.FirstOrDefault(r => r.Checked)?.Tag
                               as BrariTroDestination) ?? BrariTroDestination.ShopCad;
        SelectedFileName = fileName;
        Notes = _notes.Text.Trim();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Strips path and invalid characters, guarantees one trailing .dwg.</summary>
    internal static string? CleanFileName(string raw)
    {
        // For example, "  plan/A.DWG " becomes "plan_A", then "plan_A.dwg". An input of ".dwg"
        // alone leaves nothing once the extension is removed and returns null.
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(raw.Trim().Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        if (cleaned.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
        {
            // A trailing extension in any case is removed and one lowercase ".dwg" is added back,
            // so the result never ends in ".dwg.dwg".
            cleaned = cleaned[..^4].TrimEnd();
        }
        if (cleaned.Length == 0)
        {
            return null;
        }
        cleaned += ".dwg";
        // The 200 limit includes the added extension, so the name part can be at most 196
        // characters.
        return cleaned.Length <= 200 ? cleaned : null;
    }

    private void UpdatePushEnabled()
    {
        _push.Enabled = _projects.SelectedItems.Count > 0 && _floors.SelectedItem is BrariTroFloor;
    }

    private void SetStatus(string text, bool isError = false)
    {
        _status.Text = text;
        _status.ForeColor = isError ? Color.Firebrick : Color.DimGray;
    }

    private static Label SectionLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("Segoe UI", 9f, FontStyle.Bold),
        Margin = new Padding(0, 0, 0, 4),
    };
}
