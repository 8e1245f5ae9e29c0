using MotoTaller.LanApi;

namespace MotoTaller.Cliente;

public sealed class OperatorAdminForm : Form {
    static readonly Color Navy = Color.FromArgb(19, 41, 63);
    static readonly Color Ink = Color.FromArgb(28, 46, 68);
    static readonly Color Accent = Color.FromArgb(232, 121, 40);
    static readonly Color Canvas = Color.FromArgb(244, 246, 250);
    static readonly Color Border = Color.FromArgb(217, 228, 238);
    readonly AuditStore store = new(null);
    readonly DataGridView operators = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly DataGridView devices = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly DataGridView events = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    readonly TextBox name = new() { Width = 215, PlaceholderText = "Nombre del empleado" };
    readonly ComboBox role = new() { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox deviceName = new() { Width = 190, PlaceholderText = "Nombre del celular o tablet" };

    public OperatorAdminForm() {
        Text = "Administración de usuarios y dispositivos (PC)";
        Width = 1040; Height = 720; StartPosition = FormStartPosition.CenterParent;
        // Index 2 makes RECEPTIONIST the default role for new users.
        role.Items.AddRange(new object[] { "ADMIN", "EMPLOYEE", "RECEPTIONIST", "MECHANIC" }); role.SelectedIndex = 2;
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var users = new TabPage("Empleados y roles");
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, Padding = new Padding(6) };
        var add = new Button { Text = "Crear usuario", AutoSize = true }; var toggle = new Button { Text = "Activar / desactivar seleccionado", AutoSize = true };
        var setPassword = new Button { Text = "Asignar contraseña", AutoSize = true };
        buttons.Controls.AddRange(new Control[] { name, role, add, toggle, setPassword });
        // The Fill grid is added before the Top panel so the panel's docking claims the top strip
        // first. With the opposite order, the panel would overlap the grid's first rows.
        users.Controls.Add(operators); users.Controls.Add(buttons);
        var devicesPage = new TabPage("Celulares y tabletas");
        var deviceButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, Padding = new Padding(6) };
        var pair = new Button { Text = "Mostrar QR para vincular celular", AutoSize = true };
        var revoke = new Button { Text = "Activar / revocar dispositivo", AutoSize = true };
        var refreshDevices = new Button { Text = "Actualizar conexiones", AutoSize = true };
        deviceButtons.Controls.AddRange(new Control[] { deviceName, pair, revoke, refreshDevices });
        devicesPage.Controls.Add(devices); devicesPage.Controls.Add(deviceButtons);
        var audit = new TabPage("Auditoría");
        var refresh = new Button { Text = "Actualizar movimientos", Dock = DockStyle.Top, Height = 42 };
        audit.Controls.Add(events); audit.Controls.Add(refresh);
        // Windows administration of per-user permission overrides.
        var permissionsStore = new OperatorPermissions();
        var permWhere = new TabPage("Permisos individuales");
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        // The action list comes from OperatorPermissions.Actions. An empty list would make
        // SelectedIndex = 0 throw while the form is being built.
        var action = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList }; action.Items.AddRange(OperatorPermissions.Actions.Cast<object>().ToArray()); action.SelectedIndex = 0;
        var decision = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList }; decision.Items.AddRange(new object[] { "Según rol", "Permitir", "Denegar" }); decision.SelectedIndex = 0;
        var save = new Button { Text = "Guardar permiso", AutoSize = true };
        var consult = new Button { Text = "Consultar usuario", AutoSize = true };
        var permButtons = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60, Padding = new Padding(8) }; permButtons.Controls.AddRange(new Control[] { action, decision, save, consult });
        permWhere.Controls.Add(grid); permWhere.Controls.Add(permButtons);
        tabs.TabPages.AddRange(new[] { users, devicesPage, permWhere, audit }); Controls.Add(tabs);
        consult.Click += (_, _) => Run(() => { var id = SelectedId(operators); grid.DataSource = permissionsStore.List(id).Select(x => new { Cuándo = x.Item1, Acción = x.Item2 }).ToList(); });
        // The decision index maps to an override: 0 ("Según rol") gives null, which falls back to
        // the role; 1 gives true; 2 gives false. The grid is reloaded from the store after saving,
        // so it shows the stored result.
        save.Click += (_, _) => Run(() => { var id = SelectedId(operators); bool? value = decision.SelectedIndex == 0 ? null : decision.SelectedIndex == 1; permissionsStore.Set(id, action.Text, value); grid.DataSource = permissionsStore.List(id).Select(x => new { Cuándo = x.Item1, Acción = x.Item2 }).ToList(); });
        // The audit entry is written only after AddOperator returns. If creation throws, nothing
        // is logged and the name is kept for retry.
        add.Click += (_, _) => Run(() => { var id = store.AddOperator(name.Text, role.Text); store.Log(null, null, "OPERATOR_CREATE", "operator", id, "Created on Windows", "SUCCESS"); name.Clear(); });
        // The current state comes from the store rather than the grid, so a stale grid cannot flip
        // the wrong way. If the operator no longer exists, First throws and Run reports it.
        toggle.Click += (_, _) => Run(() => { var id = SelectedId(operators); var current = store.ListOperators().First(x => x.Id == id); store.SetOperatorActive(id, !current.Active); });
        setPassword.Click += (_, _) => Run(() => SetPasswordDialog(SelectedId(operators)));
        pair.Click += (_, _) => Run(() => {
            // All three checks run before store.Pair, so no pairing code is issued when a QR code
            // could not be shown.
            var binding = NetworkSetup.Read() ?? throw new InvalidOperationException("Primero ve a Configuración > Configurar red de este equipo.");
            var cert = NetworkSetup.Certificate(binding.Thumbprint) ?? throw new InvalidOperationException("Certificado de la PC no encontrado.");
            // The code is not shown if the automatically detected LAN address has changed.
            if (!NetworkSetup.Candidates().Any(x => x.Item2 == binding.Ip)) throw new InvalidOperationException("La dirección de la PC cambió. Configura la red otra vez.");
            var id = SelectedId(operators);
            // The pairing is tied to the operator selected on the users tab, not to a row on the
            // devices tab.
            var (_, code) = store.Pair(id, deviceName.Text);
            // The QR code carries the configured address, port, one-time code and the public
            // fingerprint of the PC certificate.
            PairingQrDialog.Show(this, binding.Ip, 5188, code, NetworkSetup.PublicFingerprint(cert));
            // The field is cleared only after the dialog returns. If any step throws, the typed
            // name is kept.
            deviceName.Clear();
        });
        // This is the same toggle pattern as for operators. A device that has been revoked can be
        // switched back on.
        revoke.Click += (_, _) => Run(() => { var id = SelectedId(devices); var current = store.ListDevices().First(x => x.Id == id); store.SetDeviceActive(id, !current.Active); });
        refresh.Click += (_, _) => RefreshData(); refreshDevices.Click += (_, _) => RefreshData(); ApplyWorkshopTheme(tabs); RefreshData();
    }
    void ApplyWorkshopTheme(TabControl tabs) {
        BackColor = Canvas; ForeColor = Ink; Font = new Font("Segoe UI", 10); MinimumSize = new Size(860, 580); Text = "MotoTaller Cliente | Usuarios, dispositivos y auditoría";
        tabs.Font = new Font("Segoe UI", 10); tabs.Padding = new Point(16, 10); tabs.Appearance = TabAppearance.Normal;
        foreach (TabPage page in tabs.TabPages) { page.BackColor = Canvas; page.ForeColor = Ink; page.Padding = new Padding(14); }
        foreach (var grid in new[] { operators, devices, events }) StyleGrid(grid);
        // Grids created as constructor locals, such as the permissions grid, are found through the
        // tab pages. So this must run after all pages are added to the TabControl.
        foreach (var grid in tabs.TabPages.Cast<TabPage>().SelectMany(p => p.Controls.OfType<DataGridView>()).Except(new[] { operators, devices, events })) StyleGrid(grid);
        foreach (TabPage page in tabs.TabPages) {
            // This overrides the 55 and 60 heights set in the constructor, so every button strip
            // ends up 70 high.
            foreach (var panel in page.Controls.OfType<FlowLayoutPanel>()) { panel.BackColor = Color.White; panel.Padding = new Padding(10, 9, 10, 8); panel.Height = 70; panel.WrapContents = true; }
            foreach (var button in page.Controls.OfType<Button>()) StyleButton(button);
            // Buttons inside the strips are not direct page children. This second pass styles
            // them, while the first pass covers buttons docked straight on a page.
            foreach (var panel in page.Controls.OfType<FlowLayoutPanel>()) foreach (var button in panel.Controls.OfType<Button>()) StyleButton(button);
            foreach (var box in page.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<TextBox>())) { box.Font = new Font("Segoe UI", 10); box.BorderStyle = BorderStyle.FixedSingle; box.Height = 35; }
            foreach (var box in page.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<ComboBox>())) { box.Font = new Font("Segoe UI", 10); box.Height = 35; }
        }
    }
    static void StyleButton(Button button) { button.BackColor = Accent; button.ForeColor = Color.White; button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.Cursor = Cursors.Hand; button.Padding = new Padding(10, 5, 10, 5); button.MinimumSize = new Size(0, 36); button.Font = new Font("Segoe UI Semibold", 9.5f); button.Margin = new Padding(4); }
    static void StyleGrid(DataGridView grid) { grid.BackgroundColor = Color.White; grid.BorderStyle = BorderStyle.None; grid.GridColor = Border; grid.EnableHeadersVisualStyles = false; grid.ColumnHeadersDefaultCellStyle.BackColor = Navy; grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White; grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 10); grid.ColumnHeadersHeight = 45; grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing; grid.DefaultCellStyle.BackColor = Color.White; grid.DefaultCellStyle.ForeColor = Ink; grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(228, 237, 246); grid.DefaultCellStyle.SelectionForeColor = Ink; grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 250, 253); grid.RowTemplate.Height = 40; grid.RowHeadersVisible = false; grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; grid.MultiSelect = false; grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; }
    void SetPasswordDialog(string operatorId) {
        using var form = new Form { Text = "Asignar contraseña al usuario", Width = 450, Height = 230, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
        var label = new Label { Text = "Contraseña nueva (mínimo 10 caracteres):", Left = 18, Top = 16, Width = 390 };
        var first = new TextBox { Left = 18, Top = 45, Width = 390, UseSystemPasswordChar = true };
        var second = new TextBox { Left = 18, Top = 88, Width = 390, UseSystemPasswordChar = true };
        var ok = new Button { Text = "Guardar", Left = 285, Top = 130, Width = 120, DialogResult = DialogResult.OK };
        form.Controls.AddRange(new Control[] { label, first, second, ok }); form.AcceptButton = ok;
        // Closing the dialog any other way than Guardar leaves the password unchanged.
        if (form.ShowDialog(this) != DialogResult.OK) return;
        // A mismatch is only detected after the dialog closes. The throw turns it into a warning
        // through Run, and nothing is saved.
        if (first.Text != second.Text) throw new ArgumentException("Las contraseñas no coinciden.");
        store.SetPassword(operatorId, first.Text); MessageBox.Show(this, "Contraseña de usuario guardada.", "Usuarios");
    }
    /// <summary>
    /// This reads the first cell of the current row as the id. It relies on RefreshData putting Id
    /// as the first column of the operator and device grids. It throws when no row is selected or
    /// the cell is not a string.
    /// </summary>
    static string SelectedId(DataGridView grid) => grid.CurrentRow?.Cells[0].Value as string ?? throw new ArgumentException("Selecciona un registro.");
    /// <summary>
    /// Every button handler goes through here, so an exception's message is what the user sees,
    /// shown as a warning box. The grids are refreshed only when the action finishes without
    /// throwing.
    /// </summary>
    void Run(Action action) { try { action(); RefreshData(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Administración", MessageBoxButtons.OK, MessageBoxIcon.Warning); } }
    /// <summary>
    /// Id must stay the first property in both projections, because SelectedId reads Cells[0]. The
    /// audit tab shows at most 200 entries.
    /// </summary>
    void RefreshData() { operators.DataSource = store.ListOperators().Select(x => new { Id = x.Id, Nombre = x.DisplayName, Rol = x.Role, Activo = x.Active }).ToList(); devices.DataSource = store.ListDevices().Select(x => new { Id = x.Id, Dispositivo = x.DeviceName, Usuario = x.OperatorId, Activo = x.Active, Conexión = x.Online ? "En línea" : "Sin conexión", Sistema = x.Platform }).ToList(); events.DataSource = store.ListAudit(200).Select(x => new { Hora = x.Item1, Quién = x.Item2, Acción = x.Item3, Tipo = x.Item4, Objetivo = x.Item5 }).ToList(); }
}
