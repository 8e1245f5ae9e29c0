/*
 * Packs the workshop data folder into a zip, encrypts it with AES-GCM using a key that PBKDF2
 * derives from a password, and writes the result as header, salt, nonce, tag and ciphertext. The
 * data folder holds the main SQLite database, an optional audit database and three optional
 * settings files. Restoring takes two steps: QueueRestore only copies a chosen backup to a fixed
 * pending path. TryApplyPending, run later, decrypts that file, checks every entry and database,
 * copies the current data into a rollback folder and then overwrites the live files. SQLite copies
 * are checked through Verify in Create, Extract and TryApplyPending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;
namespace MotoTaller.Cliente;
public static class WorkshopBackups
{
    /// <summary>
    /// The header bytes start every backup file and are also passed to AES-GCM as associated data,
    /// so changing them in a file makes decryption fail.
    /// </summary>
    private static readonly byte[] Header = System.Text.Encoding.ASCII.GetBytes("MTBACKUP2");
    /// <summary>
    /// PBKDF2-SHA256 iteration count; Create and Extract must use the same value or existing
    /// backups can no longer be decrypted.
    /// </summary>
    private const int Iterations = 310000;
    /// <summary>
    /// Limit on the plaintext zip size; an encrypted file adds 69 bytes (9 header, 32 salt, 12
    /// nonce, 16 tag), and Extract accepts inputs up to this limit plus 200.
    /// </summary>
    private const int MaxBytes = 250000000;
    public static string DataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente");
    /// <summary>
    /// The one queued backup shared by QueueRestore and TryApplyPending; queuing again overwrites
    /// it, and it is removed only after a successful restore.
    /// </summary>
    public static string Pending => Path.Combine(DataFolder, "pending-restore.mtbackup");
    /// <summary>
    /// Returns null if the dialog is closed without Continuar, and throws ArgumentException when
    /// the text is outside 12 to 256 characters or, in confirm mode, differs from the second box.
    /// </summary>
    private static string? Password(IWin32Window? owner, bool confirm)
    {
        using var form = new Form { Text = confirm ? "Crear contraseña de respaldo" : "Contraseña del respaldo", Width = 480, Height = confirm ? 255 : 205, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var label = new Label { Text = confirm ? "Contraseña para cifrar el respaldo (12 caracteres mínimo):" : "Contraseña con la que se creó el respaldo:", Left = 15, Top = 12, Width = 440 };
        var password = new TextBox { Left = 15, Top = 45, Width = 432, UseSystemPasswordChar = true };
        // Created in both modes but only added to the form when confirm is true; otherwise its
        // text is never compared.
        var confirmation = new TextBox { Left = 15, Top = 94, Width = 432, UseSystemPasswordChar = true };
        var ok = new Button { Text = "Continuar", Left = 310, Top = confirm ? 145 : 100, Width = 135, DialogResult = DialogResult.OK };
        form.Controls.AddRange([label, password]);
        if (confirm) form.Controls.Add(confirmation);
        form.Controls.Add(ok);
        form.AcceptButton = ok;
        if (form.ShowDialog(owner) != DialogResult.OK) return null;
        // && binds tighter than ||, so the mismatch test applies only in confirm mode; a
        // 12-character password with a different second entry fails only when creating a backup.
        if (password.Text.Length < 12 || password.Text.Length > 256 || confirm && password.Text != confirmation.Text) throw new ArgumentException("La contraseña debe tener entre 12 y 256 caracteres y coincidir en ambas casillas.");
        return password.Text;
    }
    /// <summary>
    /// Uses the SQLite online backup API rather than a file copy, so a consistent image is taken
    /// even while the source is open, then runs the integrity check on the copy.
    /// </summary>
    private static void Snapshot(string source, string destination)
    {
        // Pooling is off so disposing the connections closes the files, which lets the temp
        // folders holding the copies be deleted afterwards.
        var readOnly = new SqliteConnectionStringBuilder { DataSource = source, ForeignKeys = true, Mode = SqliteOpenMode.ReadOnly, DefaultTimeout = 20, Pooling = false };
        using var input = new SqliteConnection(readOnly.ToString());
        var writable = new SqliteConnectionStringBuilder { DataSource = destination, ForeignKeys = true, DefaultTimeout = 20, Pooling = false };
        using var output = new SqliteConnection(writable.ToString());
        input.Open(); output.Open();
        input.BackupDatabase(output);
        Verify(destination);
    }
    private static void Verify(string path)
    {
        var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var c = new SqliteConnection(b.ToString()); c.Open();
        using var command = c.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        if (command.ExecuteScalar()?.ToString() != "ok") throw new InvalidDataException("La copia SQLite no superó la verificación de integridad.");
    }
    /// <summary>
    /// Files are staged in a GUID-named temp folder, then zipped to a second temp file; the finally
    /// blocks remove both whether encryption succeeds or throws.
    /// </summary>
    public static void Create(string destination, string password, string sourceFolder)
    {
        // Only the minimum length is checked here; the 256-character upper bound is enforced by
        // the dialog.
        if (password.Length < 12) throw new ArgumentException("Contraseña insuficiente.");
        if (!File.Exists(Path.Combine(sourceFolder, "taller.sqlite"))) throw new FileNotFoundException("No existe la base del taller.");
        var temp = Path.Combine(Path.GetTempPath(), "mt-backup-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(temp);
        try
        {
            Snapshot(Path.Combine(sourceFolder, "taller.sqlite"), Path.Combine(temp, "taller.sqlite"));
            var audit = Path.Combine(sourceFolder, "lan-audit.sqlite");
            if (File.Exists(audit)) Snapshot(audit, Path.Combine(temp, "lan-audit.sqlite"));
            // Optional files are copied only when present; a missing one is simply left out of the
            // archive.
            foreach (var name in new[] { "printer-settings.json", "workshop-logo.png", "admin-credentials.json" })
                if (File.Exists(Path.Combine(sourceFolder, name))) File.Copy(Path.Combine(sourceFolder, name), Path.Combine(temp, name));
            var zipPath = Path.Combine(Path.GetTempPath(), "mt-pack-" + Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // The using block closes the zip before it is read back, so the archive is
                // complete when ReadAllBytes runs.
                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    foreach (var name in new[] { "taller.sqlite", "lan-audit.sqlite", "printer-settings.json", "workshop-logo.png", "admin-credentials.json" })
                    { var p = Path.Combine(temp, name); if (File.Exists(p)) zip.CreateEntryFromFile(p, name, CompressionLevel.Optimal); }
                var plain = File.ReadAllBytes(zipPath);
                if (plain.Length > MaxBytes) throw new InvalidDataException("Respaldo demasiado grande para el formato cifrado.");
                // A fresh 32-byte salt and 12-byte nonce per backup mean two backups made with the
                // same password do not share a key and nonce pair.
                var salt = RandomNumberGenerator.GetBytes(32); var nonce = RandomNumberGenerator.GetBytes(12);
                var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
                var cipher = new byte[plain.Length]; var tag = new byte[16];
                // The ciphertext has the same length as the plaintext, with a separate 16-byte
                // tag; Header is authenticated as associated data.
                using (var gcm = new AesGcm(key, 16)) gcm.Encrypt(nonce, plain, cipher, tag, Header);
                // CreateNew throws if the destination already exists, so an existing backup is
                // never overwritten; the save dialog does not prompt, which leaves that error to
                // surface here.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                output.Write(Header); output.Write(salt); output.Write(nonce); output.Write(tag); output.Write(cipher);
                CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain);
            }
            finally { if (File.Exists(zipPath)) File.Delete(zipPath); }
        }
        finally { Directory.Delete(temp, true); }
    }
    /// <summary>
    /// Returns the path of a new temp folder holding the decrypted files; the caller owns that
    /// folder and must delete it. If a failure occurs after the folder is created, it is deleted
    /// here before rethrowing.
    /// </summary>
    private static string Extract(string encrypted, string password)
    {
        var input = File.ReadAllBytes(encrypted);
        // Rejects files that are 69 bytes or shorter, leaving no room for header, salt, nonce, tag
        // and at least one ciphertext byte; files over the size limit; and files not starting with
        // the header.
        if (input.Length <= Header.Length + 60 || input.Length > MaxBytes + 200 || !input.AsSpan(0, Header.Length).SequenceEqual(Header)) throw new InvalidDataException("Archivo de respaldo incompatible.");
        // Offsets follow the layout Create writes: salt at 9, nonce at 41, tag at 53, and
        // ciphertext from 69 to the end.
        var salt = input.AsSpan(Header.Length, 32).ToArray(); var nonce = input.AsSpan(Header.Length + 32, 12).ToArray();
        var tag = input.AsSpan(Header.Length + 44, 16).ToArray(); var cipher = input.AsSpan(Header.Length + 60).ToArray(); var plain = new byte[cipher.Length];
        var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        // A wrong password and a modified file both make the tag check fail; GCM cannot tell them
        // apart, so both get the same ArgumentException.
        try { using var gcm = new AesGcm(key, 16); gcm.Decrypt(nonce, cipher, tag, plain, Header); }
        catch (CryptographicException) { throw new ArgumentException("Contraseña incorrecta o respaldo alterado."); }
        finally { CryptographicOperations.ZeroMemory(key); }
        var folder = Path.Combine(Path.GetTempPath(), "mt-restore-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder);
        try
        {
            using var mem = new MemoryStream(plain); using var zip = new ZipArchive(mem, ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                // Entry names must exactly match one of the five known file names, so a name with
                // a directory part, or any other file, aborts the whole extraction.
                if (!new[] { "taller.sqlite", "lan-audit.sqlite", "printer-settings.json", "workshop-logo.png", "admin-credentials.json" }.Contains(entry.FullName))
                    throw new InvalidDataException("El respaldo contiene archivos no admitidos.");
                // Overwrite is on, so if two entries share a name, the later one replaces the
                // earlier.
                entry.ExtractToFile(Path.Combine(folder, entry.FullName), true);
            }
            // The main database is mandatory, while the audit database is optional but verified
            // when present.
            if (!File.Exists(Path.Combine(folder, "taller.sqlite"))) throw new InvalidDataException("Falta la base del taller.");
            Verify(Path.Combine(folder, "taller.sqlite"));
            if (File.Exists(Path.Combine(folder, "lan-audit.sqlite"))) Verify(Path.Combine(folder, "lan-audit.sqlite"));
            return folder;
        }
        catch { Directory.Delete(folder, true); throw; }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>
    /// Authorizes the admin, asks for a new password with confirmation and a destination, then
    /// calls Create. Every exception, including a rejected password, ends as a warning message box
    /// instead of propagating.
    /// </summary>
    public static void BackupInteractive(IWin32Window? owner)
    {
        try
        {
            if (!AdminGate.Authorize(owner)) return;
            var pass = Password(owner, true); if (pass is null) return;
            using var destination = new SaveFileDialog { Title = "Guardar respaldo cifrado del taller", Filter = "Respaldo MotoTaller (*.mtbackup)|*.mtbackup", DefaultExt = "mtbackup", AddExtension = true, OverwritePrompt = false, FileName = "MotoTaller-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".mtbackup" };
            if (destination.ShowDialog(owner) != DialogResult.OK) return;
            Create(destination.FileName, pass, DataFolder);
            MessageBox.Show(owner, "Respaldo cifrado creado y bases SQLite verificadas. Guarda la contraseña en un lugar seguro.", "Respaldo completado", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Error de respaldo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Only stages the restore: the chosen file is copied to Pending without being decrypted, so
    /// the password is requested and the file checked on the next start.
    /// </summary>
    public static void QueueRestore(IWin32Window? owner)
    {
        try
        {
            if (!AdminGate.Authorize(owner)) return;
            using var source = new OpenFileDialog { Title = "Seleccionar respaldo para restaurar", Filter = "Respaldo MotoTaller (*.mtbackup)|*.mtbackup", CheckFileExists = true };
            if (source.ShowDialog(owner) != DialogResult.OK) return;
            if (MessageBox.Show(owner, "La restauración reemplazará los datos del taller y los usuarios del respaldo. Se realizará al reiniciar la aplicación y se creará una copia de seguridad previa. ¿Continuar?", "Preparar restauración", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Directory.CreateDirectory(DataFolder); File.Copy(source.FileName, Pending, true);
            MessageBox.Show(owner, "Restauración preparada. Cierra el programa y el servidor LAN; luego vuelve a abrir MotoTaller Cliente. Se solicitará la contraseña del respaldo.", "Restauración pendiente", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Restauración", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// The backup is decrypted and verified before any live file is touched; the current data is
    /// then copied to a timestamped rollback folder, and only after that are databases and settings
    /// replaced. Pending is deleted only on success, so a failed or declined restore is offered
    /// again on the next start.
    /// </summary>
    public static void TryApplyPending()
    {
        if (!File.Exists(Pending)) return;
        if (MessageBox.Show("Hay un respaldo pendiente de restaurar. ¿Restaurarlo ahora?", "Recuperación del taller", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // A throwaway form serves as owner for the authorization and password dialogs; it is never
        // shown itself.
        using var owner = new Form();
        if (!AdminGate.Authorize(owner)) return;
        string? pass;
        // A password outside the allowed length ends the restore here without touching any file.
        try { pass = Password(owner, false); }
        catch (ArgumentException ex) { MessageBox.Show(ex.Message, "Restauración no completada", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (pass is null) return;
        // Restore is refused while any process named MotoTaller.LanApi is running, and this check
        // runs before any file is written.
        if (Process.GetProcessesByName("MotoTaller.LanApi").Length > 0)
        { MessageBox.Show("El servidor LAN está funcionando. Debe detenerse antes de restaurar. No se modificó ningún dato.", "Restauración bloqueada", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        string? extracted = null, rollback = null;
        try
        {
            extracted = Extract(Pending, pass); Directory.CreateDirectory(DataFolder);
            // A timestamp down to the second gives each attempt its own folder; the folder is kept
            // after success and reported to the user.
            rollback = Path.Combine(DataFolder, "respaldo-previo-restauracion-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")); Directory.CreateDirectory(rollback);
            // Current databases are copied with Snapshot, so each rollback copy passes the
            // integrity check before anything is overwritten.
            foreach (var name in new[] { "taller.sqlite", "lan-audit.sqlite" })
                if (File.Exists(Path.Combine(DataFolder, name))) Snapshot(Path.Combine(DataFolder, name), Path.Combine(rollback, name));
            foreach (var name in new[] { "printer-settings.json", "workshop-logo.png", "admin-credentials.json" })
                if (File.Exists(Path.Combine(DataFolder, name))) File.Copy(Path.Combine(DataFolder, name), Path.Combine(rollback, name));
            try
            {
                foreach (var name in new[] { "taller.sqlite", "lan-audit.sqlite" })
                {
                    var source = Path.Combine(extracted, name);
                    if (File.Exists(source))
                    {
                        var input = new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
                        using var read = new SqliteConnection(input.ToString());
                        var output = new SqliteConnectionStringBuilder { DataSource = Path.Combine(DataFolder, name), Pooling = false };
                        using var write = new SqliteConnection(output.ToString());
                        // BackupDatabase writes the restored pages into the existing live file in
                        // place, and each result is verified before moving on to the next
                        // database.
                        read.Open(); write.Open(); read.BackupDatabase(write); Verify(Path.Combine(DataFolder, name));
                    }
                }
                // The settings files are overwritten only after both databases are restored. The
                // rollback path below puts back the databases and these files.
                foreach (var name in new[] { "printer-settings.json", "workshop-logo.png", "admin-credentials.json" })
                    if (File.Exists(Path.Combine(extracted, name))) File.Copy(Path.Combine(extracted, name), Path.Combine(DataFolder, name), true);
            }
            catch
            {
                // La restauración empezó a publicar archivos: devuelve las bases
                // desde la copia previa verificada.
                foreach (var name in new[] { "taller.sqlite", "lan-audit.sqlite" })
                {
                    // Only databases that existed before the restore have a copy in the rollback
                    // folder; the others are skipped.
                    var source = Path.Combine(rollback, name);
                    if (!File.Exists(source)) continue;
                    var input = new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
                    using var read = new SqliteConnection(input.ToString());
                    var output = new SqliteConnectionStringBuilder { DataSource = Path.Combine(DataFolder, name), Pooling = false };
                    using var write = new SqliteConnection(output.ToString());
                    read.Open(); write.Open(); read.BackupDatabase(write);
                }
                // Settings files return to their earlier state: they are copied back when the
                // rollback folder has them, and deleted when they did not exist before the
                // restore.
                foreach (var name in new[] { "printer-settings.json", "workshop-logo.png", "admin-credentials.json" })
                    if (File.Exists(Path.Combine(rollback, name))) File.Copy(Path.Combine(rollback, name), Path.Combine(DataFolder, name), true); else File.Delete(Path.Combine(DataFolder, name));
                // Rethrowing hands the error to the outer catch, which keeps Pending and reports
                // the failure.
                throw;
            }
            // Reached only after every database and file has been published; deleting the pending
            // file stops the prompt on later starts.
            File.Delete(Pending);
            MessageBox.Show("Restauración verificada. Se conservó una copia previa en:\n" + rollback, "Datos recuperados", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        { MessageBox.Show("No se completó la recuperación: " + ex.Message + "\nSe conserva el archivo de respaldo pendiente y cualquier copia de seguridad previa.", "Restauración no completada", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        finally { if (extracted is not null && Directory.Exists(extracted)) Directory.Delete(extracted, true); }
    }
}
