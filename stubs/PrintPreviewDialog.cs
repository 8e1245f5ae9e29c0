// Stand-in for System.Windows.Forms.PrintPreviewDialog: Mono's dialog shows the pages, but its
// print button only writes "do print here" to the console. This one shows the pages with Mono's
// PrintPreviewControl and has a button that prints the document through the print controller it
// had when it was handed in, as the Windows dialog's print button does.
using System.Drawing.Printing;

namespace System.Windows.Forms;

public class PrintPreviewDialog : Form
{
    readonly PrintPreviewControl preview = new() { Dock = DockStyle.Fill, AutoZoom = true };
    PrintController? controller;

    public PrintPreviewDialog()
    {
        var print = new Button { Text = "Imprimir", Dock = DockStyle.Top, Height = 32 };
        print.Click += (_, _) => { Document!.PrintController = controller; Document.Print(); };
        Controls.Add(preview); Controls.Add(print);
    }

    public PrintDocument? Document { get => preview.Document; set { controller = value?.PrintController; preview.Document = value; } }
}
