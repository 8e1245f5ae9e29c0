/*
 * Manages a workshop logo kept as a PNG in the print-preferences folder, and the business name
 * read from settings. Import checks admin rights, lets the user pick an image, validates its size
 * and dimensions, shrinks it to fit 360×160 on white, and replaces the stored file. Remove deletes
 * the file after a confirmation. Status reports whether the file exists and returns its bytes as
 * Base64.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;

namespace MotoTaller.Cliente;

/// <summary>Logotipo local del taller.</summary>
public static class WorkshopLogo
{
    public static string PathName => Path.Combine(PrintPreferences.Folder, "workshop-logo.png");

    /// <summary>
    /// Parses the listSettings response and returns the first non-blank workshopName value,
    /// skipping blank entries. Any parse or lookup error lands in the empty catch, so the fixed
    /// default name is returned instead.
    /// </summary>
    public static string BusinessName(WorkshopDb db)
    {
        try
        {
            using var d = JsonDocument.Parse(db.Execute("""{"action":"listSettings"}"""));
            foreach (var r in d.RootElement.GetProperty("data").EnumerateArray())
                if (r.GetProperty("Key").GetString() == "workshopName")
                {
                    var v = r.GetProperty("Value").GetString() ?? "";
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
        }
        catch { }
        return "MOTOTALLER CLIENTE";
    }

    public static string Status() => JsonSerializer.Serialize(new
    { hasLogo = File.Exists(PathName), dataUrl = File.Exists(PathName) ? Convert.ToBase64String(File.ReadAllBytes(PathName)) : "" });

    public static void Import(IWin32Window owner)
    {
        if (!AdminGate.Authorize(owner)) return;
        using var dlg = new OpenFileDialog
        {
            Title = "Seleccionar logotipo del taller",
            Filter = "Imágenes (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg",
            CheckFileExists = true
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        var info = new FileInfo(dlg.FileName);
        // The size is read from disk before decoding, so a file over 5,000,000 bytes is rejected
        // without ever being loaded as an image.
        if (info.Length > 5_000_000)
            throw new ArgumentException("El logotipo no debe superar 5 MB.");
        using var source = Image.FromFile(dlg.FileName);
        if (source.Width < 16 || source.Height < 16 || source.Width > 10000 || source.Height > 10000)
            throw new ArgumentException("Dimensiones de imagen no admitidas.");
        // The scale is capped at 1, so images are only ever shrunk. A 720×160 image gives min(0.5,
        // 1.0) = 0.5 and becomes 360×80, while a 100×50 image stays 100×50.
        var scale = Math.Min(1f, Math.Min(360f / source.Width, 160f / source.Height));
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.DrawImage(source, new Rectangle(0, 0, width, height));
        }
        Directory.CreateDirectory(PrintPreferences.Folder);
        var temp = PathName + ".tmp";
        // The logo is saved to a temporary file and then moved over the target. If the save fails,
        // any existing logo stays untouched.
        bitmap.Save(temp, ImageFormat.Png); File.Move(temp, PathName, true);
    }

    public static void Remove(IWin32Window owner)
    {
        if (!AdminGate.Authorize(owner)) return;
        if (MessageBox.Show(owner, "¿Quitar el logotipo del taller?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        if (File.Exists(PathName)) File.Delete(PathName);
    }
}
