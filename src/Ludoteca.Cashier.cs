/*
 * Builds and prints receipt tickets, works out time-based charges for play visits, shows each
 * active visit as a card, and saves screenshots of the main screens for visual checks.
 * TicketPrinter turns a ReceiptItem and BranchConfig into plain ticket text, shows it in a
 * formatted preview, and prints it with a PrintDocument sized to thermal paper. TimeCalculator
 * turns a visit's entry time, assigned minutes and stored tariff JSON into a TimeState, pricing
 * extra minutes in tiered blocks. Snapshot writes the same JSON shape that ParseTariffs reads
 * back. VisualQa fills a throwaway store, opens forms and saves PNGs through
 * TicketPrinter.CreatePreviewDialog and the other forms.
 */
using System.Drawing.Printing;
using System.Text.Json;

namespace Ludoteca.Cashier
{
    public static class TicketPrinter
    {
        public static void Preview(IWin32Window owner, ReceiptItem receipt, BranchConfig? branch)
        {
            // A null branch is replaced by a fixed default configuration, so the preview can still
            // be built with an 80 mm width.
            var settings = branch ?? new BranchConfig(0, "Ludoteca", "America/Mexico_City",
                0, 0, false, 0, [], 80, 0, 3m, 1);
            // The dialog is modal and is disposed when it closes.
            using var dialog = CreatePreviewDialog(receipt, settings);
            dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Returns the form without showing it, so VisualQa can capture it. The caller owns the
        /// form and must dispose it.
        /// </summary>
        internal static Form CreatePreviewDialog(ReceiptItem receipt, BranchConfig settings)
        {
            var dialog = new Form
            {
                Text = "Ticket " + receipt.Folio,
                Width = 540,
                Height = 740,
                MinimumSize = new Size(460, 600),
                StartPosition = FormStartPosition.CenterParent,
                Font = new Font("Segoe UI", 10),
                BackColor = Color.FromArgb(226, 232, 240)
            };
            // The text is built once and shared by the preview and the print handler, so the
            // printed ticket matches what was shown.
            var ticketText = BuildText(receipt, settings);
            var canvas = new Panel { Dock = DockStyle.Fill, Padding = new Padding(42, 22, 42, 22), AutoScroll = true };
            // The font size is 10.5 points plus half a point per adjust step, clamped to 9–15. For
            // example, an adjust of 3 gives 12 points, and an adjust of 20 gives 20.5, which is
            // clamped to 15. Print uses the same formula with Arial.
            var preview = new RichTextBox
            {
                ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
                ForeColor = Color.Black, Dock = DockStyle.Fill, DetectUrls = false,
                WordWrap = true, Text = ticketText,
                Font = new Font("Consolas", Math.Clamp(10.5f + settings.TicketFontAdjust * .5f, 9, 15)),
                Margin = new Padding(0)
            };
            // This must run after Text is set, because FormatPreview walks the control's Lines.
            FormatPreview(preview);
            canvas.Controls.Add(preview);
            var footer = new Panel
            {
                Dock = DockStyle.Bottom, Height = 62, Padding = new Padding(14, 9, 14, 9),
                BackColor = Color.White
            };
            var info = new Label
            {
                Dock = DockStyle.Left, Width = 250, TextAlign = ContentAlignment.MiddleLeft,
                Text = $"Térmico {settings.TicketWidth} mm · Margen {settings.TicketMarginMm:0.#} mm"
            };
            var print = new Button
            {
                Text = "Imprimir ticket", Dock = DockStyle.Right, Width = 170,
                BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold)
            };
            print.FlatAppearance.BorderSize = 0;
            // The handler captures ticketText and uses the preview dialog as the owner of the
            // print dialog.
            print.Click += (_, _) => Print(ticketText, receipt.Folio, settings, dialog);
            footer.Controls.Add(print);
            footer.Controls.Add(info);
            // The Fill canvas is added before the bottom footer. WinForms docks later-added
            // controls first, so the footer takes its strip and the canvas fills the rest.
            dialog.Controls.Add(canvas);
            dialog.Controls.Add(footer);
            return dialog;
        }

