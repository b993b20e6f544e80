/*
 * Builds the configuration tabs for scripts, file materials, send sequences and blacklist rules,
 * each working on its own store over the shared database. The first three tabs follow one pattern:
 * a list on the left, an editor tied to a current id and a dirty flag, and Pick/Show helpers that
 * ask before discarding edits. Every change the panel makes to its own controls goes through
 * Quietly. Quietly raises _loading so that TextChanged and SelectedIndexChanged handlers neither
 * mark edits nor switch items. Each save or delete ends with ReloadData, which refills everything
 * and keeps the selection on the current ids.
 */
using WxShopBd.Core.Data;
using WxShopBd.Core.Domain;
using WxShopBd.Core.Text;
using WxShopBd.Core.Time;

namespace WxShopBd.App;

/// <summary>「配置」页：话术、文件素材、发送序列与黑名单规则。</summary>
public sealed class ConfigPanel : UserControl
{
    private readonly ScriptStore _scripts;
    private readonly MaterialStore _materials;
    private readonly SendFlowStore _flows;
    private readonly BlacklistStore _blacklist;
    /// <summary>
    /// One status line shared by all four tabs for validation and result messages.
    /// </summary>
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = Ui.Px(30), TextAlign = ContentAlignment.MiddleLeft };

    private readonly ListBox _scriptList = NewList("configScripts", nameof(ScriptItem.Title));
    private readonly TextBox _scriptTitle = new() { Name = "configScriptTitle", Dock = DockStyle.Fill };
    private readonly TextBox _scriptBody = new() { Name = "configScriptBody", Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
    /// <summary>
    /// Null while a new script is being edited. SaveScript then adds instead of updating and stores
    /// the returned id here.
    /// </summary>
    private long? _scriptId;
    /// <summary>
    /// Set by typing outside Quietly, and cleared by ShowScript or a successful save.
    /// </summary>
    private bool _scriptDirty;

    private readonly ListBox _materialList = NewList("configMaterials", nameof(MaterialItem.Title));
    private readonly TextBox _materialTitle = new() { Name = "configMaterialTitle", Dock = DockStyle.Fill };
    /// <summary>
    /// Read-only, so the path changes only through the file dialog or ShowMaterial.
    /// </summary>
    private readonly TextBox _materialPath = new() { Name = "configMaterialPath", Dock = DockStyle.Fill, ReadOnly = true };
    private long? _materialId;
    private bool _materialDirty;

    private readonly ListBox _flowList = NewList("configFlows", nameof(SendFlow.Name));
    private readonly TextBox _flowName = new() { Name = "configFlowName", Dock = DockStyle.Fill };
    // Mono throws when selecting an item in a list too short to show one row; keep room for a few.
    private readonly ListBox _stepList = new() { Name = "configSteps", Dock = DockStyle.Fill, IntegralHeight = false, MinimumSize = new Size(0, Ui.Px(80)) };
    /// <summary>
    /// Choosing a different kind refills _stepRef through FillStepRefs.
    /// </summary>
    private readonly ComboBox _stepKind = new() { Name = "configStepKind", DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(70) };
    private readonly ComboBox _stepRef = new() { Name = "configStepRef", DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(220) };
    /// <summary>
    /// Seconds for a wait step, kept between 1 and 120 by the control. Shown only while the wait
    /// kind is chosen.
    /// </summary>
    private readonly NumericUpDown _stepSeconds = new() { Name = "configStepSeconds", Minimum = 1, Maximum = 120, Value = 3, Width = Ui.Px(70), Visible = false };
    /// <summary>
    /// Working copy of the edited sequence's steps. Changes stay here until SaveFlow hands the
    /// whole list to the store.
    /// </summary>
    private List<SendFlowStep> _steps = [];
    private long? _flowId;
    private bool _flowDirty;

    /// <summary>
    /// Bound to RuleRow items. Rules are added and removed only through the bar below the grid.
    /// </summary>
    private readonly DataGridView _rules = new()
    {
        Name = "configBlacklist", Dock = DockStyle.Fill, ReadOnly = true, AutoGenerateColumns = false,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White
    };
    private readonly ComboBox _ruleKind = new() { Name = "configRuleKind", DropDownStyle = ComboBoxStyle.DropDownList, Width = Ui.Px(130) };
    /// <summary>
    /// Text left here counts as unsaved in ConfirmDiscardChanges.
    /// </summary>
    private readonly TextBox _ruleValues = new() { Name = "configRuleValues", Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Width = Ui.Px(320), Height = Ui.Px(70) };

    /// <summary>
    /// Lists cached by ReloadData; StepText and FillStepRefs resolve ids against these, not the
    /// database.
    /// </summary>
    private List<ScriptItem> _scriptItems = [];
    private List<MaterialItem> _materialItems = [];
    private List<SendFlow> _flowItems = [];
    // Set while the panel fills its own controls, so those changes count as neither edits nor picks.
    private bool _loading;

    /// <summary>
    /// Controls are built here but not filled, so ReloadData must run before the lists show
    /// anything.
    /// </summary>
    public ConfigPanel(AppDatabase db)
    {
        _scripts = new ScriptStore(db);
        _materials = new MaterialStore(db);
        _flows = new SendFlowStore(db);
        _blacklist = new BlacklistStore(db);

        var tabs = new TabControl { Name = "configTabs", Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildScriptPage());
        tabs.TabPages.Add(BuildMaterialPage());
        tabs.TabPages.Add(BuildFlowPage());
        tabs.TabPages.Add(BuildBlacklistPage());
        Controls.Add(tabs);
        // Added after the Fill-docked tabs so the bottom label is docked first and the tabs take
        // the remaining space.
        Controls.Add(_status);
    }

    /// <summary>从库里重读全部配置。未保存的编辑区保持原样，其余编辑区跟着库里的当前值。</summary>
    public void ReloadData()
    {
        // Wrapped in Quietly so refilling lists and editors neither calls Pick nor marks edits.
        Quietly(() =>
        {
            _scriptItems = _scripts.List();
            _materialItems = _materials.List();
            _flowItems = _flows.List();
            // FindIndex gives -1 when the current id is null or no longer stored, which leaves the
            // list unselected.
            Fill(_scriptList, _scriptItems, _scriptItems.FindIndex(s => s.Id == _scriptId));
            Fill(_materialList, _materialItems, _materialItems.FindIndex(m => m.Id == _materialId));
            Fill(_flowList, _flowItems, _flowItems.FindIndex(f => f.Id == _flowId));
            // A dirty editor keeps its text. Otherwise it shows the stored item, or clears itself
            // and its id if the item is gone.
            if (!_scriptDirty) ShowScript(_scriptItems.FirstOrDefault(s => s.Id == _scriptId));
            if (!_materialDirty) ShowMaterial(_materialItems.FirstOrDefault(m => m.Id == _materialId));
            // With unsaved sequence edits, only the step texts are redrawn. Renamed or deleted
            // scripts and materials then show correctly while the selected step stays.
            if (!_flowDirty) ShowFlow(_flowItems.FirstOrDefault(f => f.Id == _flowId));
            else RenderSteps(_stepList.SelectedIndex);
            // The script and material lists may have changed, so the reference combo is refilled;
            // its selection returns to the first entry.
            FillStepRefs();
            // Rows are rebuilt as RuleRow objects with readable kind text and local time, so the
            // grid needs no formatting of its own.
            _rules.DataSource = _blacklist.List().Select(r => new RuleRow(r.Id, KindText(r.Kind), r.Value, r.Note ?? "",
                TimeScope.Local(r.CreatedAt, "yyyy-MM-dd HH:mm"))).ToList();
        });
    }

    /// <summary>有未保存的修改时询问；返回是否继续（放弃修改）。</summary>
    public bool ConfirmDiscardChanges()
    {
        // Gathers every tab with edits so one question covers them all. Returns true without
        // asking when nothing is pending.
        var pending = new List<string>();
        if (_scriptDirty) pending.Add("话术");
        if (_materialDirty) pending.Add("文件素材");
        if (_flowDirty) pending.Add("发送序列");
        if (_ruleValues.Text.Trim().Length > 0) pending.Add("黑名单（输入了还没添加的内容）");
        return pending.Count == 0 || Ask($"{string.Join("、", pending)}有未保存的修改，放弃这些修改吗？");
    }

    // ---- 话术 ----

    private TabPage BuildScriptPage()
    {
        // Only user typing counts, because ShowScript fills these boxes inside Quietly.
        _scriptTitle.TextChanged += (_, _) => { if (!_loading) _scriptDirty = true; };
        _scriptBody.TextChanged += (_, _) => { if (!_loading) _scriptDirty = true; };
        // The current id and dirty flag are read at the moment the event fires and passed to Pick
        // by value.
        _scriptList.SelectedIndexChanged += (_, _) =>
            Pick(_scriptList, _scriptId, _scriptDirty, "话术", item => ShowScript((ScriptItem?)item));
        // The body row takes the remaining height.
        var editor = Editor(("标题", _scriptTitle, false), ("正文", _scriptBody, true));
        // New asks only when there are edits, then blanks the editor and clears the list selection
        // without triggering Pick.
        return Page("话术", _scriptList, editor,
            Button("新建", () => { if (!_scriptDirty || Ask("话术有未保存的修改，放弃吗？")) { ShowScript(null); Unselect(_scriptList); } }),
            Button("保存", SaveScript),
            Button("删除", DeleteScript));
    }

    private void ShowScript(ScriptItem? item)
    {
        // Dirty is cleared after the fill because the fill itself never sets it.
        Quietly(() => { _scriptId = item?.Id; _scriptTitle.Text = item?.Title ?? ""; _scriptBody.Text = item?.Body ?? ""; });
        _scriptDirty = false;
    }

    private void SaveScript()
    {
        var title = _scriptTitle.Text.Trim();
        // The title is stored trimmed but the body as typed. A body made only of whitespace is
        // rejected.
        if (title.Length == 0 || _scriptBody.Text.Trim().Length == 0) { _status.Text = "请填写话术标题和正文。"; return; }
        // The new id returned by Add becomes current, so ReloadData reselects the saved script.
        if (_scriptId is { } id) _scripts.Update(id, title, _scriptBody.Text);
        else _scriptId = _scripts.Add(title, _scriptBody.Text);
        _scriptDirty = false;
        // Dirty is cleared first so ReloadData shows the stored values in the editor.
        ReloadData();
        _status.Text = $"已保存话术「{title}」。";
    }

    private void DeleteScript()
    {
        if (_scriptId is not { } id) { _status.Text = "请先在左侧选择要删除的话术。"; return; }
        if (!Ask($"删除话术「{_scriptTitle.Text}」？")) return;
        _scripts.Delete(id);
        // The editor is cleared before reloading, so ReloadData finds no current id and leaves the
        // list unselected.
        ShowScript(null);
        ReloadData();
        _status.Text = "话术已删除。";
    }

    // ---- 文件素材 ----

    private TabPage BuildMaterialPage()
    {
        _materialTitle.TextChanged += (_, _) => { if (!_loading) _materialDirty = true; };
        _materialPath.TextChanged += (_, _) => { if (!_loading) _materialDirty = true; };
        _materialList.SelectedIndexChanged += (_, _) =>
            Pick(_materialList, _materialId, _materialDirty, "文件素材", item => ShowMaterial((MaterialItem?)item));
        var choose = new Button { Text = "选择文件…", AutoSize = true, Dock = DockStyle.Right };
        // Setting the path outside Quietly marks the material dirty. The title is filled from the
        // file name only when it is empty, so picking report.pdf gives the title report.pdf.
        choose.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "选择要发送的文件", Filter = "所有文件 (*.*)|*.*", CheckFileExists = true };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            _materialPath.Text = dialog.FileName;
            if (_materialTitle.Text.Trim().Length == 0) _materialTitle.Text = Path.GetFileName(dialog.FileName);
        };
        // Holds the path box and its button in one editor cell, with the button docked right.
        var file = new Panel { Dock = DockStyle.Fill, Height = _materialPath.Height };
        file.Controls.Add(_materialPath);
        file.Controls.Add(choose);
        var editor = Editor(("标题", _materialTitle, false), ("文件", file, false));
        return Page("文件素材", _materialList, editor,
            Button("新建", () => { if (!_materialDirty || Ask("文件素材有未保存的修改，放弃吗？")) { ShowMaterial(null); Unselect(_materialList); } }),
            Button("保存", SaveMaterial),
            Button("删除", DeleteMaterial));
    }

    private void ShowMaterial(MaterialItem? item)
    {
        Quietly(() => { _materialId = item?.Id; _materialTitle.Text = item?.Title ?? ""; _materialPath.Text = item?.FilePath ?? ""; });
        _materialDirty = false;
    }

    private void SaveMaterial()
    {
        var title = _materialTitle.Text.Trim();
        // Requires a title and a chosen path.
        if (title.Length == 0 || _materialPath.Text.Length == 0) { _status.Text = "请填写素材标题并选择文件。"; return; }
        if (_materialId is { } id) _materials.Update(id, title, _materialPath.Text);
        else _materialId = _materials.Add(title, _materialPath.Text);
        _materialDirty = false;
        ReloadData();
        _status.Text = $"已保存文件素材「{title}」。";
    }

    private void DeleteMaterial()
    {
        if (_materialId is not { } id) { _status.Text = "请先在左侧选择要删除的文件素材。"; return; }
        // Only the stored record goes; the file on disk is untouched.
        if (!Ask($"删除文件素材「{_materialTitle.Text}」？（只删记录，不删文件）")) return;
        _materials.Delete(id);
        ShowMaterial(null);
        ReloadData();
        _status.Text = "文件素材已删除。";
    }

    // ---- 发送序列 ----

    private TabPage BuildFlowPage()
    {
        _flowName.TextChanged += (_, _) => { if (!_loading) _flowDirty = true; };
        _flowList.SelectedIndexChanged += (_, _) =>
            Pick(_flowList, _flowId, _flowDirty, "发送序列", item => ShowFlow((SendFlow?)item));
        // The item order is the index scheme FillStepRefs and AddStep rely on: 0 script, 1 file, 2
        // wait.
        _stepKind.Items.AddRange(["话术", "文件", "等待"]);
        // Set before the handler is attached, so construction triggers no refill.
        _stepKind.SelectedIndex = 0;
        _stepKind.SelectedIndexChanged += (_, _) => FillStepRefs();
        var stepBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        stepBar.Controls.AddRange([_stepKind, _stepRef, _stepSeconds,
            Button("添加步骤", AddStep), Button("删除步骤", RemoveStep), Button("上移", () => MoveStep(-1)), Button("下移", () => MoveStep(1))]);
        var editor = Editor(("名称", _flowName, false), ("步骤", _stepList, true), ("", stepBar, false));
        return Page("发送序列", _flowList, editor,
            Button("新建", () => { if (!_flowDirty || Ask("发送序列有未保存的修改，放弃吗？")) { ShowFlow(null); Unselect(_flowList); } }),
            Button("保存", SaveFlow),
            Button("删除", DeleteFlow));
    }

    private void ShowFlow(SendFlow? flow)
    {
        // Steps are copied into a new list, so edits leave the loaded SendFlow's list unchanged
        // until saved.
        Quietly(() => { _flowId = flow?.Id; _flowName.Text = flow?.Name ?? ""; _steps = flow is null ? [] : [.. flow.Steps]; RenderSteps(-1); });
        _flowDirty = false;
    }

    /// <summary>
    /// Rebuilds the numbered step texts from _steps. An out-of-range select such as -1 leaves
    /// nothing selected.
    /// </summary>
    private void RenderSteps(int select)
    {
        _stepList.BeginUpdate();
        _stepList.Items.Clear();
        for (var i = 0; i < _steps.Count; i++) _stepList.Items.Add($"{i + 1}. {StepText(_steps[i])}");
        if (select >= 0 && select < _steps.Count) _stepList.SelectedIndex = select;
        _stepList.EndUpdate();
    }

    /// <summary>
    /// Names come from the cached lists. A step whose script or material no longer exists shows its
    /// id marked as deleted. Any kind other than the three listed falls to the last arm and shows
    /// RefText.
    /// </summary>
    private string StepText(SendFlowStep step) => step.Kind switch
    {
        SendStepKind.Text => "话术：" + (_scriptItems.FirstOrDefault(s => s.Id == step.RefId)?.Title ?? $"#{step.RefId}（已删除）"),
        SendStepKind.File => "文件：" + (_materialItems.FirstOrDefault(m => m.Id == step.RefId)?.Title ?? $"#{step.RefId}（已删除）"),
        SendStepKind.Wait => $"等待 {step.RefText} 秒",
        _ => $"名片：{step.RefText}",
    };

    /// <summary>「话术」「文件」从对应的库里选，「等待」填秒数。</summary>
    private void FillStepRefs()
    {
        // Wait swaps the reference combo for the seconds box.
        var wait = _stepKind.SelectedIndex == 2;
        _stepSeconds.Visible = wait;
        _stepRef.Visible = !wait;
        _stepRef.Items.Clear();
        _stepRef.DisplayMember = _stepKind.SelectedIndex == 0 ? nameof(ScriptItem.Title) : nameof(MaterialItem.Title);
        if (_stepKind.SelectedIndex == 0) _stepRef.Items.AddRange([.. _scriptItems]);
        else if (_stepKind.SelectedIndex == 1) _stepRef.Items.AddRange([.. _materialItems]);
        // Preselects the first entry so AddStep can use it without a user pick.
        if (_stepRef.Items.Count > 0) _stepRef.SelectedIndex = 0;
    }

    private void AddStep()
    {
        SendFlowStep step;
        // Wait stores its seconds as text in RefText, so 3 becomes "3". Script and file steps
        // store the id in RefId. When the combo is empty, AddStep only reports which library needs
        // an entry first.
        if (_stepKind.SelectedIndex == 2) step = new SendFlowStep { Kind = SendStepKind.Wait, RefText = ((int)_stepSeconds.Value).ToString() };
        else if (_stepRef.SelectedItem is ScriptItem s) step = new SendFlowStep { Kind = SendStepKind.Text, RefId = s.Id };
        else if (_stepRef.SelectedItem is MaterialItem m) step = new SendFlowStep { Kind = SendStepKind.File, RefId = m.Id };
        else { _status.Text = _stepKind.SelectedIndex == 0 ? "还没有话术，请先在「话术」页新建。" : "还没有文件素材，请先在「文件素材」页新建。"; return; }
        _steps.Add(step);
        // Set directly because step changes raise no TextChanged.
        _flowDirty = true;
        RenderSteps(_steps.Count - 1);
    }

    private void RemoveStep()
    {
        var i = _stepList.SelectedIndex;
        if (i < 0) return;
        _steps.RemoveAt(i);
        _flowDirty = true;
        // Keeps the selection at the same position, or on the new last step. Removing the only
        // step gives -1 and nothing is selected.
        RenderSteps(Math.Min(i, _steps.Count - 1));
    }

    private void MoveStep(int by)
    {
        var i = _stepList.SelectedIndex;
        // Moves stay inside the list; with 3 steps, moving index 2 down is ignored.
        if (i < 0 || i + by < 0 || i + by >= _steps.Count) return;
        (_steps[i], _steps[i + by]) = (_steps[i + by], _steps[i]);
        _flowDirty = true;
        RenderSteps(i + by);
    }

    private void SaveFlow()
    {
        var name = _flowName.Text.Trim();
        // A sequence needs a name and at least one step.
        if (name.Length == 0 || _steps.Count == 0) { _status.Text = "请填写序列名称并至少添加一个步骤。"; return; }
        if (_flowId is { } id) _flows.Update(id, name, _steps);
        else _flowId = _flows.Add(name, _steps);
        _flowDirty = false;
        ReloadData();
        _status.Text = $"已保存发送序列「{name}」（{_steps.Count} 步）。";
    }

    private void DeleteFlow()
    {
        if (_flowId is not { } id) { _status.Text = "请先在左侧选择要删除的发送序列。"; return; }
        if (!Ask($"删除发送序列「{_flowName.Text}」？")) return;
        _flows.Delete(id);
        ShowFlow(null);
        ReloadData();
        _status.Text = "发送序列已删除。";
    }

    // ---- 黑名单 ----

    private TabPage BuildBlacklistPage()
    {
        // Columns are declared by hand and bound by RuleRow property name, since
        // AutoGenerateColumns is off.
        void Col(string prop, string header, int w) =>
            _rules.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = header, Width = Ui.Px(w) });
        Col(nameof(RuleRow.Kind), "类型", 110);
        Col(nameof(RuleRow.Value), "内容", 220);
        Col(nameof(RuleRow.Note), "备注", 160);
        Col(nameof(RuleRow.CreatedLocal), "添加时间", 130);
        // AddRules casts the selected index to BlacklistKind, so this order must match the enum's
        // numeric values.
        _ruleKind.Items.AddRange([KindText(BlacklistKind.Appid), KindText(BlacklistKind.Nickname), KindText(BlacklistKind.Keyword)]);
        _ruleKind.SelectedIndex = 0;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(Ui.Px(6)) };
        bar.Controls.AddRange([_ruleKind, _ruleValues, Button("添加", AddRules), Button("删除所选", RemoveRules),
            new Label { Text = "每行一个；提前设好，达人还没采集过也生效。", AutoSize = true, Margin = new Padding(Ui.Px(6), Ui.Px(8), 0, 0) }]);
        var page = new TabPage("黑名单");
        page.Controls.Add(_rules);
        page.Controls.Add(bar);
        return page;
    }

    private void AddRules()
    {
        // Splitting on both CR and LF drops the empty piece between them, so Windows line ends
        // still give one entry per line. Lines of only spaces remain and are passed on.
        var values = _ruleValues.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        // Rejects input that is only blank lines.
        if (values.All(v => v.Trim().Length == 0)) { _status.Text = "请先输入要拉黑的内容，每行一个。"; return; }
        var kind = (BlacklistKind)_ruleKind.SelectedIndex;
        // AddMany returns how many rules were stored. A count below the number of lines means some
        // were skipped, as the message reports.
        var added = _blacklist.AddMany(kind, values);
        // Cleared before reloading so ConfirmDiscardChanges no longer sees pending text.
        _ruleValues.Text = "";
        ReloadData();
        _status.Text = $"已添加 {added} 条{KindText(kind)}规则" + (added < values.Length ? "（重复或空白的已跳过）。" : "。");
    }

    private void RemoveRules()
    {
        // Ids come from the bound RuleRow objects of the selected rows, not from grid positions.
        var ids = _rules.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem).OfType<RuleRow>().Select(r => r.Id).ToList();
        if (ids.Count == 0) { _status.Text = "请先在列表里选中要删除的规则。"; return; }
        if (!Ask($"删除选中的 {ids.Count} 条黑名单规则？")) return;
        foreach (var id in ids) _blacklist.Remove(id);
        ReloadData();
        _status.Text = $"已删除 {ids.Count} 条黑名单规则。";
    }

    private static string KindText(BlacklistKind kind) => kind switch
    {
        BlacklistKind.Appid => "达人ID（精确）",
        BlacklistKind.Nickname => "昵称（精确）",
        _ => "昵称关键词",
    };

    /// <summary>
    /// Id has no column but is kept so RemoveRules can delete by it.
    /// </summary>
    private sealed record RuleRow(long Id, string Kind, string Value, string Note, string CreatedLocal);

    // ---- 共用 ----

    private bool Ask(string question) =>
        MessageBox.Show(FindForm(), question, "配置", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// <summary>用户在左侧换了一项：有未保存的修改先问，不放弃就把选中项换回去。</summary>
    private void Pick(ListBox list, long? currentId, bool dirty, string what, Action<object?> show)
    {
        // Returns early during the panel's own fills, on a cleared selection, and when the picked
        // id is already current.
        if (_loading || list.SelectedItem is null || ItemId(list.SelectedItem) == currentId) return;
        if (dirty && !Ask($"{what}有未保存的修改，放弃吗？"))
        {
            // On No, the list returns to the item still in the editor, inside Quietly so Pick is
            // not re-entered. An unsaved new item (null id) matches nothing, leaving no selection.
            Quietly(() =>
            {
                list.SelectedIndex = -1;
                for (var i = 0; i < list.Items.Count; i++) if (ItemId(list.Items[i]) == currentId) list.SelectedIndex = i;
            });
            return;
        }
        // The editor is replaced only after the user agrees, which also clears the dirty flag
        // through the Show method.
        show(list.SelectedItem);
    }

    /// <summary>
    /// Any other item type gives 0.
    /// </summary>
    private static long ItemId(object item) => item switch { ScriptItem s => s.Id, MaterialItem m => m.Id, SendFlow f => f.Id, _ => 0 };

    private void Unselect(ListBox list) => Quietly(() => list.SelectedIndex = -1);

    /// <summary>
    /// Restores the previous value rather than false, so nested calls such as ShowFlow inside
    /// ReloadData keep _loading set until the outermost one returns. The finally block restores it
    /// even when the change throws.
    /// </summary>
    private void Quietly(Action change)
    {
        var was = _loading;
        _loading = true;
        try { change(); }
        finally { _loading = was; }
    }

    /// <summary>
    /// Selection is set after the refill; -1 leaves the list unselected.
    /// </summary>
    private static void Fill<T>(ListBox list, List<T> items, int select)
    {
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var item in items) list.Items.Add(item!);
        list.SelectedIndex = select;
        list.EndUpdate();
    }

    /// <summary>
    /// With IntegralHeight off the list fills its cell exactly instead of snapping to whole rows.
    /// </summary>
    private static ListBox NewList(string name, string display) =>
        new() { Name = name, Dock = DockStyle.Fill, DisplayMember = display, IntegralHeight = false };

    private static Button Button(string text, Action click)
    {
        var button = new Button { Text = text, AutoSize = true };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>左边标签、右边输入框的表格；fill 的一行占满剩余高度。</summary>
    private static TableLayoutPanel Editor(params (string Label, Control Field, bool Fill)[] rows)
    {
        // Labels and fields are added in pairs and fill the two columns row by row.
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = rows.Length, Padding = new Padding(Ui.Px(6)) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (label, field, fill) in rows)
        {
            table.RowStyles.Add(fill ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            table.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, Ui.Px(6), Ui.Px(6), 0) });
            table.Controls.Add(field);
        }
        return table;
    }

    /// <summary>左侧列表、右侧编辑区，按钮在编辑区下方。</summary>
    private static TabPage Page(string title, ListBox list, Control editor, params Button[] buttons)
    {
        // The scaled 220-pixel list column spans both rows, while the editor and button bar share
        // the right column.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.Px(220)));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        bar.Controls.AddRange(buttons);
        layout.Controls.Add(list, 0, 0);
        layout.SetRowSpan(list, 2);
        layout.Controls.Add(editor, 1, 0);
        layout.Controls.Add(bar, 1, 1);
        var page = new TabPage(title);
        page.Controls.Add(layout);
        return page;
    }
}
