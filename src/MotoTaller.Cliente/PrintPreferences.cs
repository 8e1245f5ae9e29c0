/*
 * Stores one printer name and roll width per Windows user in a JSON file under local application
 * data. Read returns an empty printer at 80 mm whenever the file is missing, unreadable or out of
 * range. Save rejects bad input before it creates the folder and overwrites the file.
 */
using System.Text.Json;

namespace MotoTaller.Cliente
{
    /// <summary>Preferencias de impresión del cliente. Solo nombre de impresora y ancho
    /// del rollo; cada PC elige la suya. Se guardan por usuario de Windows.</summary>
    public static class PrintPreferences
    {
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SistemaTallerCliente");
        public static string FilePath => Path.Combine(Folder, "printer-settings.json");

        public sealed record Preference(string Printer, int RollMm);

        public static Preference Read()
        {
            try
            {
                var p = JsonSerializer.Deserialize<Preference>(File.ReadAllText(FilePath));
                // Same limits as Save: widths 58, 60 or 80 only, and names of at most 200
                // characters. A file with no Printer value leaves it null, so Length throws and
                // the catch falls through to the default.
                if (p != null && new[] { 58, 60, 80 }.Contains(p.RollMm) && p.Printer.Length <= 200) return p;
            }
            catch { }
            return new Preference("", 80);
        }

        public static void Save(string printer, int rollMm)
        {
            if (string.IsNullOrWhiteSpace(printer) || printer.Length > 200 || !new[] { 58, 60, 80 }.Contains(rollMm))
                throw new ArgumentException("Impresora o tamaño de papel inválido.");
            // Succeeds when the folder already exists; without it WriteAllText fails on first use.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(new Preference(printer, rollMm)));
        }
    }
}
