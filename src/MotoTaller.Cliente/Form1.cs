/*
 * A plain Windows Forms window with designer-style setup: an 800×450 client area and the title
 * "Form1", with no controls added.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using QRCoder;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Microsoft.Data.Sqlite;
using System.ComponentModel;
using System.Windows.Forms;
namespace MotoTaller.Cliente;
/// <summary>
/// Dispose releases the component container only during explicit disposal, then defers to the base
/// form.
/// </summary>
public class Form1 : Form { private IContainer? components; public Form1(){InitializeComponent();} protected override void Dispose(bool disposing){if(disposing&&components!=null)components.Dispose();base.Dispose(disposing);} private void InitializeComponent(){components=new Container();AutoScaleMode=AutoScaleMode.Font;ClientSize=new Size(800,450);Text="Form1";} }
