using System.Windows;
using System.Windows.Documents;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.Views;

public partial class LegalDocumentWindow : Window
{
    /// <summary>
    /// Passing a revision shows that edition; otherwise the catalog's current revision is used.
    /// </summary>
    public LegalDocumentWindow(LegalDocumentKind kind, string? revision = null)
    {
        InitializeComponent();
        // The window is capped at the work area minus 32 pixels, but never smaller than 320×420.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 32);
        MaxWidth = Math.Max(420, SystemParameters.WorkArea.Width - 32);
        // The catalog call is used only for its default revision; the title and text shown come
        // from the second load.
        var document = LegalDocumentCatalog.Load(kind);
        var text = MirinorLegalDocuments.Load(revision ?? document.Revision);
        Title = text.Title;
        DocumentTitle.Text = text.Title;
        DocumentRevision.Text = $"Редакция от {text.RevisionDate} · {text.Version}";
        var flow = new FlowDocument
        {
            PagePadding = new Thickness(0, 0, 12, 0),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("BodyFontFamily"),
            TextAlignment = TextAlignment.Left,
            FontSize = 15,
            LineHeight = 23,
            ColumnWidth = 680
        };
        // Blank lines separate blocks, in CRLF or LF form. For example, "A\n\nB" yields two
        // paragraphs, and empty pieces from repeated blank lines are dropped.
        foreach (var paragraph in text.Text.Split(["\r\n\r\n", "\n\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            // A block with no tab becomes a plain paragraph; any tab turns the whole block into a
            // table.
            if (!paragraph.Contains('\t'))
            {
                flow.Blocks.Add(new Paragraph(new Run(paragraph)) { Margin = new Thickness(0, 0, 0, 12) });
                continue;
            }
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 12) };
            var group = new TableRowGroup();
            table.RowGroups.Add(group);
            // Each line is a row and each tab-separated piece is a cell. "Name\tValue\nA\t1" gives
            // two rows of two cells, and "a\t\tb" gives three cells, since empty cells are kept.
            foreach (var rowText in paragraph.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                var row = new TableRow();
                foreach (var cellText in rowText.Split('\t'))
                    row.Cells.Add(new TableCell(new Paragraph(new Run(cellText)))
                    {
                        Padding = new Thickness(6),
                        BorderThickness = new Thickness(.5),
                        BorderBrush = (System.Windows.Media.Brush)FindResource("TextSecondary")
                    });
                group.Rows.Add(row);
            }
            flow.Blocks.Add(table);
        }
        DocumentViewer.Document = flow;
    }
}