        /// <summary>
        /// The separator is 30 dashes for widths up to 58 mm and 38 otherwise. Body newlines become
        /// CRLF to match the header and footer lines.
        /// </summary>
        static string BuildText(ReceiptItem receipt, BranchConfig branch)
        {
            var line = new string('-', branch.TicketWidth <= 58 ? 30 : 38);
            return $"{branch.Name.ToUpperInvariant()}\r\n{receipt.Folio}\r\n" +
                $"{receipt.CreatedAt.ToLocalTime():dd/MM/yyyy HH:mm}\r\n{line}\r\n" +
                receipt.Body.Replace("\n", "\r\n") + $"\r\n{line}\r\nGracias por tu visita";
        }

        /// <summary>
        /// Centers the first three lines (name, folio, date) and any line starting with "Gracias".
        /// Bolds the first line and any line mentioning TOTAL or GANASTE, or starting with CLIENTE
        /// FRECUENTE.
        /// </summary>
        static void FormatPreview(RichTextBox preview)
        {
            // Resets all text to left alignment and the base font before the per-line changes.
            preview.SelectAll();
            preview.SelectionAlignment = HorizontalAlignment.Left;
            preview.SelectionFont = preview.Font;
            var offset = 0;
            var lines = preview.Lines;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                preview.Select(offset, line.Length);
                if (i < 3 || line.StartsWith("Gracias", StringComparison.OrdinalIgnoreCase))
                    preview.SelectionAlignment = HorizontalAlignment.Center;
                if (i == 0 || line.Contains("TOTAL", StringComparison.OrdinalIgnoreCase)
                    || line.Contains("GANASTE", StringComparison.OrdinalIgnoreCase)
                    || line.StartsWith("CLIENTE FRECUENTE", StringComparison.OrdinalIgnoreCase))
                    preview.SelectionFont = new Font(preview.Font, FontStyle.Bold);
                // Adds 1 rather than 2 per line because RichTextBox stores each CRLF as a single
                // newline character in its text positions.
                offset += line.Length + 1;
            }
            // Collapses the selection to the start so no highlight remains and the view opens at
            // the top.
            preview.Select(0, 0);
        }

