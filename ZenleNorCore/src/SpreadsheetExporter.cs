/*
 * Writes rows as a minimal .xlsx package: a content-types list, a root relationship to the
 * workbook, a one-sheet workbook with its relationship, and the sheet itself. Each part is its own
 * zip entry written through Add with a callback that emits the XML. The sheet holds the title in
 * row 1, the headers in row 2, then the data rows, with every cell stored as an inline string.
 */
using System.IO.Compression;
using System.Xml;

namespace ZenleNor.Core;

public static class SpreadsheetExporter
{
    private const string SheetNs = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string RelationshipNs = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string PackageRelationshipNs = "http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// FileMode.Create overwrites an existing file. Rows may differ in length, because cells are
    /// written in order without column references.
    /// </summary>
    public static void Export(string path, IEnumerable<string[]> rows, string title = "Dortanex · график отпусков", string[]?headers = null)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);

        Add(zip, "[Content_Types].xml", xml =>
        {
            // The two Override part names must match the entries created below, or spreadsheet
            // readers cannot find the workbook and sheet.
            xml.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
            xml.WriteStartElement("Default", "http://schemas.openxmlformats.org/package/2006/content-types");
            xml.WriteAttributeString("Extension", "rels"); xml.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml");
            xml.WriteEndElement();
            xml.WriteStartElement("Default", "http://schemas.openxmlformats.org/package/2006/content-types");
            xml.WriteAttributeString("Extension", "xml"); xml.WriteAttributeString("ContentType", "application/xml");
            xml.WriteEndElement();
            foreach (var (part, type) in new[] { ("/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml"), ("/xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml") })
            {
                xml.WriteStartElement("Override", "http://schemas.openxmlformats.org/package/2006/content-types");
                xml.WriteAttributeString("PartName", part); xml.WriteAttributeString("ContentType", type);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        });

        Add(zip, "_rels/.rels", xml =>
        {
            xml.WriteStartElement("Relationships", PackageRelationshipNs);
            // The root relationship marks xl/workbook.xml as the package's main document.
            Relation(xml, "rId1", "officeDocument", "xl/workbook.xml");
            xml.WriteEndElement();
        });

        Add(zip, "xl/workbook.xml", xml =>
        {
            xml.WriteStartElement("workbook", SheetNs);
            xml.WriteStartElement("sheets", SheetNs);
            xml.WriteStartElement("sheet", SheetNs);
            xml.WriteAttributeString("name", SheetName(title)); xml.WriteAttributeString("sheetId", "1");
            // The "r" prefix binds the relationships namespace, and rId1 resolves through
            // xl/_rels/workbook.xml.rels.
            xml.WriteAttributeString("r", "id", RelationshipNs, "rId1");
            xml.WriteEndElement();
            xml.WriteEndElement(); xml.WriteEndElement();
        });

        Add(zip, "xl/_rels/workbook.xml.rels", xml =>
        {
            xml.WriteStartElement("Relationships", PackageRelationshipNs);
            // The target is resolved relative to the xl folder, giving xl/worksheets/sheet1.xml.
            Relation(xml, "rId1", "worksheet", "worksheets/sheet1.xml");
            xml.WriteEndElement();
        });

        Add(zip, "xl/worksheets/sheet1.xml", xml =>
        {
            xml.WriteStartElement("worksheet", SheetNs);
            xml.WriteStartElement("sheetData", SheetNs);
            // When headers is null, the seven default column names fill row 2, and data starts at
            // row 3.
            var allRows = new[] { new[] { title }, headers ?? new[] { "Сотрудник", "Подразделение", "Начало", "Конец", "Дней", "Тип", "Статус" } }.Concat(rows);
            var rowNumber = 0;
            foreach (var row in allRows)
            {
                xml.WriteStartElement("row", SheetNs);
                xml.WriteAttributeString("r", (++rowNumber).ToString(System.Globalization.CultureInfo.InvariantCulture));
                foreach (var cell in row)
                {
                    // Inline strings keep the text inside the sheet, so no shared-strings part is
                    // needed. Because the cells have no reference, they fill columns left to
                    // right.
                    xml.WriteStartElement("c", SheetNs); xml.WriteAttributeString("t", "inlineStr");
                    xml.WriteStartElement("is", SheetNs); xml.WriteStartElement("t", SheetNs); xml.WriteString(cell); xml.WriteEndElement(); xml.WriteEndElement(); xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
            xml.WriteEndElement(); xml.WriteEndElement();
        });
    }

    /// <summary>
    /// A blank title falls back to a default name. Characters that sheet names cannot contain
    /// become spaces, and the result is cut to 31 characters, so a 40-character title keeps its
    /// first 31.
    /// </summary>
    private static string SheetName(string title)
    {
        var value = string.IsNullOrWhiteSpace(title) ? "Отпуска" : title.Trim();
        foreach (var ch in new[] { ':', '\\', '/', '?', '*', '[', ']' }) value = value.Replace(ch, ' ');
        return value.Length <= 31 ? value : value[..31];
    }

    private static void Relation(XmlWriter xml, string id, string type, string target)
    {
        xml.WriteStartElement("Relationship", PackageRelationshipNs);
        // The relationship type is the relationships namespace plus a short name, e.g.
        // ".../relationships/worksheet".
        xml.WriteAttributeString("Id", id); xml.WriteAttributeString("Type", RelationshipNs + "/" + type); xml.WriteAttributeString("Target", target);
        xml.WriteEndElement();
    }

    private static void Add(ZipArchive zip, string name, Action<XmlWriter> write)
    {
        using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        // The encoding is UTF-8 without a BOM. CloseOutput is false because the entry stream has
        // its own using; the writer, declared later, is disposed first and flushes before the
        // stream closes.
        using var xml = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), CloseOutput = false });
        xml.WriteStartDocument(); write(xml); xml.WriteEndDocument();
    }
}
