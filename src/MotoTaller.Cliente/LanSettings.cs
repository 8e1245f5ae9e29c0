namespace MotoTaller.Cliente;
/// <summary>The LAN binding NetworkSetup saves as JSON: the private address, its prefix and the certificate thumbprint.</summary>
public sealed record LanSettings(string Ip,int Prefix,string Thumbprint);