        static void Print(string text, string name, BranchConfig branch, IWin32Window owner)
        {
            using var document = new PrintDocument { DocumentName = name };
            // The paper width is clamped to 57–80 mm.
            var width = Math.Clamp(branch.TicketWidth, 57, 80);
            // PaperSize works in hundredths of an inch. For example, 80 mm gives 80 / 25.4 × 100 ≈
            // 314.96, rounded to 315, and 58 mm gives 228.
            var hundredths = (int)Math.Round(width / 25.4 * 100);
            // The margin is clamped to 0–10 mm and converted the same way, so 3 mm becomes 11.8,
            // rounded to 12 hundredths.
            var margin = (int)Math.Round(Math.Clamp(branch.TicketMarginMm, 0, 10) / 25.4m * 100m);
            // The page height is fixed at 1600 hundredths, which is 16 inches.
            document.DefaultPageSettings.PaperSize = new PaperSize($"Ticket {width} mm", hundredths, 1600);
            document.DefaultPageSettings.Margins = new Margins(margin, margin, margin, margin);
            // The whole ticket is drawn on one page. LineLimit keeps only whole lines, and text
            // beyond the area ends with an ellipsis.
            document.PrintPage += (_, e) =>
            {
                var fontSize = Math.Clamp(10.5f + branch.TicketFontAdjust * .5f, 9, 15);
                using var font = new Font("Arial", fontSize);
                var area = new RectangleF(e.MarginBounds.Left, e.MarginBounds.Top,
                    e.MarginBounds.Width, e.MarginBounds.Height);
                // The border sits on the margin bounds with a thickness of 1–4. The text area then
                // shrinks by 6 units on each side so the text does not touch the border.
                if (branch.TicketBorderPx > 0 && e.Graphics != null)
                {
                    using var pen = new Pen(Color.Black, Math.Clamp(branch.TicketBorderPx, 1, 4));
                    e.Graphics.DrawRectangle(pen, Rectangle.Round(area));
                    area.Inflate(-6, -6);
                }
                e.Graphics?.DrawString(text, font, Brushes.Black, area,
                    new StringFormat { Trimming = StringTrimming.EllipsisCharacter,
                        FormatFlags = StringFormatFlags.LineLimit });
                e.HasMorePages = false;
            };
            using var dialog = new PrintDialog { Document = document, UseEXDialog = true };
            // Printing only happens when the user confirms the print dialog.
            if (dialog.ShowDialog(owner) == DialogResult.OK)
                document.Print();
        }
    }

    public static class TimeCalculator
    {
        public static TimeState Calculate(VisitItem visit, DateTimeOffset at)
        {
            // Counts elapsed whole seconds, floored at 0 if the given time is before entry.
            var elapsed = Math.Max(0L, (long)(at - visit.EnteredAt).TotalSeconds);
            // Billable minutes round up and are at least 1. For example, 61 s gives 2 minutes, and
            // 0 s gives 1.
            var total = Math.Max(1, (int)Math.Ceiling(elapsed / 60.0));
            var assigned = Math.Max(0, visit.AssignedMinutes);
            // Visits with no assigned minutes are always billed on exit, whatever their ChargeMode
            // says.
            var mode = visit.ChargeMode == "salida" || assigned == 0 ? "salida" : "saldo";
            // Tolerance only applies to prepaid balance visits.
            var tolerance = mode == "saldo" ? Math.Max(0, visit.ToleranceMinutes) : 0;
            var extraSeconds = Math.Max(0L, elapsed - assigned * 60L);
            // Extra time rounds up to whole minutes, so 1 second over counts as 1 extra minute.
            var extraMinutes = extraSeconds == 0 ? 0 : (int)Math.Ceiling(extraSeconds / 60.0);
            var status = "saldo"; var remainder = Math.Max(0L, assigned * 60L - elapsed);
            var charged = Math.Min(total, assigned); var extra = 0;
            // Example with 60 assigned minutes and 5 minutes of tolerance. At 3,900 s, there are
            // 300 extra seconds, or 5 minutes, which is within tolerance: status tolerancia,
            // remainder 0, nothing extra. At 3,901 s, that becomes 6 extra minutes: status extra,
            // remainder 301 s, extra 6. In exit mode, the clock shows elapsed time and every
            // started minute is billed as extra.
            if (mode == "salida") { status = "salida"; remainder = elapsed; charged = 0; extra = total; }
            else if (extraSeconds > 0 && extraMinutes <= tolerance)
            { status = "tolerancia"; remainder = Math.Max(0L, (assigned + tolerance) * 60L - elapsed); charged = assigned; }
            else if (extraSeconds > 0) { status = "extra"; remainder = extraSeconds; charged = assigned; extra = extraMinutes; }
            // Prices come from the snapshot stored with the visit, not the current branch
            // settings. Tolerance comes from the visit's own field.
            var tariff = ParseTariffs(visit.TariffJson);
            // The charge is the sum of the block subtotals, so it is 0 when no extra minutes are
            // billed.
            var blocks = ChargeBlocks(extra, tariff.Price, tariff.Tiers);
            return new TimeState(status, TimeSpan.FromSeconds(elapsed),
                TimeSpan.FromSeconds(remainder), total, charged, extraMinutes, extra,
                blocks.Sum(x => x.Subtotal), blocks);
        }

        /// <summary>
        /// Splits minutes 1..minutes into price bands. Each tier's AfterMinute closes the current
        /// band, and later minutes take that tier's price. For example, with 50 minutes, a base
        /// price of 2 and one tier at 30 with price 1.5, minutes 1–30 cost 60 and minutes 31–50
        /// cost 30.
        /// </summary>
        public static IReadOnlyList<TimeChargeBlock> ChargeBlocks(int minutes, decimal basePrice,
            IReadOnlyList<TariffTier> tiers)
        {
            minutes = Math.Max(0, minutes);
            // A zero or negative base price yields no blocks, even if the tiers have prices.
            if (minutes == 0 || basePrice <= 0) return [];
            var blocks = new List<TimeChargeBlock>();
            var from = 1; var price = basePrice;
            // Tiers without a positive minute and price are ignored, and only the first five by
            // minute are used.
            foreach (var tier in tiers.Where(x => x.AfterMinute > 0 && x.PricePerMinute > 0)
                 .OrderBy(x => x.AfterMinute).Take(5))
            {
                var to = Math.Min(minutes, tier.AfterMinute);
                // A tier whose AfterMinute lies before the current band start adds no block. With
                // duplicate AfterMinute values, the last one only changes the price.
                if (to >= from)
                {
                    var count = to - from + 1;
                    blocks.Add(new TimeChargeBlock(from, to, count, price,
                        Math.Round(count * price, 2)));
                }
                from = tier.AfterMinute + 1; price = tier.PricePerMinute;
                // Stops early once the bands cover every minute.
                if (from > minutes) break;
            }
            // The minutes after the last tier form a final block at the last price in effect.
            if (from <= minutes)
            {
                var count = minutes - from + 1;
                blocks.Add(new TimeChargeBlock(from, minutes, count, price,
                    Math.Round(count * price, 2)));
            }
            return blocks;
        }

        /// <summary>
        /// Serializes the branch pricing in the shape ParseTariffs reads back. Tolerance is written
        /// here, but Calculate takes tolerance from the visit.
        /// </summary>
        public static string Snapshot(BranchConfig branch) => JsonSerializer.Serialize(
            new TariffSnapshot { Price = branch.PricePerMinute, Tolerance = branch.ToleranceMinutes,
                Tiers = branch.Tariffs.Select(x => new TariffSnapshotTier { After = x.AfterMinute, Price = x.PricePerMinute }).ToList() });

        /// <summary>
        /// Any deserialization failure returns a zero price, which makes ChargeBlocks return no
        /// blocks and the extra charge 0.
        /// </summary>
        static (decimal Price, List<TariffTier> Tiers) ParseTariffs(string json)
        {
            try
            {
                var value = JsonSerializer.Deserialize<TariffSnapshot>(json) ?? new TariffSnapshot();
                return (value.Price, value.Tiers.Select(x => new TariffTier(x.After, x.Price)).ToList());
            }
            catch { return (0m, []); }
        }

        /// <summary>
        /// Private JSON model for the stored tariff snapshot. Property names set the JSON keys.
        /// </summary>
        sealed class TariffSnapshot
        {
            public decimal Price { get; set; }
            public int Tolerance { get; set; }
            public List<TariffSnapshotTier> Tiers { get; set; } = [];
        }

        sealed class TariffSnapshotTier
        {
            public int After { get; set; }
            public decimal Price { get; set; }
        }
    }

    /// <summary>
    /// A card for one active visit: a selectable child name, contact details, a clock, status and
    /// charge labels, and three action buttons wired to the caller's callbacks.
    /// </summary>
    sealed class VisitCard : Panel
    {
        readonly CheckBox _selected;
        readonly Label _guardian, _mode, _clock, _state, _charge;
        readonly Button _daycareButton;

        /// <summary>
        /// Kept out of designer serialization, because the value lives in the checkbox.
        /// </summary>
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public bool Selected { get => _selected.Checked; set => _selected.Checked = value; }

        /// <summary>
        /// The three callbacks run when the time, daycare and exit buttons are clicked.
        /// </summary>
        public VisitCard(Action recharge, Action daycare, Action exit)
        {
            _selected = new CheckBox { Dock = DockStyle.Top, Height = 36,
                Font = new Font("Segoe UI", 13, FontStyle.Bold), AutoEllipsis = true };
            _guardian = new Label { Dock = DockStyle.Top, Height = 44, AutoEllipsis = true, ForeColor = Color.DimGray };
            _mode = new Label { Dock = DockStyle.Top, Height = 30, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
            _clock = new Label { Dock = DockStyle.Top, Height = 57, TextAlign = ContentAlignment.BottomCenter,
                Font = new Font("Segoe UI", 28, FontStyle.Bold) };
            _state = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleCenter };
            _charge = new Label { Dock = DockStyle.Top, Height = 32, Font = new Font("Segoe UI", 12, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter };
            Width = 350; Height = 310; Padding = new Padding(14); Margin = new Padding(8);
            BackColor = Color.White;
            var actions = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 46, ColumnCount = 3 };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
            actions.Controls.Add(Button("+ Tiempo", Color.FromArgb(21, 128, 61), recharge));
            _daycareButton = Button("Guardería", Color.FromArgb(8, 145, 178), daycare);
            actions.Controls.Add(_daycareButton);
            actions.Controls.Add(Button("Salida", Color.FromArgb(190, 35, 55), exit));
            // Later-added Top controls dock first, so adding them bottom-up places the name
            // checkbox at the very top and the buttons at the bottom.
            Controls.Add(actions); Controls.Add(_charge); Controls.Add(_state);
            Controls.Add(_clock); Controls.Add(_mode); Controls.Add(_guardian); Controls.Add(_selected);
        }

        public void UpdateVisit(VisitItem visit, TimeState state)
        {
            _selected.Text = visit.ChildName;
            _guardian.Text = visit.GuardianName + "\n" + visit.Phone + (visit.Daycare ? "  · Guardería" : "");
            _mode.Text = visit.QuickEntry ? "ENTRADA RÁPIDA" : visit.ChargeMode == "salida" ? "COBRO AL SALIR" : "SALDO FAMILIAR";
            // Red for extra time, amber for tolerance, and green for balance or exit billing.
            var color = state.Status == "extra" ? Color.FromArgb(190, 35, 55)
                : state.Status == "tolerancia" ? Color.FromArgb(168, 100, 0) : Color.FromArgb(21, 128, 61);
            _mode.ForeColor = visit.QuickEntry ? Color.FromArgb(8, 120, 155) : Color.FromArgb(80, 80, 95);
            _clock.ForeColor = color; _clock.BackColor = Color.FromArgb(245, 248, 246);
            // Hours come from TotalHours, so visits longer than a day keep counting, for example
            // 25:03:10.
            _clock.Text = $"{(int)state.Clock.TotalHours:00}:{state.Clock.Minutes:00}:{state.Clock.Seconds:00}";
            _state.Text = state.Status switch { "saldo" => "Saldo restante",
                "tolerancia" => "En tolerancia · sin cargo extra",
                "extra" => $"Tiempo extra · {state.ChargedMinutes} minutos", _ => "Tiempo transcurrido" };
            // The charge uses the current culture's currency format.
            _charge.Text = state.Charge <= 0 ? "Sin cargo adicional" : $"Cargo actual: {state.Charge:C2}";
            _charge.ForeColor = color;
            // Once daycare is included, the button is disabled and relabeled.
            _daycareButton.Enabled = !visit.Daycare;
            _daycareButton.Text = visit.Daycare ? "Incluida" : "Guardería";
        }

        /// <summary>
        /// Creates a flat, filled button that calls the given action on click.
        /// </summary>
        static Button Button(string text, Color color, Action action)
        {
            var button = new Button { Text = text, Dock = DockStyle.Fill, BackColor = color,
                ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Margin = new Padding(3),
                Font = new Font("Segoe UI", 10, FontStyle.Bold) };
            button.FlatAppearance.BorderSize = 0; button.Click += (_, _) => action();
            return button;
        }
    }

    static class VisualQa
    {
        /// <summary>
        /// Returns 0 on success and 1 on any error, printing a VISUAL_QA_RESULT marker either way.
        /// </summary>
        public static int Run(string? outputDirectory)
        {
            var root = outputDirectory ?? Path.Combine(Path.GetTempPath(), "ludoteca-cashier-visual");
            // A GUID makes the data folder unique per run. It is deleted in finally, while the
            // screenshot folder is kept.
            var data = Path.Combine(Path.GetTempPath(), "ludoteca-cashier-visual-data-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root); Directory.CreateDirectory(data);
            try
            {
                using var store = new Data.LocalStore(Path.Combine(data, "visual.sqlite"));
                // Seeds the store with a catalog, an open cash register and two entries so the
                // screens have content.
                store.ReplaceCatalog(SelfTest.Catalog());
                store.OpenCash(200);
                store.AddQuickEntry("Ana Prueba", "5550001234", [("Sofía", 100, false)], "efectivo", 100);
                store.AddRegisteredEntry(10, [20, 21], "María QA", "saldo", [20], "efectivo", 50);
                using var api = new Services.ApiClient(store, null);
                using var main = new MainForm(store, api, false);
                using var operations = new OperationsForm(store, api);
                Save(main, new Size(920, 640), Path.Combine(root, "01-inicio.png"));
                // Single throws unless there is exactly one TabControl; the catch block reports
                // that as an error.
                var tabs = operations.Controls.OfType<TabControl>().Single();
                // The file names follow the tab order, with index i capturing tab i.
                string[] names = ["02-panel-en-vivo.png", "03-caja.png", "04-pos.png", "05-reimpresiones.png", "06-sincronizacion.png"];
                for (var i = 0; i < names.Length; i++)
                {
                    tabs.SelectedIndex = i;
                    Save(operations, new Size(1220, 780), Path.Combine(root, names[i]));
                }
                tabs.SelectedIndex = 0;
                Save(operations, new Size(980, 650), Path.Combine(root, "07-panel-compacto.png"));
                using (var dialog = new EntrySearchDialog(store, false))
                    Save(dialog, new Size(980, 620), Path.Combine(root, "08-buscar-familia.png"));
                using (var dialog = new EntrySearchDialog(store, true))
                    Save(dialog, new Size(980, 620), Path.Combine(root, "09-buscar-nino.png"));
                using (var dialog = new PackageDialog(store, null))
                    Save(dialog, new Size(700, 720), Path.Combine(root, "10-recargar-saldo.png"));
                using (var dialog = new NewFamilyDialog())
                    Save(dialog, new Size(520, 540), Path.Combine(root, "12-nueva-familia.png"));
                // The sample body includes TOTAL, CLIENTE FRECUENTE and GANASTE lines so the bold
                // formatting shows in the capture.
                using (var dialog = TicketPrinter.CreatePreviewDialog(new ReceiptItem(99, "recarga", "REC-QA-00099",
                    "RECARGA DE TIEMPO\nFamilia: Familia QA\nPaquete: 1 x 30 minutos\nTOTAL: $65.00\nPago: EFECTIVO\nRecibido: $100.00\nCambio: $35.00\nSaldo familiar: 150 minutos\n\nCLIENTE FRECUENTE\nGANASTE 30 MINUTOS\nNuevo avance: 0 de 5 recargas",
                    DateTimeOffset.Now), store.GetBranch()))
                    Save(dialog, new Size(540, 740), Path.Combine(root, "11-ticket-cliente-frecuente.png"));
                Console.WriteLine("VISUAL_QA_RESULT=OK"); Console.WriteLine(root); return 0;
            }
            catch (Exception error) { Console.Error.WriteLine("VISUAL_QA_RESULT=ERROR\n" + error); return 1; }
            finally { try { Directory.Delete(data, true); } catch { } }
        }

        /// <summary>
        /// Shows the form without blocking, pumps messages and forces layout so the controls are
        /// sized and painted. It then captures the requested area to a PNG and hides the form,
        /// leaving disposal to the caller.
        /// </summary>
        static void Save(Form form, Size size, string path)
        {
            form.Size = size; form.Show();
            Application.DoEvents();
            form.PerformLayout();
            foreach (Control control in form.Controls) control.PerformLayout();
            Application.DoEvents();
            using var bitmap = new Bitmap(size.Width, size.Height);
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            form.Hide();
        }
    }
}
