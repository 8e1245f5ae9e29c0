/*
 * Builds a four-tab administration window for operators, paired phones and tablets, per-operator
 * permission overrides and the audit log, all read and written through one AuditStore and one
 * OperatorPermissions instance. Most buttons run through Run, which shows any exception as a
 * warning and otherwise rebinds the operator, device and audit grids from the store. Handlers that
 * change data call AdminGate.Authorize first and return quietly when it is refused. Pairing and
 * token rotation read the saved network settings and the PC certificate, then pass the address,
 * port, token and certificate fingerprint to the QR dialog. Theming runs once, after every control
 * has been created, because it walks the finished tab pages.
 */
using System;
using System.Windows.Forms;
using MotoTaller.LanApi;
using System.Linq;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
namespace MotoTaller.Cliente;
public sealed class OperatorAdminForm : Form {
    /// <summary>
    /// The same store instance serves every grid refresh and every button handler in this form.
    /// </summary>
    readonly AuditStore store = new(null);
    readonly DataGridView operators = new() { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
    readonly DataGridView devices = new() { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, SelectionMode=DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
    readonly DataGridView events = new() { Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
    readonly TextBox name = new() { Width=190, PlaceholderText="Nombre de usuario" }; readonly TextBox newPassword=new(){ Width=175, PlaceholderText="Contraseña", UseSystemPasswordChar=true}; readonly TextBox confirmPassword=new(){ Width=175, PlaceholderText="Confirmar contraseña", UseSystemPasswordChar=true}; readonly ComboBox role = new() { Width=150, DropDownStyle=ComboBoxStyle.DropDownList }; readonly TextBox deviceName = new() { Width=190, PlaceholderText="Nombre del celular o tablet"};
    static readonly Color Navy=Color.FromArgb(19,41,63), Ink=Color.FromArgb(28,46,68), Accent=Color.FromArgb(232,121,40), Canvas=Color.FromArgb(244,246,250), Border=Color.FromArgb(217,228,238);
    public OperatorAdminForm() {
        // Index 2 preselects RECEPTIONIST for new users. The same four role strings are repeated
        // for changeRole, and both lists must match what the store accepts.
        Text="Administración de usuarios y dispositivos (PC)"; Width=1040; Height=720; StartPosition=FormStartPosition.CenterParent; role.Items.AddRange(["ADMIN","EMPLOYEE","RECEPTIONIST","MECHANIC"]); role.SelectedIndex=2;
        var tabs=new TabControl{Dock=DockStyle.Fill};

        var users=new TabPage("Empleados y roles");
        // ApplyWorkshopTheme later sets every top FlowLayoutPanel to a height of 128, so this
        // height and the one given to actions do not last.
        var ops=new FlowLayoutPanel{Dock=DockStyle.Top,Height=105,Padding=new Padding(6)};
        var create=new Button{Text="Crear usuario",AutoSize=true}; var toggle=new Button{Text="Activar / desactivar seleccionado",AutoSize=true}; var setPassword=new Button{Text="Asignar contraseña",AutoSize=true};
        ops.Controls.AddRange([name,role,newPassword,confirmPassword,create,toggle,setPassword]);
        users.Controls.Add(operators); users.Controls.Add(ops);

        var devicePage=new TabPage("Celulares y tabletas");
        var actions=new FlowLayoutPanel{Dock=DockStyle.Top,Height=55,Padding=new Padding(6)};
        var pair=new Button{Text="Mostrar QR para vincular celular",AutoSize=true}; var revoke=new Button{Text="Activar / revocar dispositivo",AutoSize=true}; var refreshDevices=new Button{Text="Actualizar conexiones",AutoSize=true}; var networkSetup=new Button{Text="Configurar red de este equipo",AutoSize=true}; var rotate=new Button{Text="Generar nuevo QR para dispositivo seleccionado",AutoSize=true};
        actions.Controls.AddRange([deviceName,pair,revoke,refreshDevices,networkSetup,rotate]);
        actions.Height=105;
        networkSetup.Click+=(_,_)=>Run(()=>{ if(!AdminGate.Authorize(this))return; using var form=new NetworkSetupForm(); form.ShowDialog(this);});
        devicePage.Controls.Add(devices); devicePage.Controls.Add(actions);

        var auditPage=new TabPage("Auditoría");
        var refreshAudit=new Button{Text="Actualizar movimientos",Dock=DockStyle.Top,Height=42}; auditPage.Controls.Add(events); auditPage.Controls.Add(refreshAudit);

        var permissionsStore = new MotoTaller.LanApi.OperatorPermissions();
        var permissionsPage=new TabPage("Permisos individuales");
        var permissionsGrid = new DataGridView{Dock=DockStyle.Fill, ReadOnly=true, AllowUserToAddRows=false, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill};
        var permissionUser = new ComboBox{Width=220, DropDownStyle=ComboBoxStyle.DropDownList};
        var permissionAction = new ComboBox{Width=220, DropDownStyle=ComboBoxStyle.DropDownList};
        // OperatorPermissions.Actions must hold at least one entry, because selecting index 0 in
        // an empty ComboBox throws.
        permissionAction.Items.AddRange(MotoTaller.LanApi.OperatorPermissions.Actions.Cast<object>().ToArray()); permissionAction.SelectedIndex=0;
        var permissionDecision = new ComboBox{Width=150, DropDownStyle=ComboBoxStyle.DropDownList};
        // The item order matters: savePermission maps index 0 to null, index 1 to true and index 2
        // to false.
        permissionDecision.Items.AddRange(["Según rol","Permitir","Denegar"]); permissionDecision.SelectedIndex=0;
        var savePermission=new Button{Text="Guardar permiso",AutoSize=true}; var refreshPermissions=new Button{Text="Consultar permisos",AutoSize=true};
        var changeRole = new ComboBox{Width=170, DropDownStyle=ComboBoxStyle.DropDownList}; changeRole.Items.AddRange(["ADMIN","EMPLOYEE","RECEPTIONIST","MECHANIC"]);
        var saveRole=new Button{Text="Cambiar rol del usuario",AutoSize=true}; var resetAll=new Button{Text="Restablecer permisos de todos",AutoSize=true};
        var permissionControls=new FlowLayoutPanel{Dock=DockStyle.Top,Height=112,Padding=new Padding(8),WrapContents=true}; permissionControls.Controls.AddRange([permissionUser,changeRole,saveRole,permissionAction,permissionDecision,savePermission,refreshPermissions,resetAll]);
        permissionsPage.Controls.Add(permissionsGrid); permissionsPage.Controls.Add(permissionControls);
        tabs.TabPages.AddRange([users,devicePage,permissionsPage,auditPage]); Controls.Add(tabs);
        // The current selection is saved before the DataSource is replaced, so the same operator
        // stays chosen after a rename or role change. The local named operators is the operator
        // list, not the grid field.
        void RefreshPermissionSelector() {
            var selected = permissionUser.SelectedValue as string;
            var operators = store.ListOperators();
            permissionUser.DisplayMember = nameof(PermissionUserEntry.NameDisplay);
            permissionUser.ValueMember = nameof(PermissionUserEntry.Id);
            permissionUser.DataSource = operators.Select(x => new PermissionUserEntry(x.Id,x.Name,x.Role,x.Active)).ToList();
            // If the saved id is no longer in the list, the ComboBox keeps whatever the rebinding
            // chose.
            if(selected!=null)permissionUser.SelectedValue=selected;
            RefreshPermissions();
        }
        void RefreshPermissions() {
            // The list is reread from the store rather than taken from the bound entry, so the
            // role shown is the stored one.
            var id=permissionUser.SelectedValue as string; var current=store.ListOperators().FirstOrDefault(x=>x.Id==id);
            // When no operator matches, the grid is cleared and changeRole is left as it was.
            if(string.IsNullOrEmpty(current.Id)){permissionsGrid.DataSource=null;return;}
            changeRole.SelectedItem=current.Role;
            // The column names Accion and Decision come from these property names, and the
            // SelectionChanged handler reads cells by those exact names.
            permissionsGrid.DataSource=permissionsStore.List(current.Id).Select(x=>new{Accion=x.Action,Decision=x.Override}).ToList();
        }
        permissionUser.SelectedIndexChanged+=(_,__)=>RefreshPermissions();
        // Clicking a permission row copies its action and decision into the editors, so Guardar
        // permiso then edits that row. SelectedItem changes only when the cell text equals one of
        // the combo's items.
        permissionsGrid.SelectionChanged+=(_,__)=>{ if(permissionsGrid.CurrentRow?.DataBoundItem==null)return;
            var action=permissionsGrid.CurrentRow.Cells["Accion"].Value?.ToString(); var decision=permissionsGrid.CurrentRow.Cells["Decision"].Value?.ToString();
            if(action!=null)permissionAction.SelectedItem=action;
            if(decision!=null)permissionDecision.SelectedItem=decision; };
        refreshPermissions.Click+=(_,__)=>Run(RefreshPermissions);
        savePermission.Click+=(_,__)=>Run(()=>{ if(!AdminGate.Authorize(this))return;
            var operatorId=(permissionUser.SelectedValue as string) ?? throw new ArgumentException("Selecciona un usuario.");
            // Worked example: "Según rol" (index 0) gives null, "Permitir" (index 1) gives true
            // and "Denegar" (index 2) gives false.
            bool? decision=permissionDecision.SelectedIndex==0?null:permissionDecision.SelectedIndex==1;
            // The action is taken from the combo's Text, which is the chosen item from
            // OperatorPermissions.Actions.
            permissionsStore.Set(operatorId, permissionAction.Text, decision); RefreshPermissions(); });
        saveRole.Click+=(_,__)=>Run(()=>{ if(!AdminGate.Authorize(this))return;
            var operatorId=(permissionUser.SelectedValue as string) ?? throw new ArgumentException("Selecciona un usuario.");
            // First throws when the operator has vanished since the selector was filled, and Run
            // then shows the message.
            var current=store.ListOperators().First(x=>x.Id==operatorId);
            var selectedRole=changeRole.SelectedItem?.ToString()??"";
            // Choosing the current role again returns before the confirmation prompt, and nothing
            // is written.
            if(selectedRole==current.Role)return;
            if(MessageBox.Show(this,$"¿Cambiar el rol de {current.Name} de {current.Role} a {selectedRole}?","Confirmar cambio de rol",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
            store.SetOperatorRole(operatorId,selectedRole);
            // The selector is rebuilt, not just the grid, because NameDisplay shows the role.
            RefreshPermissionSelector(); });
        resetAll.Click+=(_,__)=>Run(()=>{ if(!AdminGate.Authorize(this))return;
            var confirm=MessageBox.Show(this,"Se eliminarán TODAS las excepciones individuales de permisos y cada usuario volverá a los permisos de su rol actual. No cambia usuarios, roles, contraseñas ni dispositivos. ¿Continuar?","Restablecer permisos",MessageBoxButtons.YesNo,MessageBoxIcon.Warning);
            if(confirm!=DialogResult.Yes)return;
            // The returned count is shown to the user as the number of overrides removed.
            var removed=permissionsStore.ResetAllToRoleDefaults();
            RefreshPermissions();
            MessageBox.Show(this,$"Permisos restablecidos. Excepciones eliminadas: {removed}.","Permisos"); });
        create.Click+=(_,_)=>Run(()=>{ if(!AdminGate.Authorize(this))return;
            var password=newPassword.Text;
            // All checks come after authorization and before any write. A password of 9 characters
            // is rejected, while 10 characters passes if the confirmation matches.
            if(string.IsNullOrWhiteSpace(name.Text))throw new ArgumentException("Escribe el nombre del usuario.");
            if(password.Length<10)throw new ArgumentException("La contraseña debe tener al menos 10 caracteres.");
            if(password!=confirmPassword.Text)throw new ArgumentException("Las contraseñas no coinciden.");
            // The name is trimmed before it is stored, and role.Text is the selected DropDownList
            // item.
            var id=store.AddOperator(name.Text.Trim(),role.Text);
            store.SetPassword(id,password);
            store.Log(null,null,"OPERATOR_CREATE","operator",id,"Created on Windows","SUCCESS");
            // The inputs are cleared only on success. An exception jumps to Run's catch and leaves
            // the typed values for correction.
            name.Clear();newPassword.Clear();confirmPassword.Clear();RefreshPermissionSelector();
            MessageBox.Show(this,"Usuario y contraseña guardados correctamente.","Usuarios");
        });
        // Active is flipped from a fresh read of the store, not from the grid cell, so a stale
        // grid cannot set the wrong state.
        toggle.Click+=(_,_)=>Run(()=>{ if(!AdminGate.Authorize(this))return; var id=SelectedId(operators); var op=store.ListOperators().First(x=>x.Id==id); store.SetOperatorActive(id,!op.Active); RefreshPermissionSelector(); });
        setPassword.Click+=(_,_)=>Run(()=>{ if(!AdminGate.Authorize(this))return; SetPasswordDialog(SelectedId(operators)); });
        // Pairing needs saved network settings, the certificate with the saved thumbprint, and the
        // saved IP still present among the current candidates. Only the IP is compared here. The
        // token from Pair goes into the QR together with the port and the certificate fingerprint,
        // and the device name is cleared afterwards.
        pair.Click+=(_,_)=>Run(()=>{if(!AdminGate.Authorize(this))return; var settings=NetworkSetup.Read()??throw new InvalidOperationException("Primero ve a Celulares y tabletas > Configurar red de este equipo."); var cert=NetworkSetup.Certificate(settings.Thumbprint)??throw new InvalidOperationException("Certificado de la PC no encontrado."); if(!NetworkSetup.Candidates().Any(x=>x.Ip==settings.Ip))throw new InvalidOperationException("La dirección de la PC cambió. Configura la red otra vez."); var pairing=store.Pair(SelectedId(operators),deviceName.Text); PairingQrDialog.Show(this,settings.Ip,NetworkSetup.Port,pairing.Token,NetworkSetup.PublicFingerprint(cert)); deviceName.Clear();});
        // The selected device's Active flag is flipped from the stored value, the same way
        // operators are toggled.
        revoke.Click+=(_,_)=>Run(()=>{ if(!AdminGate.Authorize(this))return; var id=SelectedId(devices); var device=store.ListDevices().First(x=>x.Id==id); store.SetDeviceActive(id,!device.Active); });
        // The user confirms before the settings are read, and the token is rotated before the QR
        // is shown. Unlike pairing, the saved IP is not checked against the current candidates
        // here.
        rotate.Click+=(_,_)=>Run(()=>{if(!AdminGate.Authorize(this))return; var id=SelectedId(devices); if(MessageBox.Show(this,"Se generará un nuevo QR y el código anterior dejará de funcionar. ¿Continuar?","Renovar vinculación",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return; var settings=NetworkSetup.Read()??throw new InvalidOperationException("Configura primero la red de este equipo."); var cert=NetworkSetup.Certificate(settings.Thumbprint)??throw new InvalidOperationException("Certificado de PC no encontrado."); var token=store.RotateDeviceToken(id); PairingQrDialog.Show(this,settings.Ip,NetworkSetup.Port,token,NetworkSetup.PublicFingerprint(cert));});
        // These buttons call RefreshData directly rather than through Run, so a store failure here
        // is not caught by Run's warning.
        refreshAudit.Click+=(_,_)=>RefreshData(); refreshDevices.Click+=(_,_)=>RefreshData();
        // Theming must follow the construction of all tab pages, because it styles only the
        // controls that already exist.
        ApplyWorkshopTheme(tabs);
        RefreshData();
        // An exception from the store during these first loads escapes the constructor to the code
        // that creates the form.
        RefreshPermissionSelector();
    }
    void ApplyWorkshopTheme(TabControl tabs) {
        // This replaces the window title that the constructor set earlier.
        BackColor=Canvas; ForeColor=Ink; Font=new Font("Segoe UI",10); MinimumSize=new Size(860,580); Text="MotoTaller Cliente | Usuarios, dispositivos y auditoría";
        tabs.Font=new Font("Segoe UI",10,FontStyle.Regular); tabs.Padding=new Point(16,10); tabs.Appearance=TabAppearance.Normal;
        foreach(TabPage page in tabs.TabPages) {page.BackColor=Canvas;page.ForeColor=Ink;page.Padding=new Padding(14);}
        foreach(var grid in new[]{operators,devices,events}) StyleGrid(grid);
        // Styles the grids created as locals, such as the permissions grid, and skips the three
        // field grids styled just above.
        foreach(var grid in tabs.TabPages.Cast<TabPage>().SelectMany(p=>p.Controls.OfType<DataGridView>()).Except([operators,devices,events])) StyleGrid(grid);
        foreach(TabPage page in tabs.TabPages) {
            foreach(FlowLayoutPanel panel in page.Controls.OfType<FlowLayoutPanel>()) {panel.BackColor=Color.White;panel.Padding=new Padding(10,9,10,8);panel.Height=128; panel.WrapContents=true;}
            // Only buttons placed directly on a page, like refreshAudit, or directly inside a
            // FlowLayoutPanel are styled. Anything nested deeper keeps the default look.
            foreach(Button button in page.Controls.OfType<Button>()) StyleButton(button);
            foreach(FlowLayoutPanel panel in page.Controls.OfType<FlowLayoutPanel>()) foreach(Button button in panel.Controls.OfType<Button>()) StyleButton(button);
            foreach(TextBox text in page.Controls.OfType<FlowLayoutPanel>().SelectMany(p=>p.Controls.OfType<TextBox>())) {text.Font=new Font("Segoe UI",10);text.BorderStyle=BorderStyle.FixedSingle;text.Height=35;}
            foreach(ComboBox combo in page.Controls.OfType<FlowLayoutPanel>().SelectMany(p=>p.Controls.OfType<ComboBox>())) {combo.Font=new Font("Segoe UI",10);combo.Height=35;}
        }
    }
    static void StyleButton(Button button) {button.BackColor=Accent;button.ForeColor=Color.White;button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderSize=0;button.Cursor=Cursors.Hand;button.Padding=new Padding(10,5,10,5);button.MinimumSize=new Size(0,36);button.Font=new Font("Segoe UI Semibold",9.5f);button.Margin=new Padding(4);}
    /// <summary>
    /// Every styled grid gets full-row selection without multi-select, including the audit grid, so
    /// CurrentRow always names a single record.
    /// </summary>
    static void StyleGrid(DataGridView grid) {grid.BackgroundColor=Color.White;grid.BorderStyle=BorderStyle.None;grid.GridColor=Border;grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Navy;grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;grid.ColumnHeadersDefaultCellStyle.Font=new Font("Segoe UI Semibold",10);grid.ColumnHeadersHeight=45;grid.ColumnHeadersHeightSizeMode=DataGridViewColumnHeadersHeightSizeMode.DisableResizing;grid.DefaultCellStyle.BackColor=Color.White;grid.DefaultCellStyle.ForeColor=Ink;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(228,237,246);grid.DefaultCellStyle.SelectionForeColor=Ink;grid.AlternatingRowsDefaultCellStyle.BackColor=Color.FromArgb(247,250,253);grid.RowTemplate.Height=40;grid.RowHeadersVisible=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.MultiSelect=false;grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;}
    /// <summary>
    /// The dialog is modal and returns without saving unless Guardar closes it with OK, which Enter
    /// also does through AcceptButton. Here only a mismatch between the two fields is checked, and
    /// the thrown ArgumentException reaches the caller's Run.
    /// </summary>
    void SetPasswordDialog(string operatorId) {
        using var form = new Form { Text="Asignar contraseña al usuario", Width=450, Height=230, StartPosition=FormStartPosition.CenterParent, FormBorderStyle=FormBorderStyle.FixedDialog, MaximizeBox=false };
        var label = new Label{Text="Contraseña nueva (mínimo 10 caracteres):", Left=18, Top=16, Width=390};
        var password = new TextBox{Left=18, Top=45, Width=390, UseSystemPasswordChar=true}; var confirm = new TextBox{Left=18, Top=88, Width=390, UseSystemPasswordChar=true};
        var save = new Button{Text="Guardar", Left=285, Top=130, Width=120, DialogResult=DialogResult.OK};
        form.Controls.AddRange([label,password,confirm,save]); form.AcceptButton=save;
        if(form.ShowDialog(this)!=DialogResult.OK)return;
        if(password.Text!=confirm.Text)throw new ArgumentException("Las contraseñas no coinciden."); store.SetPassword(operatorId,password.Text); MessageBox.Show(this,"Contraseña de usuario guardada.","Usuarios");
    }
    /// <summary>
    /// The Id is read from the first cell, so each grid used here must keep Id as the first
    /// property of its projection in RefreshData. With no current row, the ArgumentException
    /// becomes Run's warning.
    /// </summary>
    static string SelectedId(DataGridView grid) => (grid.CurrentRow?.Cells[0].Value as string) ?? throw new ArgumentException("Selecciona un registro.");
    /// <summary>
    /// The grids are refreshed after an authorization refusal, because that path returns normally.
    /// After an exception they are not refreshed.
    /// </summary>
    void Run(Action action){try{action();RefreshData();}catch(Exception exception){MessageBox.Show(this,exception.Message,"Administración",MessageBoxButtons.OK,MessageBoxIcon.Warning);}}
    /// <summary>
    /// Each grid is rebound to a new list, and the anonymous property names become the column
    /// headers. The audit grid asks the store for 200 entries.
    /// </summary>
    void RefreshData(){
        operators.DataSource=store.ListOperators().Select(x=>new{Id=x.Id,Nombre=x.Name,Rol=x.Role,Estado=x.Active}).ToList();
        devices.DataSource=store.ListDevices().Select(x=>new{Id=x.Id,Dispositivo=x.Device,Usuario=x.Operator,Activo=x.Active,Conexión=x.Online?"En línea":"Sin conexión",ÚltimaActividad=x.Status}).ToList();
        events.DataSource=store.ListAudit(200).Select(x=>new{Fecha=x.Date,Usuario=x.Operator,Dispositivo=x.Device,Evento=x.Action,Resultado=x.Result}).ToList();
    }    sealed record PermissionUserEntry(string Id, string Name, string Role, bool Active) {
        /// <summary>
        /// Worked example: Name "Recepción 1" with role RECEPTIONIST shows as "Recepción 1
        /// (RECEPTIONIST)", and an inactive operator gets " - inactivo" appended.
        /// </summary>
        public string NameDisplay=>Name+" ("+Role+")"+(Active?"":" - inactivo");
    }
}
