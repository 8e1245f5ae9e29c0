using System.Security.Cryptography;
using System.Text.Json;

namespace MotoTaller.Cliente;

/// <summary>
/// Stores one administrator password as a salted PBKDF2 hash in a per-user file; the file's
/// existence alone marks the gate as configured.
/// </summary>
public static class AdminGate
{
    private static readonly string CredentialsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente", "admin-credentials.json");

    public sealed record PasswordRecord(string Salt, string Hash);

    public static bool IsConfigured => File.Exists(CredentialsFile);

    public static bool Configure(string password)
    {
        // Refuses to overwrite an existing credential file, so a second Configure call can never
        // replace the password; length must be 10 to 256 characters.
        if (IsConfigured || password.Length < 10 || password.Length > 256)
        {
            return false;
        }

        var salt = RandomNumberGenerator.GetBytes(32);
        // Verify must use the same iteration count, algorithm and 32-byte length, or every stored
        // hash stops matching.
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32);
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialsFile)!);
        // CreateNew throws if the file appeared since the IsConfigured check, rather than silently
        // replacing it.
        using var stream = new FileStream(CredentialsFile, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        JsonSerializer.Serialize(stream, new PasswordRecord(Convert.ToBase64String(salt), Convert.ToBase64String(hash)));
        return true;
    }

    public static bool Verify(string password)
    {
        try
        {
            // The 256-character cap mirrors Configure and keeps oversized input out of the hash.
            if (!IsConfigured || password.Length > 256)
            {
                return false;
            }

            var record = JsonSerializer.Deserialize<PasswordRecord>(File.ReadAllText(CredentialsFile));
            if (record is null)
            {
                return false;
            }

            var salt = Convert.FromBase64String(record.Salt);
            var expected = Convert.FromBase64String(record.Hash);
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32);
            // Fixed-time comparison avoids leaking how many leading bytes matched.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Shows one dialog that either creates the password (first use) or checks it, allowing three
    /// submissions before denying; cancel denies at once.
    /// </summary>
    public static bool Authorize(IWin32Window owner)
    {
        using var form = new Form
        {
            Text = IsConfigured ? "Acceso de administrador" : "Crear contraseña del administrador",
            Width = 440,
            Height = 260,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        var message = new Label
        {
            Text = IsConfigured
                ? "Introduce la contraseña de administrador:"
                : "Primera configuración: crea una contraseña de 10 caracteres o más.",
            Left = 18,
            Top = 14,
            Width = 380,
            Height = 40
        };
        var password = new TextBox { Left = 18, Top = 60, Width = 380, UseSystemPasswordChar = true };
        var confirmation = new TextBox { Left = 18, Top = 110, Width = 380, UseSystemPasswordChar = true, Visible = !IsConfigured };
        var accept = new Button { Text = IsConfigured ? "Entrar" : "Crear contraseña", Left = 270, Top = 156, Width = 128, DialogResult = DialogResult.OK };
        form.Controls.AddRange([message, password, confirmation, accept]);
        form.AcceptButton = accept;

        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (form.ShowDialog(owner) != DialogResult.OK)
            {
                return false;
            }
            // Rechecked each pass because a successful Configure flips the state; the dialog's
            // labels are fixed once built.
            if (!IsConfigured)
            {
                if (password.Text != confirmation.Text || !Configure(password.Text))
                {
                    MessageBox.Show(owner, "Las contraseñas deben coincidir y contener al menos 10 caracteres.", "Configuración", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    return true;
                }
            }
            else
            {
                if (Verify(password.Text))
                {
                    return true;
                }
                MessageBox.Show(owner, "Contraseña incorrecta.", "Acceso denegado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Cleared so a rejected entry is not shown again on the next attempt.
            password.Clear();
            confirmation.Clear();
        }
        return false;
    }
}
