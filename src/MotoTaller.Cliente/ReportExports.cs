/*
 * Reads work orders and counter sales created within a range of local days from a SQLite file
 * opened read-only, and turns them into an xlsx sheet, a text PDF or a print preview. Both Read
 * methods go through the shared Query, which turns the day range into UTC bounds. Amounts stay in
 * integer cents until Money or a division by 100m formats them, and Local converts stored
 * timestamps for display. WritePdf lays out fixed-width lines and hands them to SimplePdf, which
 * writes a minimal PDF with its own cross-reference table.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using MiniExcelLibs;

namespace MotoTaller.Cliente;

/// <summary>
/// With 150000 cents of parts, 50000 of labor and 120000 paid, TotalCents is 200000 and
/// BalanceCents is 80000; an overpaid order gives a negative balance.
/// </summary>
public sealed record ReportOrder(string Id,string Customer,string Motorcycle,string Status,string Description,string CreatedAt,long PartsCents,long LaborCents,long PaidCents){public long TotalCents=>PartsCents+LaborCents;public long BalanceCents=>TotalCents-PaidCents;}
public sealed record WorkshopReportData(DateOnly From,DateOnly To,List<ReportOrder> Orders);
public sealed record ReportSale(string Folio,string Customer,string Method,long TotalCents,string CreatedAt);
public sealed record PosReportData(DateOnly From,DateOnly To,List<ReportSale> Sales);

/// <summary>The workshop report of MainWindow's export: work orders created in the given local days, inclusive.</summary>
public static class ReportExports
{
    /// <summary>
    /// The invariant culture groups with commas, so 123456 cents prints as 1,234.56.
    /// </summary>
    internal static string Money(long cents)=>(cents/100m).ToString("N2",CultureInfo.InvariantCulture);
    /// <summary>
    /// Text that does not parse as a date is returned unchanged rather than failing the export.
    /// </summary>
    internal static string Local(string utc)=>DateTimeOffset.TryParse(utc,CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d.ToLocalTime().ToString("yyyy-MM-dd HH:mm"):utc;
    /// <summary>Opens the file and binds $from/$until to the UTC "O" bounds of the local days, as created_at is stored.</summary>
    internal static List<T> Query<T>(string dbPath,DateOnly from,DateOnly to,string sql,Func<SqliteDataReader,T> row)
    {
        // Local midnight of the day is shifted by that day's offset, so at UTC−6 it becomes 06:00
        // UTC of the same day. The SQL compares these bounds as text, so the range holds only
        // while stored values use this same UTC form.
        string Utc(DateOnly day){var local=day.ToDateTime(TimeOnly.MinValue);return new DateTimeOffset(local,TimeZoneInfo.Local.GetUtcOffset(local)).ToUniversalTime().ToString("O");}
        using var c=new SqliteConnection(new SqliteConnectionStringBuilder{DataSource=dbPath,Mode=SqliteOpenMode.ReadOnly}.ToString());c.Open();
        // $until is the midnight after the last day and the SQL uses <, so the last day is
        // included whole; a range where from equals to covers one day.
        using var cmd=c.CreateCommand();cmd.CommandText=sql;cmd.Parameters.AddWithValue("$from",Utc(from));cmd.Parameters.AddWithValue("$until",Utc(to.AddDays(1)));
        var list=new List<T>();using var r=cmd.ExecuteReader();while(r.Read())list.Add(row(r));return list;
    }
    /// <summary>
    /// Each sum is a separate subquery, so an order with several parts, labor lines and payments is
    /// not multiplied by a join, and COALESCE gives 0 where there are none. The plate is appended
    /// only when it is not empty. The inner joins leave out orders whose motorcycle or customer row
    /// is missing.
    /// </summary>
    public static WorkshopReportData Read(string dbPath,DateOnly from,DateOnly to)=>new(from,to,Query(dbPath,from,to,
        "SELECT w.id,c.name,m.brand||' '||m.model||CASE WHEN m.plate='' THEN '' ELSE ' '||m.plate END,w.status,w.description,w.created_at,"+
        "COALESCE((SELECT SUM(op.quantity*op.unit_price_cents) FROM order_parts op WHERE op.work_order_id=w.id),0),"+
        "COALESCE((SELECT SUM(l.amount_cents) FROM order_labor l WHERE l.work_order_id=w.id),0),"+
        "COALESCE((SELECT SUM(p.amount_cents) FROM payments p WHERE p.work_order_id=w.id),0) "+
        "FROM work_orders w JOIN motorcycles m ON m.id=w.motorcycle_id JOIN customers c ON c.id=m.customer_id "+
        "WHERE w.created_at>=$from AND w.created_at<$until ORDER BY w.created_at",
        r=>new ReportOrder(r.GetString(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetInt64(6),r.GetInt64(7),r.GetInt64(8))));
    /// <summary>
    /// The anonymous type's property names become the sheet's column headers, and overwriteFile
    /// replaces an existing file.
    /// </summary>
    public static void WriteXlsx(string file,WorkshopReportData data)=>MiniExcel.SaveAs(file,data.Orders.Select(o=>new{Fecha=Local(o.CreatedAt),Cliente=o.Customer,Motocicleta=o.Motorcycle,Estado=o.Status,Falla=o.Description,Refacciones=o.PartsCents/100m,ManoDeObra=o.LaborCents/100m,Total=o.TotalCents/100m,Pagado=o.PaidCents/100m,Saldo=o.BalanceCents/100m}),overwriteFile:true);
    public static void WritePdf(string file,WorkshopReportData data)
    {
        var lines=new List<string>{$"REPORTE DEL TALLER {data.From:yyyy-MM-dd} a {data.To:yyyy-MM-dd}",$"Órdenes: {data.Orders.Count}   Total: {Money(data.Orders.Sum(o=>o.TotalCents))}   Pagado: {Money(data.Orders.Sum(o=>o.PaidCents))}",""};
        // Each order takes two lines; Cut and the alignment widths keep the columns lined up in
        // Courier's fixed-width text.
        foreach(var o in data.Orders){lines.Add($"{Local(o.CreatedAt)}  {o.Status,-13} {Cut(o.Customer,30),-30} {Cut(o.Motorcycle,40)}");lines.Add($"    {Cut(o.Description,40),-40} Total {Money(o.TotalCents),12} Pagado {Money(o.PaidCents),12} Saldo {Money(o.BalanceCents),12}");}
        SimplePdf.Write(file,lines);
    }
    static string Cut(string text,int max)=>text.Length<=max?text:text.Substring(0,max);
}

/// <summary>The counter-sales report of MainWindow's export: sales created in the given local days, inclusive.</summary>
public static class PosReportExports
{
    public static PosReportData Read(string dbPath,DateOnly from,DateOnly to)=>new(from,to,ReportExports.Query(dbPath,from,to,
        "SELECT folio,customer,payment_method,total_cents,created_at FROM pos_sales WHERE created_at>=$from AND created_at<$until ORDER BY created_at",
        r=>new ReportSale(r.GetString(0),r.GetString(1),r.GetString(2),r.GetInt64(3),r.GetString(4))));
    public static void WriteXlsx(string file,PosReportData data)=>MiniExcel.SaveAs(file,data.Sales.Select(s=>new{Fecha=ReportExports.Local(s.CreatedAt),Folio=s.Folio,Cliente=s.Customer,FormaDePago=s.Method,Total=s.TotalCents/100m}),overwriteFile:true);
    public static void PrintPreview(IWin32Window owner,PosReportData data)
    {
        // PrintPage continues from the shared index next. It goes back to 0 after the last page,
        // so the preview's rendering and a later print from the preview both start at the first
        // line.
        var lines=new List<string>{$"VENTAS DE MOSTRADOR {data.From:yyyy-MM-dd} a {data.To:yyyy-MM-dd}",$"Ventas: {data.Sales.Count}   Total: {ReportExports.Money(data.Sales.Sum(s=>s.TotalCents))}",""};
        lines.AddRange(data.Sales.Select(s=>$"{ReportExports.Local(s.CreatedAt)}  {s.Folio,-28} {s.Method,-14} {ReportExports.Money(s.TotalCents),12}  {s.Customer}"));
        using var document=new PrintDocument{DocumentName="Ventas de mostrador"};using var font=new Font(FontFamily.GenericMonospace,8f);var next=0;
        document.PrintPage+=(_,e)=>{var g=e.Graphics!;float y=e.MarginBounds.Top,step=font.GetHeight(g);while(next<lines.Count&&y+step<=e.MarginBounds.Bottom){g.DrawString(lines[next++],font,Brushes.Black,e.MarginBounds.Left,y);y+=step;}e.HasMorePages=next<lines.Count;if(!e.HasMorePages)next=0;};
        using var preview=new PrintPreviewDialog{Document=document,Width=1000,Height=760,Text="Reporte de ventas de mostrador"};preview.ShowDialog(owner);
    }
}

/// <summary>A plain PDF of text lines in Courier (a standard font, nothing embedded), 70 lines a page.</summary>
static class SimplePdf
{
    public static void Write(string file,IReadOnlyList<string> lines)
    {
        // Pages are (count+69)/70 rounded down, so 141 lines give 3 pages of 70, 70 and 1. An
        // empty list still gives one blank page.
        var latin=Encoding.GetEncoding(1252);var pages=Enumerable.Range(0,Math.Max(1,(lines.Count+69)/70)).Select(p=>lines.Skip(p*70).Take(70).ToList()).ToList();
        // Objects 1 to 3 are the catalog, the page tree and the font, so page i is object 4+2i and
        // its content stream is 5+2i, which is what the Kids array lists.
        var objects=new List<string>{"<< /Type /Catalog /Pages 2 0 R >>","<< /Type /Pages /Kids ["+string.Join(" ",pages.Select((_,i)=>$"{4+2*i} 0 R"))+$"] /Count {pages.Count} >>","<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>"};
        foreach(var page in pages)
        {
            // Text starts 36 points from the left and 806 up on an 842-point page; at 10 points of
            // leading, 70 lines take 700 points.
            var text=new StringBuilder("BT /F1 8 Tf 10 TL 36 806 Td\n");
            // Backslashes are escaped before the parentheses, so the backslashes those escapes add
            // are not doubled.
            foreach(var line in page)text.Append('(').Append(line.Replace("\\","\\\\").Replace("(","\\(").Replace(")","\\)")).Append(") Tj T*\n");
            text.Append("ET");
            // Before this Add, objects.Count equals the number this page object will get minus
            // one, so Count+2 is the number of the stream added next.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count+2} 0 R >>");
            // Length counts the code page 1252 bytes, the same encoding Put writes.
            objects.Add($"<< /Length {latin.GetByteCount(text.ToString())} >>\nstream\n{text}\nendstream");
        }
        using var output=new MemoryStream();var offsets=new List<long>();
        void Put(string s){var b=latin.GetBytes(s);output.Write(b,0,b.Length);}
        Put("%PDF-1.4\n");
        // Each object's byte offset is recorded before it is written, for the cross-reference
        // table.
        for(int i=0;i<objects.Count;i++){offsets.Add(output.Position);Put($"{i+1} 0 obj\n{objects[i]}\nendobj\n");}
        // Entry 0 is the free-list head, and each offset is zero-padded to ten digits to fit the
        // table's fixed-width lines.
        var xref=output.Position;Put($"xref\n0 {objects.Count+1}\n0000000000 65535 f \n");foreach(var o in offsets)Put($"{o:D10} 00000 n \n");
        Put($"trailer\n<< /Size {objects.Count+1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllBytes(file,output.ToArray());
    }
}
