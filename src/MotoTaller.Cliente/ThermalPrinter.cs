/*
 * Offers a thermal-printer test. A dialog lists the installed printers and roll widths and
 * preselects the saved preference. When the user accepts, it saves the choice and opens a preview
 * of fixed sample lines sized to the chosen roll. An unavailable printer or a failed preview is
 * reported in a message box instead of thrown.
 */
using System.Drawing.Printing;
using QRCoder;

namespace MotoTaller.Cliente;

public static class ThermalPrinter
{
 /// <summary>
 /// Returns without printing when the dialog is cancelled. The printer name is checked with IsValid
 /// before the sample text is handed to ThermalReceiptLayout.Preview.
 /// </summary>
 public static void PreviewTest(IWin32Window owner){using var setup=new ThermalSetupForm();if(setup.ShowDialog(owner)!=DialogResult.OK)return;var width=setup.PaperWidth;var printerName=setup.SelectedPrinter;using var doc=new PrintDocument();doc.DocumentName="Prueba térmica - Sistema Taller Cliente";doc.PrinterSettings.PrinterName=printerName;if(!doc.PrinterSettings.IsValid){MessageBox.Show(owner,"La impresora seleccionada no está disponible.");return;}try{var lines=new[]{"MOTOTALLER CLIENTE","PRUEBA DE IMPRESION","-------------------------","Rollo: "+width+" mm","Impresora:",printerName,"Fecha: "+DateTime.Now.ToString("dd/MM/yyyy HH:mm"),"-------------------------","Recepcion de motocicleta","Falla reportada: verificar frenos y encendido de motocicleta","Revision de accesorios, casco y llaves","-------------------------","Texto final legible","Fin de prueba"};ThermalReceiptLayout.Preview(owner,doc,lines,width);}catch(Exception ex){MessageBox.Show(owner,"No se pudo abrir la vista previa: "+ex.Message);}}
}

public sealed class ThermalSetupForm:Form
{
 private readonly ComboBox printer=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=340};
 private readonly ComboBox width=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=160};
 /// <summary>
 /// Empty when nothing is selected, which happens only when no printers are installed.
 /// </summary>
 public string SelectedPrinter=>printer.SelectedItem?.ToString()??"";
 /// <summary>
 /// Maps list positions to millimetres. Any index other than 0 or 1 means 80.
 /// </summary>
 public int PaperWidth=>width.SelectedIndex switch{0=>58,1=>60,_=>80};
 public ThermalSetupForm()
 {
  Text="Configurar impresión térmica";Width=460;Height=265;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;
  var printerLabel=new Label{Text="Impresora instalada",Left=20,Top=20,Width=390};
  printer.Left=20;printer.Top=43;var defaultPrinter=new PrinterSettings().PrinterName;
  foreach(string p in PrinterSettings.InstalledPrinters)printer.Items.Add(p);
  var pref=PrintPreferences.Read();
  // Selection order is the saved printer, then the system default, then the first entry (IndexOf
  // −1 clamps to 0).
  if(printer.Items.Count>0){var saved=printer.Items.IndexOf(pref.Printer);printer.SelectedIndex=saved>=0?saved:Math.Max(0,printer.Items.IndexOf(defaultPrinter));}
  var widthLabel=new Label{Text="Ancho del rollo",Left=20,Top=85,Width=390};
  // Saved widths other than 58 or 60 show as 80 mm.
  width.Items.AddRange(new object[]{"58 mm","60 mm","80 mm"});width.SelectedIndex=pref.RollMm switch{58=>0,60=>1,_=>2};width.Left=20;width.Top=108;
  var accept=new Button{Text="Vista previa",Left=192,Top=159,Width=110,DialogResult=DialogResult.OK};
  var cancel=new Button{Text="Cancelar",Left=310,Top=159,Width=110,DialogResult=DialogResult.Cancel};
  Controls.AddRange(new Control[]{printerLabel,printer,widthLabel,width,accept,cancel});AcceptButton=accept;CancelButton=cancel;
  // With no printers, accepting is impossible and the label explains why.
  accept.Enabled=printer.Items.Count>0;
  // Preferences are saved on the click, before the dialog closes with OK.
  accept.Click+=delegate{PrintPreferences.Save(SelectedPrinter,PaperWidth);};
  if(printer.Items.Count==0)printerLabel.Text="No hay impresoras instaladas. Configura una en Windows.";
 }
}
