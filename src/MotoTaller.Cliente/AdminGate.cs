/*
 * Protects administrator actions with one password stored on this machine. The first call to
 * Authorize finds no credentials file, so it runs a setup dialog that saves a salted PBKDF2 hash
 * through Configure. Later calls check the typed password with Verify. Configure refuses to run
 * once the file exists, so nothing here ever overwrites it.
 */
using System.Security.Cryptography; using System.Text.Json; namespace MotoTaller.Cliente;
public static class AdminGate
{
    /// <summary>
    /// The file lives in the user's local application data. IsConfigured looks only at whether it
    /// exists, not at what it contains.
    /// </summary>
    private static readonly string CredentialsFile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"SistemaTallerCliente","admin-credentials.json");
    public sealed record PasswordRecord(string Salt,string Hash);
    public static bool IsConfigured=>File.Exists(CredentialsFile);
    public static bool Configure(string password)
    {
        // Length must be between 10 and 256 characters; a 9-character password returns false and
        // nothing is written.
        if(IsConfigured||password.Length<10||password.Length>256)return false;
        // 32 random salt bytes and 210,000 PBKDF2-SHA256 iterations. Verify must use the same
        // count and output length, or no password will ever match.
        byte[] salt=RandomNumberGenerator.GetBytes(32);byte[] hash=Rfc2898DeriveBytes.Pbkdf2(password,salt,210000,HashAlgorithmName.SHA256,32);
        Directory.CreateDirectory(Path.GetDirectoryName(CredentialsFile)!);
        using FileStream output=new(CredentialsFile,FileMode.CreateNew,FileAccess.Write,FileShare.None);JsonSerializer.Serialize(output,new PasswordRecord(Convert.ToBase64String(salt),Convert.ToBase64String(hash)));return true;
    }
    public static bool Verify(string password)
    {
        // Any failure, such as an unreadable file, malformed JSON or bad Base64, is caught and
        // treated as a wrong password.
        try{if(!IsConfigured||password.Length>256)return false;PasswordRecord? record=JsonSerializer.Deserialize<PasswordRecord>(File.ReadAllText(CredentialsFile));if(record==null)return false;
        // FixedTimeEquals takes the same time no matter where the two hashes first differ.
        byte[] salt=Convert.FromBase64String(record.Salt),expected=Convert.FromBase64String(record.Hash);byte[] actual=Rfc2898DeriveBytes.Pbkdf2(password,salt,210000,HashAlgorithmName.SHA256,32);return CryptographicOperations.FixedTimeEquals(actual,expected);}catch{return false;}
    }
    public static bool Authorize(IWin32Window owner)
    {
        using Form form=new(){Text=IsConfigured?"Acceso de administrador":"Crear contraseña del administrador",Width=440,Height=260,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
        Label message=new(){Text=IsConfigured?"Introduce la contraseña de administrador:":"Primera configuración: crea una contraseña de 10 caracteres o más.",Left=18,Top=14,Width=380,Height=40};
        TextBox first=new(){Left=18,Top=60,Width=380,UseSystemPasswordChar=true};TextBox second=new(){Left=18,Top=110,Width=380,UseSystemPasswordChar=true,Visible=!IsConfigured};
        Button accept=new(){Text=IsConfigured?"Entrar":"Crear contraseña",Left=270,Top=156,Width=128,DialogResult=DialogResult.OK};
        form.Controls.AddRange([message,first,second,accept]);form.AcceptButton=accept;
        // The user gets three tries; cancelling or closing the dialog returns false at once.
        for(int attempt=0;attempt<3;attempt++)
        {
            if(form.ShowDialog(owner)!=DialogResult.OK)return false;
            // In setup mode both boxes must match and the text must pass Configure's length check.
            if(!IsConfigured){if(first.Text!=second.Text||!Configure(first.Text)){MessageBox.Show(owner,"Las contraseñas deben coincidir y contener al menos 10 caracteres.","Configuración",MessageBoxButtons.OK,MessageBoxIcon.Warning);}else return true;}
            else{if(Verify(first.Text))return true;MessageBox.Show(owner,"Contraseña incorrecta.","Acceso denegado",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
            // The boxes are cleared so a failed entry is gone when the dialog reopens.
            first.Clear();second.Clear();
        }return false;
    }
}
