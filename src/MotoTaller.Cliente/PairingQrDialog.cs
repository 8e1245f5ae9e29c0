/*
 * Shows a modal window with a QR code that a phone scans to pair with this server. The JSON
 * payload holds a format version, the HTTPS address, a pairing token and the certificate's SHA-256
 * fingerprint. It is encoded as a PNG, loaded into a bitmap and shown between instruction and
 * server labels.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Windows.Forms;
using QRCoder;
namespace MotoTaller.Cliente;
internal static class PairingQrDialog{
  public static void Show(Form owner,string ip,int port,string token,string fingerprint){
    // The fingerprint travels with the address so the phone can match the server's certificate
    // from the scanned data alone.
    var payload=JsonSerializer.Serialize(new{v=1,server=$"https://{ip}:{port}",pairingToken=token,certificateSha256=fingerprint});
    using var generator=new QRCodeGenerator();using var data=generator.CreateQrCode(payload,QRCodeGenerator.ECCLevel.Q);
    // Five pixels a module keep the whole code with its quiet zone (about 81 modules at most) inside
    // the picture area, about 440 pixels high.
    using var png=new PngByteQRCode(data);using var ms=new System.IO.MemoryStream(png.GetGraphic(5));using var bitmap=new Bitmap(ms);
    using var dialog=new Form{Text="Vinculación por QR",Width=580,Height=665,StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false};
    var instructions=new Label{Dock=DockStyle.Top,Height=80,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Text="Abre MotoTaller Cliente en el celular y pulsa Escanear QR.\nNo necesitas escribir dirección ni clave de dispositivo."};
    // The PictureBox gets its own copy of the bitmap because `bitmap` is disposed when the method
    // returns; the copy is disposed after the dialog closes.
    var picture=new PictureBox{Dock=DockStyle.Fill,BackColor=System.Drawing.Color.White,SizeMode=PictureBoxSizeMode.CenterImage,Image=new Bitmap(bitmap)};
    var footer=new Label{Dock=DockStyle.Bottom,Height=65,TextAlign=System.Drawing.ContentAlignment.MiddleCenter,Text=$"Servidor: {ip}:{port}\nDespués de escanear se solicita la contraseña del empleado."};
    var close=new Button{Dock=DockStyle.Bottom,Height=45,Text="Cerrar"};close.Click+=(_,_)=>dialog.Close();
    // The Fill picture is added first, so it takes whatever space the top and bottom docked
    // controls leave.
    dialog.Controls.Add(picture);dialog.Controls.Add(instructions);dialog.Controls.Add(footer);dialog.Controls.Add(close);
    dialog.ShowDialog(owner);picture.Image?.Dispose();
  }
}
