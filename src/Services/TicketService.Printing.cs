using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SalonCheckin.AppointmentVisitFlow;
using SalonCheckin.BirthdayFlow;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;
using SalonCheckin.SalonCheckinApi;
using SalonCheckin.Services.Interfaces;
using ZXing;
using ZXing.Common;

namespace SalonCheckin.Services;

/// <summary>
/// Ticket printing with WPF printing, laid out like System Settings' test print and driven by
/// KioskSettings.PrinterSettings.
/// </summary>
public sealed partial class TicketService : ITicketService
{
    /// <summary>What one printed ticket shows, taken from a live visit or a stored record.</summary>
    private sealed record TicketLines(
        string Number,
        string Barcode,
        string Customer,
        string Service,
        IReadOnlyList<string> Upsells,
        string Technician,
        int WaitMinutes,
        DateTime Time);

    /// <summary>Code 128, black on white, frozen so any thread can use it.</summary>
    public BitmapSource GenerateBarcodeImage(string barcodeValue, int width = 400, int height = 120)
    {
        var writer = new BarcodeWriterPixelData
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions { Width = width, Height = height, Margin = 0, PureBarcode = true }
        };
        var pixels = writer.Write(barcodeValue);
        var image = BitmapSource.Create(pixels.Width, pixels.Height, 96, 96, PixelFormats.Bgra32, null,
            pixels.Pixels, pixels.Width * 4);
        image.Freeze();
        return image;
    }

    public async Task PrintTicketAsync(Ticket ticket, CheckInSession session, Action? onCompleted = null)
    {
        var upsells = session.SelectedUpsells.Count > 0 ? session.SelectedUpsells : ticket.SelectedUpsells;
        var lines = new TicketLines(
            ticket.TicketNumber,
            ticket.BarcodeValue,
            session.Customer?.Name ?? session.NameInput,
            session.SelectedService?.Name ?? string.Empty,
            upsells.Select(u => u.Name).ToList(),
            session.SelectedTechnician?.Name ?? string.Empty,
            session.EstimatedWaitMinutes,
            SalonClock.ToSalon(ticket.PrintedAt));
        await PrintAsync(lines, session, onCompleted);
        // Once the ticket is printed, the guest's birthday goes to the salon's marketing list.
        if (session.Customer is { } c && BirthdayCollector.Instance.TryGet(c.Id, c.Phone, out var month, out var day))
            BirthdayCloudPublisher.Instance.Queue(c.Phone, c.Name, month, day);
    }

    public Task ReprintTicketAsync(CheckInRecord record, Action? onCompleted = null)
    {
        var lines = new TicketLines(
            record.TicketNumber,
            string.IsNullOrWhiteSpace(record.BarcodeValue) ? record.TicketNumber : record.BarcodeValue,
            record.CustomerName,
            record.SelectedService,
            record.SelectedUpsells,
            record.SelectedTechnician,
            record.EstimatedWaitMinutes,
            record.Timestamp);
        return PrintAsync(lines, null, onCompleted);
    }

    /// <summary>
    /// Prints once, or twice when RetryOnFailure is set, and records the result in the printer
    /// settings. The callback runs whether or not the print succeeded, so the visit can finish, and
    /// on the caller's thread (the awaits keep its context).
    /// </summary>
    private async Task PrintAsync(TicketLines lines, CheckInSession? session, Action? onCompleted)
    {
        var printer = _settings.Current.PrinterSettings ?? new PrinterSettings();
        try
        {
            await WriteWithRetryAsync(() => BuildTicketVisual(lines, session, printer),
                printer.DefaultPrinter?.Trim(), printer.UseAsyncPrinting, printer.RetryOnFailure);
            RecordPrintResult("Success", string.Empty);
        }
        catch (Exception ex)
        {
            RecordPrintResult("Failed", ex.Message);
        }
        finally
        {
            onCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Writes the visual once, or with retry on, once more after a 400 ms pause; returns the attempt
    /// that printed and throws the last error. System Settings' test print goes through here too.
    /// </summary>
    internal static async Task<int> WriteWithRetryAsync(Func<UIElement> build, string? printerName, bool useAsyncPrinting, bool retryOnFailure)
    {
        var attempts = retryOnFailure ? 2 : 1;
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await WriteToPrinterAsync(build, printerName, useAsyncPrinting);
                return attempt;
            }
            catch when (attempt < attempts)
            {
                await Task.Delay(400);
            }
        }
    }

    private void RecordPrintResult(string status, string error) =>
        _settings.UpdateSetting(s =>
        {
            var p = s.PrinterSettings ?? (s.PrinterSettings = new PrinterSettings());
            p.LastPrintStatus = status;
            p.LastPrintError = error;
            p.LastPrintTimestamp = DateTime.Now.ToString("O");
        });

    /// <summary>
    /// Lays out the visual <paramref name="build"/> makes and writes it to the named printer (the
    /// default printer when blank). System Settings' test print goes through here too.
    /// </summary>
    internal static async Task WriteToPrinterAsync(Func<UIElement> build, string? printerName, bool useAsyncPrinting)
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside the
        // WritingCompleted or WritingCancelled handler, so the retry loop never runs inside the
        // writer's own callback on the dispatcher thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Building the visual and writing XPS both touch WPF objects, so the whole attempt runs on
        // the application dispatcher; failures are routed into tcs rather than thrown, so the
        // outer await always observes them through tcs.Task.
        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var visual = build();
                // A detached visual has no layout until it is measured and arranged; the infinite
                // size lets the StackPanel take its natural height for the fixed ticket width.
                visual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                visual.Arrange(new Rect(visual.DesiredSize));
                visual.UpdateLayout();

                var server = new LocalPrintServer();
                var queue = string.IsNullOrWhiteSpace(printerName)
                    ? LocalPrintServer.GetDefaultPrintQueue()
                    : new PrintQueue(server, printerName);
                var writer = PrintQueue.CreateXpsDocumentWriter(queue);

                // The print server and queue must stay alive until the asynchronous write
                // finishes, so disposal happens in the completion or cancel handler, not at the
                // end of this lambda.
                void Cleanup()
                {
                    try { queue.Dispose(); } catch { }
                    try { server.Dispose(); } catch { }
                }

                if (useAsyncPrinting)
                {
                    // Completion is signalled only by these events; tcs.Task stays pending until
                    // one of them fires, so the printer's completion drives how long the await
                    // lasts.
                    writer.WritingCompleted += (_, e) =>
                    {
                        try
                        {
                            if (e.Error != null)
                                tcs.TrySetException(e.Error);
                            else if (e.Cancelled)
                                tcs.TrySetException(new OperationCanceledException("Print cancelled."));
                            else
                                tcs.TrySetResult();
                        }
                        finally
                        {
                            Cleanup();
                        }
                    };
                    // Completion and cancellation may both fire; TrySetException and TrySetResult
                    // ignore the second call, and Cleanup swallows errors from a second dispose.
                    writer.WritingCancelled += (_, _) =>
                    {
                        try
                        {
                            tcs.TrySetException(new OperationCanceledException("Print cancelled."));
                        }
                        finally
                        {
                            Cleanup();
                        }
                    };
                    // The writer lambda returns immediately here; success or failure arrives later
                    // through the handlers above.
                    writer.WriteAsync(visual);
                }
                else
                {
                    try
                    {
                        // The synchronous write blocks the dispatcher thread until the document is
                        // handed to the queue.
                        writer.Write(visual);
                        tcs.TrySetResult();
                    }
                    finally
                    {
                        Cleanup();
                    }
                }
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
        });

        await tcs.Task;
    }

    /// <summary>Same layout and limits as the System Settings test print.</summary>
    private UIElement BuildTicketVisual(TicketLines lines, CheckInSession? session, PrinterSettings printer)
    {
        var settings = _settings.Current;
        var ticketWidth = Math.Clamp(printer.TicketWidth, 180, 400);
        var fontSize = Math.Clamp(printer.FontSize, 10, 28);
        var smallSize = Math.Max(10, fontSize - 2);

        var panel = new StackPanel { Width = ticketWidth, Margin = new Thickness(12), Background = Brushes.White };

        TextBlock Line(string text, double size, Thickness margin = default) => new()
        {
            Text = text,
            FontSize = size,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = margin
        };

        if (printer.IncludeLogo && File.Exists(settings.LogoPath))
        {
            var logo = new BitmapImage();
            logo.BeginInit();
            logo.CacheOption = BitmapCacheOption.OnLoad;
            logo.UriSource = new Uri(Path.GetFullPath(settings.LogoPath));
            logo.EndInit();
            panel.Children.Add(new Image
            {
                Source = logo,
                MaxHeight = 80,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 0, 6)
            });
        }

        var salon = Line(settings.SalonName, fontSize + 4);
        salon.FontWeight = FontWeights.Bold;
        panel.Children.Add(salon);

        var number = Line(lines.Number, fontSize + 6, new Thickness(0, 8, 0, 4));
        number.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(number);

        if (!string.IsNullOrWhiteSpace(lines.Customer))
            panel.Children.Add(Line(lines.Customer, fontSize));
        if (!string.IsNullOrWhiteSpace(lines.Service))
            panel.Children.Add(Line("Service: " + lines.Service, fontSize, new Thickness(0, 8, 0, 0)));
        if (printer.IncludeUpsells && lines.Upsells.Count > 0)
            panel.Children.Add(Line("+ " + string.Join(", ", lines.Upsells), smallSize));

        if (session is not null)
            AppointmentVisitTicket.Append(panel, session, fontSize);

        if (printer.IncludeBarcode && !string.IsNullOrWhiteSpace(lines.Barcode))
        {
            var barcodeHeight = Math.Clamp(printer.BarcodeHeight, 40, 140);
            var barcodeWidth = Math.Max(140, ticketWidth - 40);
            var barcodePanel = new StackPanel
            {
                Width = ticketWidth,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 14, 0, 14)
            };
            barcodePanel.Children.Add(new Image
            {
                Source = GenerateBarcodeImage(lines.Barcode, barcodeWidth, barcodeHeight),
                Width = barcodeWidth,
                Height = barcodeHeight,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            if (printer.IncludeBarcodeText)
            {
                var text = Line(lines.Barcode, smallSize, new Thickness(0, 6, 0, 0));
                text.FontFamily = new FontFamily("Consolas");
                barcodePanel.Children.Add(text);
            }

            panel.Children.Add(barcodePanel);
        }

        if (printer.IncludeTechnician && !string.IsNullOrWhiteSpace(lines.Technician))
            panel.Children.Add(Line("Tech: " + lines.Technician, fontSize, new Thickness(0, 4, 0, 0)));
        if (printer.IncludeWaitTime && lines.WaitMinutes > 0)
            panel.Children.Add(Line($"Wait ~{lines.WaitMinutes} min", fontSize));

        var time = Line(lines.Time.ToString("g"), Math.Max(10, fontSize - 3), new Thickness(0, 10, 0, 0));
        time.Foreground = Brushes.Gray;
        panel.Children.Add(time);

        return panel;
    }
}
