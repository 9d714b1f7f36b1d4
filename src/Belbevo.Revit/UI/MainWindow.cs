/*
 * Builds the WPF window that exposes every MainVm feature as tabs created in code, with the owner
 * taken from Revit's main window handle. The constructor creates all tabs, links plan, grid and
 * level events, and subscribes to MainVm and its Rooms collection. Room selection runs from the
 * room grid or plan into MainVm.SelectedRoom and comes back through VmChanged into RoomSelected,
 * which moves the per-room watcher and syncs the level combo, plan and 3D view. Work that touches
 * Revit goes through Run, which shows a progress window and turns the two handled exception types
 * into a warning box.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using Belbevo.Core.Calc;
using Belbevo.Core.Reports;
using Belbevo.Revit.Model;

namespace Belbevo.Revit.UI;

/// <summary>
/// Ventana principal de Fotometría: proyecto, luminarias, cálculo por local, vialidades, emergencia,
/// luz natural, DPEA y energía, espacios, planos y memoria. Corre modal en el hilo de la API de Revit.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// View model behind every binding that has no explicit Source. The room and road editor panels
    /// override their DataContext, so their paths resolve against SelectedRoom or SelectedRoad
    /// instead.
    /// </summary>
    private readonly MainVm _vm;
    private readonly RevitSession _session;
    private readonly TabControl _tabs = new() { Margin = new Thickness(10, 0, 10, 10) };
    /// <summary>
    /// Inner tab control of the Cálculo tab, holding Planta and 3D. Code compares its selection
    /// with _tab3d to decide whether the 3D view has to be rebuilt.
    /// </summary>
    private readonly TabControl _inner = new();
    /// <summary>
    /// Compared by reference with _inner.SelectedItem, so this same instance must be the item that
    /// CalcTab adds to _inner.
    /// </summary>
    private readonly TabItem _tab3d;
    /// <summary>
    /// Two separate plan controls: _plan draws the rooms of the chosen level in Cálculo, and
    /// _auditPlan draws the audit rows in Espacios.
    /// </summary>
    private readonly ProjectPlan _plan = new();
    private readonly ProjectPlan _auditPlan = new();
    private readonly PhotometricView _view, _roadView;
    /// <summary>
    /// Holds the level names as strings taken from _vm.Levels. Changing its selection redraws the
    /// plan with fit, so code avoids assigning the value it already has.
    /// </summary>
    private readonly ComboBox _level = new() { Width = 180, Margin = new Thickness(0, 0, 8, 6) };
    /// <summary>
    /// Text blocks filled directly by code rather than through bindings, mostly with messages from
    /// actions or with values MainVm does not announce.
    /// </summary>
    private readonly TextBlock _steps = Note(), _roomResult = Note(), _sunNote = Note(), _energyNote = Note(),
        _daylightResult = Note(), _actionResult = Note(), _sheetResult = Note(), _auditResult = Note(), _fieldResult = Note();
    /// <summary>
    /// Created read-only and switched to editable in SpacesTab, so that only its checkbox column
    /// can be changed.
    /// </summary>
    private readonly DataGrid _auditGrid = Table(true);
    /// <summary>
    /// Model geometry around each room, fetched once per RoomVm instance for the 3D view. It is
    /// cleared when the profile changes and when the Rooms collection changes, because new RoomVm
    /// instances would not match the old keys.
    /// </summary>
    private readonly Dictionary<RoomVm, IReadOnlyList<ContextMesh>> _context = [];
    /// <summary>
    /// Project and signature fields. ProjectTab reads them from the model, the grid edits them and
    /// the save button writes them back.
    /// </summary>
    private readonly List<ProjectField> _fields = [.. RevitSession.NewProjectFields(), .. RevitSession.NewSignatureFields()];
    /// <summary>
    /// Rows from the latest audit. It stays empty until Audit runs, so ChosenKeys and DeleteOrphans
    /// find nothing before the first audit.
    /// </summary>
    private List<SpaceRowVm> _audit = [];
    private readonly List<(RoomKind Kind, RadioButton Radio)> _kinds = [];
    /// <summary>
    /// The one room whose PropertyChanged is subscribed to RoomChanged. RoomSelected moves this
    /// subscription and Closed removes it.
    /// </summary>
    private RoomVm? _watched;
    /// <summary>
    /// True while a dispatcher refresh is pending, so a burst of Rooms collection events leads to a
    /// single RefreshLevels.
    /// </summary>
    private bool _roomsQueued;
    /// <summary>
    /// Path of the last report written. The open-report button does nothing until it is set.
    /// </summary>
    private string? _reportPath;

    /// <summary>El usuario pidió apuntar reflectores: el comando cierra la ventana, elige en Revit y la reabre.</summary>
    public bool AimRequested { get; private set; }

    /// <summary>Pestaña abierta, para reabrir la ventana donde estaba.</summary>
    public int Page { get => _tabs.SelectedIndex; set => _tabs.SelectedIndex = value; }

    /// <summary>
    /// Order matters here: NewView reads _vm.Profile and _session, so those are assigned first.
    /// _tab3d must exist before CalcTab adds it to _inner.
    /// </summary>
    public MainWindow(MainVm vm)
    {
        _vm = vm;
        _session = vm.Session;
        DataContext = vm;
        Title = "BELBEVO Fotometría — " + _session.ModelFileName;
        Width = 1320;
        Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new System.Windows.Media.FontFamily("Century Gothic");
        FontSize = 12.5;
        // The theme dictionary provides the "Fondo" key. SetResourceReference makes Background a
        // dynamic reference to that key rather than a copied value.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/Belbevo.Revit;component/UI/Theme.xaml", UriKind.Relative) });
        SetResourceReference(BackgroundProperty, "Fondo");
        // Setting the owner through the interop handle lets CenterOwner center the window over
        // Revit's main window.
        new WindowInteropHelper(this).Owner = _session.MainWindowHandle;

        _view = NewView();
        _roadView = NewView();
        _tab3d = new TabItem { Header = "3D", Content = _view };

        // The order of these tabs defines the indices exposed through Page. Reordering them would
        // make a reopened window land on a different tab.
        _tabs.Items.Add(new TabItem { Header = "Proyecto", Content = ProjectTab() });
        _tabs.Items.Add(new TabItem { Header = "Luminarias", Content = new LuminaireBrowser(vm) });
        _tabs.Items.Add(new TabItem { Header = "Cálculo", Content = CalcTab() });
        _tabs.Items.Add(new TabItem { Header = "Vialidades", Content = RoadsTab() });
        _tabs.Items.Add(new TabItem { Header = "Emergencia", Content = Scroll(EmergencyTab()) });
        _tabs.Items.Add(new TabItem { Header = "Luz natural", Content = Scroll(DaylightTab()) });
        _tabs.Items.Add(new TabItem { Header = "DPEA y energía", Content = EnergyTab() });
        _tabs.Items.Add(new TabItem { Header = "Espacios", Content = SpacesTab() });
        _tabs.Items.Add(new TabItem { Header = "Planos y memoria", Content = Scroll(SheetsTab()) });

        var root = new DockPanel();
        var header = Header();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_tabs);
        Content = root;

        // A plan click only sets SelectedRoom. The rest of the update arrives through VmChanged
        // and RoomSelected.
        _plan.RoomClicked += room => _vm.SelectedRoom = room;
        // Clicking a row in the audit plan selects and scrolls the grid. That raises the grid's
        // SelectionChanged, which calls SelectAudit on the plan.
        _auditPlan.AuditClicked += row => { _auditGrid.SelectedItem = row; _auditGrid.ScrollIntoView(row); };
        _auditGrid.SelectionChanged += (_, _) => { if (_auditGrid.SelectedItem is SpaceRowVm row) _auditPlan.SelectAudit(row); };
        _level.SelectionChanged += (_, _) => ShowLevel(true);
        // SelectionChanged is a routed event that also bubbles up from combos and grids inside the
        // tabs. Checking the source limits this to real tab switches in _inner.
        _inner.SelectionChanged += (_, e) => { if (e.Source == _inner && _inner.SelectedItem == _tab3d) Show3D(); };
        _vm.PropertyChanged += VmChanged;
        _vm.Rooms.CollectionChanged += RoomsChanged;
        // Los cambios sin guardar se escriben en el modelo al cerrar, todavía dentro del comando.
        Closing += (_, _) => _vm.SaveToModelIfDirty();
        // La ventana se reabre tras apuntar: la cerrada deja de escuchar a MainVm.
        Closed += (_, _) =>
        {
            _vm.PropertyChanged -= VmChanged;
            _vm.Rooms.CollectionChanged -= RoomsChanged;
            if (_watched != null) _watched.PropertyChanged -= RoomChanged;
        };
        // The first fill of levels, plan, room text and header waits for Loaded, when the whole
        // visual tree has been built.
        Loaded += (_, _) => { RefreshLevels(); RoomSelected(); RefreshHeader(); };
    }

    // ------------------------------------------------------------------ cabecera

    private UIElement Header()
    {
        // The scene combo and the Summary text bind to MainVm through the window DataContext.
        // _steps is filled by RefreshHeader.
        var panel = new StackPanel { Margin = new Thickness(10, 8, 10, 6) };
        var buttons = new WrapPanel();
        buttons.Children.Add(Btn("Ajustes…", OpenSettings, "Gráficos, reglas de tarea, parámetros, cajetín y opciones de planos."));
        buttons.Children.Add(Btn("Escenas…", OpenScenes, "Niveles de encendido por tipo o por circuito."));
        buttons.Children.Add(Btn("Normas…", OpenNorms, "Tablas de la NOM-025, NOM-007 y NOM-013."));
        buttons.Children.Add(Btn("Resumen…", () => new SummaryDashboardWindow(_vm) { Owner = this }.ShowDialog(), "Cumplimiento de cada local."));
        buttons.Children.Add(Btn("Acerca de / Licencia…", () => new AboutWindow { Owner = this }.ShowDialog()));
        var scene = Combo(nameof(MainVm.SceneNames), nameof(MainVm.ActiveSceneName));
        scene.Width = 220;
        buttons.Children.Add(new TextBlock { Text = "Escena activa:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 6, 6) });
        buttons.Children.Add(scene);
        panel.Children.Add(buttons);
        var summary = Bound(nameof(MainVm.Summary));
        summary.FontWeight = FontWeights.Bold;
        panel.Children.Add(summary);
        panel.Children.Add(_steps);
        return panel;
    }

    /// <summary>Pasos, escena y marca de cambios; MainVm no avisa de Dirty, BlockedSaves, SunSiteNote ni EnergyNote.</summary>
    private void RefreshHeader()
    {
        // With Dirty set and BlockedSaves equal to 2, the suffix becomes " · ● cambios sin guardar
        // en el modelo · 2 elementos no se pudieron guardar (bloqueados por otro usuario)". Both
        // parts are empty when there is nothing to report.
        string saved = _vm.Dirty ? " · ● cambios sin guardar en el modelo" : "";
        if (_vm.BlockedSaves > 0) saved += $" · {_vm.BlockedSaves} elementos no se pudieron guardar (bloqueados por otro usuario)";
        _steps.Text = $"1. {_vm.ProjectStep}   2. {_vm.FixturesStep} {(_vm.FixturesOk ? "✓" : "✗")}   3. {_vm.CalcStep} {(_vm.CalcOk ? "✓" : "✗")}"
            + (_vm.SceneNote.Length > 0 ? "   · " + _vm.SceneNote : "") + saved;
        _energyNote.Text = _vm.EnergyNote;
        _sunNote.Text = _vm.SunSiteNote;
    }

    /// <summary>
    /// Every property change, whatever its name, re-runs RefreshHeader so the values MainVm does
    /// not notify stay current. A Kind change also re-checks the matching radio button.
    /// </summary>
    private void VmChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshHeader();
        if (e.PropertyName == nameof(MainVm.SelectedRoom)) RoomSelected();
        if (e.PropertyName == nameof(MainVm.Kind))
            foreach (var (kind, radio) in _kinds) radio.IsChecked = _vm.Kind == kind;
    }

    /// <summary>
    /// Cancelling, or a null Result, leaves everything as it was. Otherwise the new profile goes to
    /// the session, cached context geometry is dropped, and the plan is redrawn without refitting.
    /// </summary>
    private void OpenSettings()
    {
        var w = new SettingsWindow(_vm.Profile, _vm.Norms, _session.TitleBlockNames(), _vm.RoomParameterNames) { Owner = this };
        if (w.ShowDialog() != true || w.Result is not { } profile) return;
        _session.Profile = profile;
        _vm.ProfileChanged();
        // Cleared so that the next Show3D rebuilds the surrounding geometry under the new profile.
        _context.Clear();
        ShowLevel(false);
        if (_inner.SelectedItem == _tab3d) Show3D();
    }

    private void OpenScenes()
    {
        // The dialog edits what CloneScenes returns. The scenes and the by-circuit flag are
        // replaced only when it closes with OK.
        var w = new ScenesWindow(_vm.CloneScenes(), _vm.SceneGroups(false), _vm.SceneGroups(true), _vm.ScenesByCircuit) { Owner = this };
        if (w.ShowDialog() != true) return;
        _vm.ReplaceScenes(w.Scenes);
        _vm.ScenesByCircuit = w.ByCircuit;
    }

    private void OpenNorms()
    {
        new NormsWindow(_vm.Norms) { Owner = this }.ShowDialog();
        // Runs whatever the dialog returned, so anything edited in the norms tables is applied.
        _vm.ProfileChanged();
    }

    // ------------------------------------------------------------------ proyecto

    private UIElement ProjectTab()
    {
        var left = new StackPanel { Margin = new Thickness(10), Width = 520 };
        left.Children.Add(Heading("Modelo"));
        left.Children.Add(Note(_session.ModelTitle + "\n" + (_session.ModelPath.Length > 0 ? _session.ModelPath : "Modelo sin guardar")));
        // When the model has no site of its own, the tab shows where to define one instead of the
        // coordinates.
        var site = _session.ReadSite();
        left.Children.Add(Note(site.Defined
            ? $"Sitio: {site.Place} · {site.Coordinates} · {site.TimeZone}"
            : "El modelo no tiene ubicación propia (Gestionar › Ubicación)."));

        left.Children.Add(Heading("Qué se calcula"));
        // One radio button per calculated kind. Its label and enabled state bind to MainVm
        // properties named in the tuple, so a kind the model lacks cannot be chosen.
        foreach (var (kind, text, enabled) in new[]
                 {
                     (RoomKind.Room, nameof(MainVm.RoomsOption), nameof(MainVm.HasRooms)),
                     (RoomKind.Space, nameof(MainVm.SpacesOption), nameof(MainVm.HasSpaces)),
                     (RoomKind.Zone, nameof(MainVm.ZonesOption), nameof(MainVm.HasZones)),
                 })
        {
            var radio = new RadioButton { GroupName = "Kind", Margin = new Thickness(0, 2, 0, 2), IsChecked = _vm.Kind == kind };
            radio.SetBinding(ContentProperty, new Binding(text) { Mode = BindingMode.OneWay });
            radio.SetBinding(IsEnabledProperty, new Binding(enabled) { Mode = BindingMode.OneWay });
            // The guard stops the re-check made by VmChanged from starting a second reload.
            // Running inside Run shows a Revit failure as a warning box.
            radio.Checked += (_, _) => { if (_vm.Kind != kind) Run("Cambiando lo que se calcula", _ => _vm.Kind = kind); };
            _kinds.Add((kind, radio));
            left.Children.Add(radio);
        }
        var building = Combo(nameof(MainVm.Buildings), nameof(MainVm.Building));
        left.Children.Add(Labeled("Tipo de edificio (NOM-007)", building));
        left.Children.Add(Field("Separación de la malla (m)", nameof(MainVm.GridSpacing)));
        var reload = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
        reload.Children.Add(Btn("Releer recintos", () => Run("Releyendo habitaciones y espacios", _ => _vm.ReloadRooms(_vm.Kind))));
        reload.Children.Add(Btn("Releer luminarias", () => Run("Releyendo luminarias", _ => _vm.ReloadFixtures())));
        left.Children.Add(reload);

        var right = new DockPanel { Margin = new Thickness(10) };
        // Fills _fields with the current model values before the grid displays them.
        _session.ReadProjectFields(_fields);
        var grid = Table(false);
        grid.Columns.Add(Column("Dato", nameof(ProjectField.Label), 180));
        grid.Columns.Add(Column("Valor", nameof(ProjectField.Value), 260, editable: true));
        grid.Columns.Add(Column("Estado", nameof(ProjectField.Mark), 90));
        grid.Columns.Add(Column("Parámetro de lámina", nameof(ProjectField.RevitName), 150));
        grid.ItemsSource = _fields;
        // CommitEdit pushes a cell that is still being edited into its field before writing.
        // Without it, the last typed value would be lost.
        var save = Btn("Guardar en el modelo", () => { grid.CommitEdit(DataGridEditingUnit.Row, true); _fieldResult.Text = _session.WriteProjectFields(_fields); });
        // The button starts disabled. Each field's Changed event re-enables it only while at least
        // one field is marked Edited.
        save.IsEnabled = false;
        foreach (var f in _fields) f.Changed += () => save.IsEnabled = _fields.Any(x => x.Edited);
        var top = Stack(Heading("Datos del proyecto y firmas de las láminas"), save, _fieldResult);
        DockPanel.SetDock(top, Dock.Top);
        right.Children.Add(top);
        right.Children.Add(grid);

        var layout = new DockPanel();
        DockPanel.SetDock(left, Dock.Left);
        layout.Children.Add(Scroll(left));
        layout.Children.Add(right);
        return layout;
    }

    // ------------------------------------------------------------------ cálculo por local

    private UIElement CalcTab()
    {
        var rooms = Table(false);
        // PropertyChanged makes a click on Incluir reach RoomVm at once, instead of waiting for
        // the row to lose focus.
        rooms.Columns.Add(new DataGridCheckBoxColumn { Header = "Incluir", Binding = new Binding(nameof(RoomVm.Include)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        rooms.Columns.Add(Column("Núm.", nameof(RoomVm.Number), 60));
        rooms.Columns.Add(Column("Nombre", nameof(RoomVm.Name), 140));
        rooms.Columns.Add(Column("Nivel", nameof(RoomVm.Level), 90));
        rooms.Columns.Add(Column("E req.", nameof(RoomVm.TargetLux), 55, "0"));
        rooms.Columns.Add(Column("Em", nameof(RoomVm.KpiEm), 55, "0"));
        rooms.Columns.Add(new DataGridCheckBoxColumn { Header = "Cumple", Binding = new Binding(nameof(RoomVm.MeetsLux)) { Mode = BindingMode.OneWay }, IsReadOnly = true });
        rooms.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainVm.Rooms)));
        // The two-way selection binding is what turns a grid click into SelectedRoom and shows the
        // selected room in the grid.
        rooms.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(MainVm.SelectedRoom)) { Mode = BindingMode.TwoWay });
        var left = new DockPanel { Width = 470, Margin = new Thickness(0, 0, 8, 0) };
        var listTop = Stack(Bound(nameof(MainVm.KindLabel)));
        DockPanel.SetDock(listTop, Dock.Top);
        left.Children.Add(listTop);
        left.Children.Add(rooms);

        // The selected index is cast straight to ProjectPlan.Coloring, so these three labels must
        // stay in the same order as that enum.
        var mode = new ComboBox { Width = 160, Margin = new Thickness(0, 0, 8, 6), ItemsSource = new[] { "Cumplimiento", "Iluminancia", "Sin color" }, SelectedIndex = 0 };
        mode.SelectionChanged += (_, _) => _plan.SetMode((ProjectPlan.Coloring)mode.SelectedIndex);
        var planBar = new WrapPanel();
        planBar.Children.Add(new TextBlock { Text = "Nivel:", Margin = new Thickness(0, 3, 6, 0) });
        planBar.Children.Add(_level);
        planBar.Children.Add(mode);
        var planPanel = new DockPanel();
        DockPanel.SetDock(planBar, Dock.Top);
        planPanel.Children.Add(planBar);
        planPanel.Children.Add(_plan);
        _inner.Items.Add(new TabItem { Header = "Planta", Content = planPanel });
        _inner.Items.Add(_tab3d);

        var layout = new DockPanel { Margin = new Thickness(8) };
        var editor = Scroll(RoomEditor());
        ((FrameworkElement)editor).Width = 360;
        // The last child, _inner, fills whatever width is left between the room list and the
        // editor.
        DockPanel.SetDock(left, Dock.Left);
        DockPanel.SetDock(editor, Dock.Right);
        layout.Children.Add(left);
        layout.Children.Add(editor);
        layout.Children.Add(_inner);
        return layout;
    }

    private StackPanel RoomEditor()
    {
        var edit = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        // All Field, Check and Combo paths below are RoomVm properties of the selected room. The
        // task and fixture lists come from _vm as fixed items, because this DataContext is the
        // room.
        edit.SetBinding(DataContextProperty, new Binding(nameof(MainVm.SelectedRoom)));
        edit.Children.Add(Heading("Local seleccionado"));
        edit.Children.Add(Check("Incluir en el cálculo", nameof(RoomVm.Include)));
        var task = Combo(_vm.Tasks, nameof(RoomVm.Task));
        // The MultiBinding fills {0} with Lux and {1} with Area; a task of 500 lx shows as "500 lx
        // · " followed by its area text.
        task.ItemTemplate = ItemText("{0:0} lx · {1}", nameof(Belbevo.Core.Norms.VisualTask.Lux), nameof(Belbevo.Core.Norms.VisualTask.Area));
        edit.Children.Add(Labeled("Tarea (NOM-025)", task));
        var design = Combo(_vm.FixtureTypes, nameof(RoomVm.DesignType));
        design.DisplayMemberPath = nameof(FixtureTypeVm.Name);
        edit.Children.Add(Labeled("Luminaria de la propuesta", design));
        edit.Children.Add(Field("Altura de techo (m)", nameof(RoomVm.CeilingHeight)));
        edit.Children.Add(Field("Altura de montaje (m)", nameof(RoomVm.MountingHeight)));
        edit.Children.Add(Field("Plano de trabajo (m)", nameof(RoomVm.WorkPlaneHeight)));
        edit.Children.Add(Field("Reflectancia techo (%)", nameof(RoomVm.RhoCeiling)));
        edit.Children.Add(Field("Reflectancia muros (%)", nameof(RoomVm.RhoWall)));
        edit.Children.Add(Field("Reflectancia piso (%)", nameof(RoomVm.RhoFloor)));
        edit.Children.Add(Field("Depreciación lámpara (LLD)", nameof(RoomVm.Lld)));
        edit.Children.Add(Field("Depreciación suciedad (LDD)", nameof(RoomVm.Ldd)));
        edit.Children.Add(Field("Factor de balastro", nameof(RoomVm.BallastFactor)));
        // SelectedValuePath is Key, so the binding reads and writes the EmergencyArea value while
        // the list shows the Spanish text.
        var emergency = new ComboBox
        {
            DisplayMemberPath = "Value", SelectedValuePath = "Key",
            ItemsSource = new KeyValuePair<EmergencyArea, string>[]
            {
                new(EmergencyArea.None, "No requerido"), new(EmergencyArea.EgressRoute, "Ruta de evacuación"),
                new(EmergencyArea.OpenArea, "Área abierta (antipánico)"), new(EmergencyArea.HighRiskTask, "Tarea de alto riesgo"),
            },
        };
        emergency.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new Binding(nameof(RoomVm.EmergencyArea)) { Mode = BindingMode.TwoWay });
        edit.Children.Add(Labeled("Alumbrado de emergencia", emergency));

        edit.Children.Add(Heading("Resultados"));
        edit.Children.Add(_roomResult);
        var actions = new WrapPanel();
        actions.Children.Add(Btn("Malla punto por punto", CalculateGrid, "Malla con radiosidad, superficies, deslumbramiento, puestos y racks del local."));
        actions.Children.Add(Btn("Mostrar en Revit", ShowRoomInModel));
        var show = Btn("Ver mallas en la vista", ShowGrids, "Pinta en la vista activa de Revit las mallas de los locales incluidos.");
        // CanShowGrid is read once, when the tab is built. The button keeps that state even if the
        // active Revit view changes later.
        show.IsEnabled = _session.CanShowGrid;
        if (!show.IsEnabled) show.ToolTip = "Abre una planta o una vista 3D en Revit para pintar las mallas.";
        actions.Children.Add(show);
        actions.Children.Add(Btn("Quitar mallas", () => { _session.ClearGrids(); _actionResult.Text = "Mallas retiradas de la vista."; }));
        actions.Children.Add(Btn("Colocar luminarias", PlaceFixtures, "Coloca en Revit la propuesta del método de lúmenes; reemplaza las luminarias del local."));
        // The window only sets the flag and closes. Picking in Revit and reopening the window are
        // left to the command that reads AimRequested.
        actions.Children.Add(Btn("Apuntar reflectores", () => { AimRequested = true; Close(); }, "Elige en Revit los reflectores y el punto del piso al que apuntan."));
        // The count is read before ClearAims, so the message reports how many luminaires had an
        // aim.
        actions.Children.Add(Btn("Quitar apuntado", () => { int n = _vm.AimedCount; _vm.ClearAims(); _actionResult.Text = $"Se quitó el apuntado de {n} luminarias."; }));
        actions.Children.Add(Btn("Escribir resultados en Revit", () =>
            _actionResult.Text = $"Resultados escritos en {_session.WriteResults(_vm.BuildResultRows())} locales (parámetros BELBEVO_* y mapeos del perfil)."));
        edit.Children.Add(actions);
        var aimed = new TextBlock { TextWrapping = TextWrapping.Wrap };
        // Source is set to _vm because this panel's DataContext is the selected room, not MainVm.
        aimed.SetBinding(TextBlock.TextProperty, new Binding(nameof(MainVm.AimedCount)) { Source = _vm, StringFormat = "{0} luminarias apuntadas a un punto." });
        edit.Children.Add(aimed);
        edit.Children.Add(_actionResult);
        return edit;
    }

    /// <summary>
    /// Moves the PropertyChanged subscription from the previous room to the new one, so at most one
    /// room is watched.
    /// </summary>
    private void RoomSelected()
    {
        if (_watched != null) _watched.PropertyChanged -= RoomChanged;
        _watched = _vm.SelectedRoom;
        if (_watched != null) _watched.PropertyChanged += RoomChanged;
        if (_watched is { } room)
        {
            // Choosing another level fires SelectionChanged and redraws that level with fit before
            // the room is selected on it. The Equals check avoids a refit when the level is
            // already shown.
            if (!Equals(_level.SelectedItem, room.Level)) _level.SelectedItem = room.Level;
            _plan.Select(room, true);
        }
        RefreshRoom();
        if (_inner.SelectedItem == _tab3d) Show3D();
    }

    private void RoomChanged(object? sender, PropertyChangedEventArgs e) => RefreshRoom();

    /// <summary>
    /// Builds the result text from the selected room, one line per item. The glare, workstation,
    /// rack and sheet lines appear only when the room has that data.
    /// </summary>
    private void RefreshRoom()
    {
        if (_vm.SelectedRoom is not { } r) { _roomResult.Text = "Ningún local seleccionado."; return; }
        var lines = new List<string>
        {
            $"Requerido {r.TargetLux:0} lx · evaluado {r.EvaluatedLux:0} lx · Em {r.KpiEm:0} lx · {(r.MeetsLux ? "CUMPLE" : "NO CUMPLE")} NOM-025",
            $"Método de lúmenes: CU {r.Result.Cu:0.00} · RCR {r.Result.Rcr:0.00} · FM {r.MaintenanceFactor:0.00}",
            $"Luminarias requeridas {r.RequiredCount} de «{r.DesignType?.Name ?? "sin tipo de propuesta"}» · instaladas {r.InstalledCount}",
            $"DPEA {r.EvaluatedDpea:0.00} W/m²" + (r.DpeaLimit > 0 ? $" (límite {r.DpeaLimit:0.#})" : ""),
            r.Grid is { PointCount: > 0 } g
                ? $"Malla: Emín {g.Min:0} · Em {g.Average:0} · Emáx {g.Max:0} lx · Emín/Em {g.UniformityMinAvg:0.00} (objetivo {r.UniformityTarget:0.00})"
                : "Sin malla punto por punto.",
        };
        if (r.CurrentGlare is { } glare) lines.Add($"Deslumbramiento {glare.Text}" + (r.UgrLimit > 0 ? $" (UGR máx. {r.UgrLimit:0})" : ""));
        if (r.WorkstationResults is { Count: > 0 } ws) lines.Add($"Puestos de trabajo: {ws.Count(w => w.Meets)} de {ws.Count} cumplen");
        // The Count > 0 pattern guarantees at least one rack, so Average has values to work with.
        if (r.RackResults is { Count: > 0 } racks) lines.Add($"Racks: {racks.Count} caras, {racks.Average(x => x.Average):0} lx verticales en promedio");
        if (_vm.HasSheet(r)) lines.Add("Tiene plano de fotometría generado.");
        _roomResult.Text = string.Join("\n", lines);
    }

    /// <summary>
    /// A null GridFor means the room has no luminaires with flux, and the surfaces step is skipped.
    /// The plan, text and 3D view refresh even when Run reported a failure.
    /// </summary>
    private void CalculateGrid()
    {
        if (_vm.SelectedRoom is not { } room) return;
        Run("Malla punto por punto", p =>
        {
            p($"{room.Number} {room.Name}");
            if (_vm.GridFor(room) == null) _actionResult.Text = "El local no tiene luminarias con flujo: no hay malla que calcular.";
            else _vm.SurfacesFor(room);
        });
        _plan.Refresh();
        RefreshRoom();
        if (_inner.SelectedItem == _tab3d) Show3D();
    }

    private void ShowRoomInModel()
    {
        if (_vm.SelectedRoom is not { } room) return;
        // A zone is shown through the ids of its luminaires, because it is selected by its
        // fixtures. Rooms and spaces are shown by their own element id.
        IReadOnlyCollection<long> ids = room.Data.Kind == RoomKind.Zone ? room.Fixtures.Select(f => f.Id).ToList() : [room.Data.Id];
        if (!_session.ShowInModel(ids)) _actionResult.Text = "No hay nada de este local que mostrar en el modelo.";
    }

    private void ShowGrids()
    {
        List<(long, GridResult)> grids = [];
        // The first Run only computes the grids. When none exist, the method stops before anything
        // is painted in the view.
        Run("Mallas en la vista de Revit", _ => grids = _vm.CalculateGrids().Select(x => (x.Room.Data.Id, x.Grid)).ToList());
        if (grids.Count == 0) { _actionResult.Text = "Ningún local incluido tiene luminarias con flujo: no hay mallas que pintar."; return; }
        // Painting is a second Run, so a Revit failure while painting leaves the success message
        // unwritten.
        bool painted = Run("Mallas en la vista de Revit", _ => _session.ShowGrids(grids));
        _plan.Refresh();
        if (painted) _actionResult.Text = $"{grids.Count} mallas pintadas en la vista activa.";
    }

    private void PlaceFixtures()
    {
        if (_vm.SelectedRoom is not { } room) return;
        // Both a design type and at least one proposal point are needed. Without them there is
        // nothing to place.
        if (room.DesignType is not { } type || room.ProposalPoints.Count == 0)
        {
            _actionResult.Text = "Elige la luminaria de la propuesta, con flujo, para colocarla.";
            return;
        }
        // Confirmation is asked only when the room already has luminaires, because their ids are
        // passed for removal. An empty room is filled without asking.
        if (room.Fixtures.Count > 0 && MessageBox.Show(this, $"Se borrarán las {room.Fixtures.Count} luminarias del local y se colocarán {room.ProposalPoints.Count} de «{type.Name}». ¿Continuar?",
                "BELBEVO", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        int placed = 0;
        Run("Colocando luminarias", _ =>
        {
            // The existing luminaire ids are collected before ReloadFixtures replaces the room's
            // fixture list.
            placed = _session.PlaceFixtures(room.Data, type.Data.TypeId, room.ProposalPoints, room.MountingHeight, room.Fixtures.Select(f => f.Id).ToList());
            _vm.ReloadFixtures();
        });
        _actionResult.Text = $"{placed} luminarias colocadas en {room.Number} {room.Name}.";
        ShowLevel(false);
    }

    private void RoomsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => QueueRooms();

    private void QueueRooms()
    {
        // Rooms events during a reload can arrive many times. Only the first one in a burst
        // schedules work.
        if (_roomsQueued) return;
        _roomsQueued = true;
        // BeginInvoke runs the refresh after the current dispatcher work finishes. The flag is
        // reset first, so a later change can queue again.
        Dispatcher.BeginInvoke(() => { _roomsQueued = false; _context.Clear(); RefreshLevels(); });
    }

    private void RefreshLevels()
    {
        // Keeps the selected room's level or the previous combo choice when it is still in
        // _vm.Levels. For example, with "Nivel 1" selected and a new level list that lacks it, the
        // first level is chosen, or null when the list is empty.
        var current = _vm.SelectedRoom?.Level ?? _level.SelectedItem as string;
        _level.ItemsSource = _vm.Levels;
        // ShowLevel is called explicitly because assigning the same level fires no
        // SelectionChanged. When the level does change, the plan is drawn twice.
        _level.SelectedItem = _vm.Levels.Contains(current ?? "") ? current : _vm.Levels.FirstOrDefault();
        ShowLevel(true);
    }

    /// <summary>La planta del nivel elegido, con el estilo del perfil.</summary>
    private void ShowLevel(bool fit)
    {
        var level = _level.SelectedItem as string;
        // Rooms are matched to the level by exact string equality. A null level produces an empty
        // plan.
        _plan.SetRooms(_vm.Rooms.Where(r => r.Level == level).ToList(), _vm.Profile.Graphic, fit);
        // SetRooms replaces the plan's room set, so the selected room is highlighted again if it
        // is on this level.
        if (_vm.SelectedRoom is { } room && room.Level == level) _plan.Select(room, false);
    }

    // ------------------------------------------------------------------ 3D

    private PhotometricView NewView() => new(_vm.Profile.Graphic)
    {
        PlaceOnSheet = _session.PlaceCaptureOnSheet,
        CaptureFolder = () => Path.Combine(_session.OutputFolder(), "Capturas 3D"),
    };

    /// <summary>
    /// Daylight is computed before SceneFor. The model geometry around the room is requested only
    /// once per RoomVm instance.
    /// </summary>
    private void Show3D()
    {
        if (_vm.SelectedRoom is not { } room) { _view.ShowEmpty("Selecciona un local."); return; }
        ViewerScene? scene = null;
        Run("Vista 3D", p =>
        {
            p("Malla y luz natural…");
            _vm.DaylightFor(room);
            scene = _vm.SceneFor(room);
            // A null scene means no luminaires with flux, so no context geometry is fetched for
            // it.
            if (scene == null || _context.ContainsKey(room)) return;
            p("Geometría del modelo alrededor del local…");
            // The geometry is cut from the room base to base plus ceiling height. A base of 3.0 m
            // with a 2.7 m ceiling asks for 3.0 to 5.7 m.
            _context[room] = _session.ContextGeometry(room.Data.Boundary, room.Data.BaseZ, room.Data.BaseZ + room.CeilingHeight);
        });
        // If Run failed before the cache was filled, GetValueOrDefault returns null and the view
        // loads with no context geometry.
        if (scene == null) _view.ShowEmpty($"{room.Number} {room.Name}: sin luminarias con flujo, no hay malla que mostrar.");
        else _view.Load(scene, _context.GetValueOrDefault(room) ?? [], _vm.Profile.Graphic);
        RefreshRoom();
    }

    // ------------------------------------------------------------------ vialidades

    private UIElement RoadsTab()
    {
        var roads = Table(false);
        roads.Columns.Add(new DataGridCheckBoxColumn { Header = "Incluir", Binding = new Binding(nameof(RoadVm.Include)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        roads.Columns.Add(Column("Tramo", nameof(RoadVm.Key), 140));
        roads.Columns.Add(Column("Nivel", nameof(RoadVm.Level), 80));
        roads.Columns.Add(Column("Arreglo", nameof(RoadVm.ArrangementText), 110));
        roads.Columns.Add(Column("Postes", nameof(RoadVm.PoleCount), 50));
        roads.Columns.Add(Column("Luminarias", nameof(RoadVm.FixtureCount), 70));
        roads.Columns.Add(Column("Interpostal (m)", nameof(RoadVm.Spacing), 90, "0.0"));
        roads.Columns.Add(Column("Largo (m)", nameof(RoadVm.Length), 70, "0"));
        roads.Columns.Add(Column("Estado", nameof(RoadVm.Status), 80));
        roads.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainVm.Roads)));
        roads.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(MainVm.SelectedRoad)) { Mode = BindingMode.TwoWay });

        var edit = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        edit.SetBinding(DataContextProperty, new Binding(nameof(MainVm.SelectedRoad)));
        edit.Children.Add(Heading("Tramo seleccionado (NOM-013)"));
        edit.Children.Add(Check("Incluir en el cálculo", nameof(RoadVm.Include)));
        // Classes and Class are RoadVm properties, resolved through this editor's DataContext,
        // which is the selected road.
        var cls = Combo(nameof(RoadVm.Classes), nameof(RoadVm.Class));
        cls.DisplayMemberPath = nameof(Belbevo.Core.Norms.RoadClass.Name);
        edit.Children.Add(Labeled("Clase de vialidad", cls));
        var pavement = new ComboBox();
        pavement.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(RoadVm.Pavements)));
        // Pavement is an index into the Pavements list, not the item itself.
        pavement.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new Binding(nameof(RoadVm.Pavement)) { Mode = BindingMode.TwoWay });
        edit.Children.Add(Labeled("Pavimento", pavement));
        edit.Children.Add(Field("Ancho de calzada (m)", nameof(RoadVm.Width)));
        edit.Children.Add(Field("Carriles", nameof(RoadVm.Lanes)));
        edit.Children.Add(Field("Saliente del brazo (m)", nameof(RoadVm.Overhang)));
        edit.Children.Add(Field("Altura de montaje (m)", nameof(RoadVm.MountingHeight)));
        edit.Children.Add(Check("Postes del lado contrario", nameof(RoadVm.FlipSide)));
        edit.Children.Add(Field("Factor de mantenimiento", nameof(RoadVm.MaintenanceFactor)));
        edit.Children.Add(Bound(nameof(RoadVm.MaintenanceNote)));
        // FM de CIE 154 con RoadMaintenance: contaminación, limpieza, hermeticidad, LLMF y LSF del fabricante.
        var pollution = new ComboBox { ItemsSource = new[] { "Contaminación baja", "Contaminación media", "Contaminación alta" }, SelectedIndex = 1 };
        var ip = new ComboBox { ItemsSource = new[] { "IP2X", "IP5X", "IP6X" }, SelectedIndex = 2 };
        var years = new TextBox { Text = "2" };
        var llmf = new TextBox { Text = "0.90" };
        var lsf = new TextBox { Text = "1.00" };
        edit.Children.Add(Heading("Factor de mantenimiento (CIE 154)"));
        edit.Children.Add(Labeled("Ambiente", pollution));
        edit.Children.Add(Labeled("Hermeticidad del luminario", ip));
        edit.Children.Add(Labeled("Limpieza cada (años)", years));
        edit.Children.Add(Labeled("LLMF de la fuente", llmf));
        edit.Children.Add(Labeled("LSF de la fuente", lsf));
        // The IP combo index is mapped to the digit of its IPnX label (0→2, 1→5, 2→6). The
        // pollution index is passed unchanged as 0, 1 or 2.
        edit.Children.Add(Btn("Calcular y aplicar FM", () => ApplyMaintenance(pollution.SelectedIndex, years.Text, ip.SelectedIndex switch { 2 => 6, 1 => 5, _ => 2 }, llmf.Text, lsf.Text)));
        edit.Children.Add(Heading("Resultado"));
        edit.Children.Add(Bound(nameof(RoadVm.ResultText)));
        var buttons = new WrapPanel();
        // Optimization runs only with a selected road, and receives every fixture type loaded in
        // MainVm.
        buttons.Children.Add(Btn("Optimizar", () => { if (_vm.SelectedRoad is { } r) Run("Optimizando el tramo", _ => r.Optimize(_vm.FixtureTypes)); },
            "Busca interpostal, altura e inclinación que cumplan con la luminaria más usada del tramo."));
        buttons.Children.Add(Btn("Ver en 3D", ShowRoad3D));
        edit.Children.Add(buttons);
        edit.Children.Add(Bound(nameof(RoadVm.OptimizationText)));

        var top = new DockPanel();
        var editor = Scroll(edit);
        ((FrameworkElement)editor).Width = 380;
        DockPanel.SetDock(editor, Dock.Right);
        top.Children.Add(editor);
        top.Children.Add(roads);
        // The table and editor take 1 share of the height and the road 3D view takes 1.2, about 55
        // % of the tab.
        var layout = new Grid { Margin = new Thickness(8) };
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.2, GridUnitType.Star) });
        Grid.SetRow(_roadView, 1);
        layout.Children.Add(top);
        layout.Children.Add(_roadView);
        return layout;
    }

    private void ApplyMaintenance(int pollution, string years, int ip, string llmf, string lsf)
    {
        if (_vm.SelectedRoad is not { } road) return;
        // A comma is turned into a dot and the text is parsed with the invariant culture, so
        // "0,85" and "0.85" both give 0.85. Text that cannot be parsed becomes NaN.
        var f = new[] { years, llmf, lsf }.Select(t => double.TryParse(t.Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : double.NaN).ToArray();
        // Every comparison with NaN is false, so unparsed text fails these tests. The years must
        // be above 0, and LLMF and LSF above 0 and at most 1.
        if (!(f[0] > 0) || f.Skip(1).Any(v => !(v > 0 && v <= 1))) { MessageBox.Show(this, "Años de limpieza mayores que 0; LLMF y LSF de 0 a 1.", "BELBEVO"); return; }
        road.ApplyMaintenance(RoadMaintenance.Estimate(pollution, f[0], ip, f[1], f[2]));
    }

    private void ShowRoad3D()
    {
        if (_vm.SelectedRoad is not { } road) return;
        // A null scene means the road has no calculated grid, and a message replaces the 3D view.
        if (_vm.SceneFor(road) is { } scene) _roadView.Load(scene, [], _vm.Profile.Graphic);
        else _roadView.ShowEmpty(road.Key + ": el tramo no tiene malla calculada (revisa la clase y la fotometría).");
    }

    // ------------------------------------------------------------------ emergencia, luz natural, energía

    private StackPanel EmergencyTab()
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        panel.Children.Add(Heading("Alumbrado de emergencia y rutas de evacuación"));
        var criterion = new ComboBox { ItemsSource = MainVm.EmergencyCriteria, DisplayMemberPath = "Value", SelectedValuePath = "Key", Width = 360 };
        criterion.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty, new Binding(nameof(MainVm.EmergencyCriterion)) { Mode = BindingMode.TwoWay });
        panel.Children.Add(Labeled("Criterio", criterion));
        var result = Note();
        panel.Children.Add(Btn("Calcular emergencia", () =>
        {
            int n = 0;
            // The count of calculated rooms returned by CalculateEmergency is kept only for the
            // message below.
            Run("Alumbrado de emergencia", _ => n = _vm.CalculateEmergency());
            result.Text = $"{n} locales calculados.";
        }, "Locales marcados con área de emergencia y rutas dibujadas en el modelo (Path of Travel)."));
        panel.Children.Add(result);
        panel.Children.Add(Bound(nameof(MainVm.EmergencySummary)));
        panel.Children.Add(Bound(nameof(MainVm.RouteSummary)));
        var routes = Table(true);
        routes.MaxHeight = 420;
        routes.Columns.Add(Column("Ruta", nameof(RouteResult.Name), 200));
        routes.Columns.Add(Column("Largo (m)", nameof(RouteResult.Length), 80, "0.0"));
        routes.Columns.Add(Column("E mín. (lx)", nameof(RouteResult.MinLux), 80, "0.00"));
        routes.Columns.Add(Column("E media (lx)", nameof(RouteResult.AverageLux), 80, "0.00"));
        routes.Columns.Add(Column("Emáx/Emín", nameof(RouteResult.Ratio), 80, "0.0"));
        routes.Columns.Add(new DataGridCheckBoxColumn { Header = "Señales visibles", Binding = new Binding(nameof(RouteResult.SignsOk)) { Mode = BindingMode.OneWay } });
        routes.Columns.Add(new DataGridCheckBoxColumn { Header = "Cumple", Binding = new Binding(nameof(RouteResult.Meets)) { Mode = BindingMode.OneWay } });
        routes.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainVm.RouteResults)));
        panel.Children.Add(routes);
        return panel;
    }

    private StackPanel DaylightTab()
    {
        var panel = new StackPanel { Margin = new Thickness(10), Width = 620, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Heading("Luz natural y sol en el local seleccionado"));
        panel.Children.Add(Field("Transmitancia de ventanas", nameof(MainVm.DaylightTransmittance)));
        panel.Children.Add(Field("Transmitancia de domos", nameof(MainVm.DaylightSkylightTransmittance)));
        panel.Children.Add(Field("Iluminancia exterior (lx)", nameof(MainVm.DaylightExterior)));
        // The combo index is bound to SkyIndex. Index 0 selects the overcast daylight factor and 1
        // selects sun and clear sky in CalculateDaylight.
        var sky = new ComboBox { ItemsSource = new[] { "Cielo cubierto CIE (factor de luz diurna)", "Sol y cielo despejado" } };
        sky.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedIndexProperty, new Binding(nameof(MainVm.SkyIndex)) { Mode = BindingMode.TwoWay });
        panel.Children.Add(Labeled("Cielo", sky));
        var date = new DatePicker();
        date.SetBinding(DatePicker.SelectedDateProperty, new Binding(nameof(MainVm.SunDate)) { Mode = BindingMode.TwoWay });
        panel.Children.Add(Labeled("Fecha", date));
        panel.Children.Add(Field("Hora local (HH:mm)", nameof(MainVm.SunTime)));
        panel.Children.Add(Btn("Calcular luz natural", CalculateDaylight));
        panel.Children.Add(_daylightResult);
        panel.Children.Add(_sunNote);
        return panel;
    }

    /// <summary>
    /// The text is built inside Run and shown afterwards. If Run fails, the result box is emptied.
    /// </summary>
    private void CalculateDaylight()
    {
        if (_vm.SelectedRoom is not { } room) { _daylightResult.Text = "Selecciona un local en la pestaña Cálculo."; return; }
        string text = "";
        Run("Luz natural", _ =>
        {
            // The daylight factor is a percentage of the exterior light: a 2.0 % mean with 10000
            // lx outside is shown as ≈ 200 lx.
            if (_vm.SkyIndex == 0)
                text = _vm.DaylightFor(room) is { } d
                    ? $"{room.Number} {room.Name}: factor de luz diurna medio {d.Mean:0.0} % ≈ {d.Mean * _vm.DaylightExterior / 100:0} lx con {_vm.DaylightExterior:0} lx exteriores."
                    : "Sin cálculo de luz natural para este local.";
            else
                text = _vm.SunFor(room) is { } s
                    ? $"{room.Number} {room.Name}, {_vm.SunMoment:dd/MM HH:mm}: {s.Average:0} lx medios en el plano de trabajo (mín. {s.Grid.Min:0}, máx. {s.Grid.Max:0} lx); sol a {s.Altitude:0}° de altura y {s.Azimuth:0}° de azimut, {s.SunlitFraction:P0} de los puntos con sol directo."
                    : "Sin cálculo de sol para este local.";
        });
        _daylightResult.Text = text;
        // SunSiteNote is not notified by MainVm, so the header and sun note are refreshed by hand
        // after a calculation.
        RefreshHeader();
    }

    private UIElement EnergyTab()
    {
        var rows = Table(true);
        // Each tuple gives a column header, DpeaRow property, width and optional format. N0 prints
        // whole numbers with thousands separators.
        foreach (var (header, path, width, format) in new (string, string, double, string?)[]
                 {
                     ("Local", nameof(DpeaRow.Local), 170, null), ("Área (m²)", nameof(DpeaRow.Area), 70, "0.0"),
                     ("Luminarias", nameof(DpeaRow.Fixtures), 240, null), ("Carga (W)", nameof(DpeaRow.Watts), 70, "N0"),
                     ("DPEA (W/m²)", nameof(DpeaRow.Dpea), 80, "0.00"), ("NOM-007", nameof(DpeaRow.Status), 80, null),
                     ("kWh/año", nameof(DpeaRow.Kwh), 80, "N0"), ("LENI", nameof(DpeaRow.Leni), 60, "0.0"),
                 })
            rows.Columns.Add(Column(header, path, width, format));
        rows.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(MainVm.DpeaRows)) { Mode = BindingMode.OneWay });
        var inputs = new StackPanel { Width = 360, Margin = new Thickness(10, 0, 0, 0) };
        inputs.Children.Add(Heading("Energía anual (EN 15193-1)"));
        inputs.Children.Add(Field("Horas con luz de día", nameof(MainVm.EnergyDayHours)));
        inputs.Children.Add(Field("Horas de noche", nameof(MainVm.EnergyNightHours)));
        inputs.Children.Add(Field("Tarifa (MXN/kWh)", nameof(MainVm.EnergyTariff)));
        inputs.Children.Add(Check("Detectores de presencia", nameof(MainVm.EnergyPresence)));
        inputs.Children.Add(Check("Control por luz natural", nameof(MainVm.EnergyDaylight)));
        inputs.Children.Add(Check("Flujo luminoso constante", nameof(MainVm.EnergyConstant)));
        inputs.Children.Add(Check("Carga de baterías de emergencia", nameof(MainVm.EnergyParasitic)));
        inputs.Children.Add(Bound(nameof(MainVm.EnergyTotalText)));
        inputs.Children.Add(_energyNote);
        var total = Bound(nameof(MainVm.DpeaTotalText));
        total.FontWeight = FontWeights.Bold;
        var layout = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(total, Dock.Top);
        DockPanel.SetDock(inputs, Dock.Right);
        layout.Children.Add(total);
        layout.Children.Add(Scroll(inputs));
        layout.Children.Add(rows);
        return layout;
    }

    // ------------------------------------------------------------------ espacios MEP

    private UIElement SpacesTab()
    {
        // Turning off the read-only mode created by Table lets the Elegir checkbox be edited.
        // Column keeps the text columns read-only.
        _auditGrid.IsReadOnly = false;
        // PropertyChanged makes a click on Elegir take effect immediately, so the actions below
        // see the current choice.
        _auditGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "Elegir", Binding = new Binding(nameof(SpaceRowVm.Selected)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged } });
        _auditGrid.Columns.Add(Column("Núm.", nameof(SpaceRowVm.Number), 60));
        _auditGrid.Columns.Add(Column("Nombre", nameof(SpaceRowVm.Name), 150));
        _auditGrid.Columns.Add(Column("Nivel", nameof(SpaceRowVm.Level), 90));
        _auditGrid.Columns.Add(Column("Estado", nameof(SpaceRowVm.State), 110));
        _auditGrid.Columns.Add(Column("Área (m²)", nameof(SpaceRowVm.Area), 70, "0.0"));
        var buttons = new WrapPanel();
        buttons.Children.Add(Btn("Auditar espacios", Audit, "Compara las habitaciones de la arquitectura vinculada con los espacios MEP del modelo."));
        // ChosenKeys returns null when nothing is chosen. Per the button tip, the session then
        // works on all linked rooms.
        buttons.Children.Add(Btn("Crear espacios", () => SpaceAction("Creando espacios", keys =>
        {
            var c = _session.CreateSpacesFromArchitecture(keys);
            return $"{c.Created} espacios creados, {c.Skipped} omitidos, de {c.Rooms} habitaciones." + string.Concat(c.Warnings.Select(w => "\n• " + w));
        }), "Un espacio por habitación vinculada (las elegidas, o todas). Nunca pisa uno existente."));
        buttons.Children.Add(Btn("Sincronizar nombres", () => SpaceAction("Sincronizando nombres",
            keys => $"{_session.SyncSpaceNames(keys)} espacios renombrados como su habitación.")));
        buttons.Children.Add(Btn("Eliminar huérfanos", DeleteOrphans, "Espacios sin habitación en la arquitectura (los elegidos, o todos)."));
        var left = new DockPanel { Width = 560, Margin = new Thickness(0, 0, 8, 0) };
        var top = Stack(Heading("Espacios MEP desde la arquitectura vinculada"), buttons, _auditResult);
        DockPanel.SetDock(top, Dock.Top);
        left.Children.Add(top);
        left.Children.Add(_auditGrid);
        var layout = new DockPanel { Margin = new Thickness(8) };
        DockPanel.SetDock(left, Dock.Left);
        layout.Children.Add(left);
        layout.Children.Add(_auditPlan);
        return layout;
    }

    private void Audit()
    {
        int linked = 0;
        Run("Auditoría de espacios", _ =>
        {
            linked = _session.LinkedRoomCount();
            // Replaces _audit with new row objects, so earlier selections are lost after each
            // audit.
            _audit = _session.AuditSpaces().Select(i => new SpaceRowVm(i)).ToList();
        });
        _auditGrid.ItemsSource = _audit;
        _auditPlan.SetAudit(_audit, true);
        // The summary counts rows per state, for example "12 habitaciones en la arquitectura
        // vinculada · 5 renglones: 3 <state A>, 2 <state B>".
        _auditResult.Text = $"{linked} habitaciones en la arquitectura vinculada · {_audit.Count} renglones: "
            + string.Join(", ", _audit.GroupBy(r => r.State).Select(g => $"{g.Count()} {g.Key}"));
    }

    private IReadOnlyCollection<string>? ChosenKeys()
    {
        // Rows with an empty key are ignored, because they have no linked room to act on.
        var keys = _audit.Where(r => r.Selected && r.Key.Length > 0).Select(r => r.Key).ToList();
        return keys.Count > 0 ? keys : null;
    }

    private void SpaceAction(string title, Func<IReadOnlyCollection<string>?, string> action)
    {
        string text = "";
        Run(title, _ =>
        {
            // After the action, spaces are reloaded in MainVm so the Cálculo tab sees the changes.
            text = action(ChosenKeys());
            _vm.ReloadRooms(RoomKind.Space);
        });
        // Re-auditing rewrites _auditResult, so the action's message is put in front of the new
        // summary.
        Audit();
        _auditResult.Text = text + "\n" + _auditResult.Text;
    }

    private void DeleteOrphans()
    {
        // If any row is chosen, only chosen orphans are deleted. Otherwise every orphan row that
        // has a space id is deleted.
        bool chosen = _audit.Any(r => r.Selected);
        // Rows with SpaceId 0 are skipped, because they have no MEP space to delete.
        var ids = _audit.Where(r => r.Item.Match == SpaceMatch.Orphan && r.SpaceId != 0 && (!chosen || r.Selected)).Select(r => r.SpaceId).ToList();
        if (ids.Count == 0) { _auditResult.Text = "No hay espacios huérfanos (audita primero)."; return; }
        if (MessageBox.Show(this, $"¿Eliminar {ids.Count} espacios sin habitación en la arquitectura?", "BELBEVO",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        int deleted = 0;
        Run("Eliminando espacios", _ => { deleted = _session.DeleteSpaces(ids); _vm.ReloadRooms(RoomKind.Space); });
        Audit();
        _auditResult.Text = $"{deleted} espacios eliminados.\n" + _auditResult.Text;
    }

    // ------------------------------------------------------------------ planos y memoria

    private StackPanel SheetsTab()
    {
        var panel = new StackPanel { Margin = new Thickness(10), Width = 720, HorizontalAlignment = HorizontalAlignment.Left };
        panel.Children.Add(Heading("Planos de fotometría"));
        panel.Children.Add(Note("Con las opciones de planos del perfil (Ajustes › Planos): hoja resumen, planta con colores, isolíneas y valores, tablas, imágenes 3D y PDF."));
        var buttons = new WrapPanel();
        // Null rooms, roads and suffix mean everything. GenerateSheets uses null rooms to mark a
        // full run.
        buttons.Children.Add(Btn("Generar todos", () => GenerateSheets(null, null, null)));
        buttons.Children.Add(Btn("Generar el local seleccionado", () =>
        {
            // Trim keeps the suffix tidy when the room number or name is empty.
            if (_vm.SelectedRoom is { } r) GenerateSheets([r], [], (r.Number + " " + r.Name).Trim());
        }));
        buttons.Children.Add(Btn("Generar la vialidad seleccionada", () =>
        {
            if (_vm.SelectedRoad is { } v) GenerateSheets([], [v], v.Key);
        }));
        buttons.Children.Add(Btn("Abrir carpeta", () => Open(_session.OutputFolder())));
        panel.Children.Add(buttons);
        panel.Children.Add(_sheetResult);

        panel.Children.Add(Heading("Memoria de cálculo"));
        var report = Note();
        var open = Btn("Abrir memoria", () => { if (_reportPath != null) Open(_reportPath); });
        open.IsEnabled = false;
        var reportButtons = new WrapPanel();
        // The options dialog comes first, and cancelling it writes nothing. The report always goes
        // to the same file name in the output folder.
        reportButtons.Children.Add(Btn("Generar memoria…", () =>
        {
            var options = new ReportOptions();
            if (new ReportOptionsWindow(options) { Owner = this }.ShowDialog() != true) return;
            var path = Path.Combine(_session.OutputFolder(), "Memoria de cálculo.html");
            // Everything pending is calculated before writing. If Run fails, the previous report
            // path and button state stay as they were.
            if (!Run("Memoria de cálculo", p =>
            {
                _vm.CalculateEverything(p);
                p("Escribiendo la memoria…");
                ReportWriter.WriteHtml(_vm.BuildReport(), options, path);
            })) return;
            _reportPath = path;
            open.IsEnabled = true;
            report.Text = "Memoria escrita en " + path;
        }, "Calcula todo lo pendiente y escribe la memoria (HTML) en la carpeta de salida."));
        reportButtons.Children.Add(open);
        panel.Children.Add(reportButtons);
        panel.Children.Add(report);
        return panel;
    }

    private void GenerateSheets(List<RoomVm>? rooms, List<RoadVm>? roads, string? suffix)
    {
        // A null room list marks a full run. It is passed to PreviousIdsFor and RecordGenerated.
        bool everything = rooms == null;
        SheetResult? result = null;
        bool generated = Run("Planos de fotometría", p =>
        {
            p("Mallas de los locales…");
            var requests = _vm.BuildSheetRequests(rooms, roads);
            // With no requests, result stays null, and the message below reports that nothing had
            // a grid.
            if (requests.Count == 0) return;
            // The ids of sheets generated before for these titles are passed to GenerateSheets
            // together with the new requests.
            var previous = _vm.PreviousIdsFor(requests.Select(r => r.Title), _vm.SheetOptions.SummarySheet, everything);
            result = _session.GenerateSheets(requests, _vm.GeneralSections(), previous, exportPdf: true, _vm.FixtureTable(), _vm.SheetOptions, suffix, p);
            _vm.RecordGenerated(result, everything);
            // Generated sheets are saved to the model inside the same Run, so a Revit failure
            // there is also shown as a warning.
            _vm.SaveToModelIfDirty();
        });
        // The message is written only when Run finished. PDF path and warnings are appended when
        // present.
        if (generated) _sheetResult.Text = result == null
            ? "Nada que dibujar: ningún local o vialidad con malla calculada."
            : $"{result.SheetCount} planos generados." + (result.PdfPath is { } pdf ? "\nPDF: " + pdf : "")
              + string.Concat(result.Warnings.Select(w => "\n• " + w));
        RefreshRoom();
    }

    // ------------------------------------------------------------------ piezas

    /// <summary>Trabajo largo en el hilo de la API con la ventana de progreso; los errores de Revit se muestran.
    /// Devuelve si el trabajo terminó.</summary>
    private bool Run(string title, Action<Action<string>> work)
    {
        // Exceptions other than InvalidOperationException and Revit's ApplicationException are not
        // caught here and reach the caller.
        try
        {
            // The using disposes the progress window even when the work throws, before the warning
            // box opens.
            using var progress = ProgressWindow.Open(this, "BELBEVO — " + title);
            work(progress.Report);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Returning false lets callers skip their success message or follow-up steps.
            MessageBox.Show(this, ex.Message, "BELBEVO — " + title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// UseShellExecute opens a folder or HTML file with the program the system associates with it.
    /// </summary>
    private static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    private static Button Btn(string text, Action click, string? tip = null)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 6), ToolTip = tip };
        // The click handler ignores the event arguments and calls the given action directly.
        button.Click += (_, _) => click();
        return button;
    }

    private static TextBlock Note(string text = "") =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 6) };

    private static TextBlock Heading(string text) =>
        new() { Text = text, FontWeight = FontWeights.Bold, FontSize = 13.5, Margin = new Thickness(0, 8, 0, 6) };

    /// <summary>
    /// One-way binding against the current DataContext, so the same helper works for MainVm, room
    /// or road paths.
    /// </summary>
    private static TextBlock Bound(string path)
    {
        var text = Note();
        text.SetBinding(TextBlock.TextProperty, new Binding(path) { Mode = BindingMode.OneWay });
        return text;
    }

    /// <summary>
    /// Puts a label 170 units wide on the left and lets the control fill the rest of the row.
    /// </summary>
    internal static DockPanel Labeled(string label, UIElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var text = new TextBlock { Text = label, Width = 170, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(text, Dock.Left);
        row.Children.Add(text);
        row.Children.Add(control);
        return row;
    }

    internal static DockPanel Field(string label, string path)
    {
        var box = new TextBox { Padding = new Thickness(2) };
        // LostFocus writes the value when the user leaves the box, not on each keystroke, so
        // view-model recalculation runs once per edit.
        box.SetBinding(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        return Labeled(label, box);
    }

    internal static CheckBox Check(string text, string path)
    {
        var box = new CheckBox { Content = text, Margin = new Thickness(0, 2, 0, 4) };
        box.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
        return box;
    }

    /// <summary>Combo con las opciones dadas y la elegida enlazada a <paramref name="selected"/>.</summary>
    private static ComboBox Combo(IEnumerable items, string selected)
    {
        // This overload takes a fixed list of items. Only the selected item is bound two-way to
        // the DataContext.
        var combo = new ComboBox { ItemsSource = items };
        combo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
        return combo;
    }

    /// <summary>Combo con las opciones y la elegida enlazadas por nombre.</summary>
    private static ComboBox Combo(string items, string selected)
    {
        // This overload binds the item list itself to a DataContext property, so the list can
        // change with the room or road shown.
        var combo = new ComboBox();
        combo.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(items) { Mode = BindingMode.OneWay });
        combo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(selected) { Mode = BindingMode.TwoWay });
        return combo;
    }

    private static DataTemplate ItemText(string format, params string[] paths)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        // The StringFormat placeholders are filled in the order the paths are given.
        var binding = new MultiBinding { StringFormat = format };
        foreach (var path in paths) binding.Bindings.Add(new Binding(path));
        text.SetBinding(TextBlock.TextProperty, binding);
        return new DataTemplate { VisualTree = text };
    }

    /// <summary>
    /// Columns are added by hand, rows cannot be added or deleted, and only one row can be selected
    /// at a time.
    /// </summary>
    private static DataGrid Table(bool readOnly) => new()
    {
        AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, IsReadOnly = readOnly,
        HeadersVisibility = DataGridHeadersVisibility.Column, SelectionMode = DataGridSelectionMode.Single,
    };

    /// <summary>
    /// A non-editable column is both read-only and bound one-way. Editable columns bind two-way.
    /// </summary>
    private static DataGridTextColumn Column(string header, string path, double width, string? format = null, bool editable = false) => new()
    {
        Header = header, Width = width, IsReadOnly = !editable,
        Binding = new Binding(path) { Mode = editable ? BindingMode.TwoWay : BindingMode.OneWay, StringFormat = format },
    };

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Only vertical scrolling is automatic. Horizontal overflow is left to the content's fixed
    /// widths.
    /// </summary>
    private static UIElement Scroll(UIElement content) =>
        new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
}
